using System.Collections.Generic;
using TemplateObjet.ParamsControl;

namespace RepMetier
{
    public abstract partial class CMetier
    {
        /// <summary>
        /// Vérifie la saisie : Erreurs reçoit les codes de ListCheckData ; vrai s'il n'y en a aucun.
        /// </summary>
        public bool CheckData(IParamsValues IParamsValues, out List<int> Erreurs)
        {
            Erreurs = ListCheckData(IParamsValues);
            return Erreurs.Count == 0;
        }

        /// <summary>Vérifie la saisie en signalant chaque code de ListCheckData à Erreur ; vrai s'il n'y en a aucun.</summary>
        public bool CheckData(IParamsValues IParamsValues, System.EventHandler<EventArgsCheckData> Erreur)
        {
            List<int> Erreurs;
            bool Valide = CheckData(IParamsValues, out Erreurs);
            foreach (int Code in Erreurs)
                Erreur?.Invoke(this, new EventArgsCheckData { Erreur = Code });
            return Valide;
        }
    }

    /// <summary>Code d'une erreur de saisie relevée par CheckData.</summary>
    public class EventArgsCheckData : System.EventArgs
    {
        public int Erreur;
    }
}
