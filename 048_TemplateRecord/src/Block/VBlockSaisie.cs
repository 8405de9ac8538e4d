using System;
using System.Windows.Forms;
using DesignProgress;
using LoadResources;

namespace TemplateRecord.Block
{
    /// <summary>
    /// Bloc de saisie posé dans une fiche IGetMetier : il s'y rattache (_GetMetier) et lève
    /// EvReAffectation chaque fois que l'objet métier de la fiche est posé ; Enregistrer vérifie
    /// (CheckData), écrit sur un fil de travail (ActionEnregistrement) puis finit sur le fil de
    /// l'interface (ApresEnregistrement).
    /// </summary>
    public class VBlockSaisie : UserControl
    {
        protected IGetMetier _GetMetier;

        /// <summary>
        /// Levé quand l'objet métier de la fiche est (ré)affecté au bloc.
        /// </summary>
        public event EventHandler EvReAffectation;

        /// <summary>
        /// Levé quand l'objet métier de la fiche est posé, avant EvReAffectation.
        /// </summary>
        public event EventHandler<EventArgData> EvMetierInit;

        /// <summary>
        /// Levé quand un bouton de la fiche est pressé (OnBoutonAction) : le bloc peut changer l'action.
        /// </summary>
        public event EventHandler<EventArgBoutonAction> EvBoutonAction;

        /// <summary>
        /// Levé quand le bloc est retiré de son panneau.
        /// </summary>
        public event EventHandler EvRemouvePanel;

        /// <summary>
        /// L'action du bouton pressé, telle que les blocs l'ont laissée.
        /// </summary>
        public BoutonAction OnBoutonAction(BoutonAction Action)
        {
            EventArgBoutonAction e = new EventArgBoutonAction(Action);
            if (EvBoutonAction != null)
                EvBoutonAction(this, e);
            return e.BoutonAction;
        }

        public RepMetier.CMetier Metier
        {
            get { return _GetMetier != null ? _GetMetier.Metier : null; }
        }

        private bool _Pose;

        protected override void OnParentChanged(EventArgs e)
        {
            base.OnParentChanged(e);
            if (Parent != null)
                _Pose = true;
            else if (_Pose)
            {
                _Pose = false;
                if (EvRemouvePanel != null)
                    EvRemouvePanel(this, EventArgs.Empty);
            }
            Rattache();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Rattache();
        }

        /// <summary>
        /// Se rattache au premier conteneur IGetMetier ; son objet métier déjà posé est réaffecté aussitôt.
        /// </summary>
        private void Rattache()
        {
            Control c = Parent;
            while (c != null && !(c is IGetMetier))
                c = c.Parent;
            IGetMetier g = (IGetMetier)c;
            if (g == _GetMetier)
                return;
            if (_GetMetier != null)
                _GetMetier.EvMetierInit -= MetierInit;
            _GetMetier = g;
            if (g == null)
                return;
            g.EvMetierInit += MetierInit;
            if (g.Metier != null)
                MetierInit(g, new EventArgData(null));
        }

        private void MetierInit(object sender, EventArgData e)
        {
            if (EvMetierInit != null)
                EvMetierInit(this, e);
            if (EvReAffectation != null)
                EvReAffectation(this, EventArgs.Empty);
        }

        /// <summary>Faux : la saisie du bloc est refusée (le bloc montre ses erreurs).</summary>
        public virtual bool CheckData()
        {
            return true;
        }

        /// <summary>Écrit le bloc (fil de travail) ; faux : rien n'est écrit.</summary>
        public virtual bool ActionEnregistrement(TemplateObjet.ProgressTraitment ProgressTraitment, object[] Options)
        {
            return false;
        }

        /// <summary>Suite de l'écriture réussie, sur le fil de l'interface.</summary>
        public virtual bool ApresEnregistrement(object[] Options)
        {
            return true;
        }

        /// <summary>
        /// Vérifie puis enregistre le bloc ; ApresEnregistrement suit une écriture réussie.
        /// </summary>
        public void Enregistrer(params object[] Options)
        {
            if (!CheckData())
                return;
            bool ecrit = false;
            Traitment t = new Traitment(LoadPack.Translate("Enregistrement..."));
            t.TraitmentProc += (Source, Stats) => ecrit = ActionEnregistrement(Source, Options);
            t.TraitmentComplete += (Traitment Source, Exception Erreur, ref bool Traitee) =>
            {
                if (Erreur == null && ecrit)
                    ApresEnregistrement(Options);
            };
            t.BeginExecute(FindForm());
        }
    }
}
