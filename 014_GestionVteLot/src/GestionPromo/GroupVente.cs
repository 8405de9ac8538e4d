using System.Collections.Generic;
using GestionBase.ClassWrite;

namespace GestionVte.Lot.GestionPromo
{
    /// <summary>
    /// Sale lines of one key (model "A&lt;critmod&gt;" or sub-family "F&lt;sous-famille&gt;") with the promotion units
    /// that key matches.
    /// </summary>
    sealed class GroupVente
    {
        public readonly string Cle;
        public List<PromoUnite> PromoUnites = new List<PromoUnite>();
        public Dictionary<TDetVte, bool> DetVtes = new Dictionary<TDetVte, bool>();

        public GroupVente(string Cle)
        {
            this.Cle = Cle;
        }

        public void AddDetVte(TDetVte DetVte)
        {
            DetVtes[DetVte] = true;
        }
    }
}
