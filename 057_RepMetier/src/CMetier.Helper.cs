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
    }
}
