using RepGestionBase;
using RepGestionBase.Replication;

namespace RepMetier
{
    public abstract partial class CMetier
    {
        /// <summary>
        /// Vrai : l'objet est écrit pour un magasin ; sans magasin posé par EvAvantSauvegardeBlock, celui du contexte.
        /// </summary>
        public bool SegmentationMagasin;

        /// <summary>
        /// Contexte de construction des tables d'un objet (l'objet et le contexte du chargement), aussi sans objet pour
        /// une liste lue seule.
        /// </summary>
        public class ContexteCMetier : RepMetier.ContexteCMetier
        {
            public ContexteCMetier(CMetier Metier = null, ContexteMetier ContexteMetier = null)
                : base(Metier, ContexteMetier)
            {
            }
        }

        /// <summary>
        /// Événement après la sauvegarde : le contexte et les clés reçues.
        /// </summary>
        public class ContexteMetierNoReturnsEventArgs : ContexteMetierEventArgs
        {
            public ContexteMetierNoReturnsEventArgs(ContexteMetier ContexteMetier, NoReturns NoReturns)
                : base(ContexteMetier, NoReturns)
            {
            }
        }
    }
}
