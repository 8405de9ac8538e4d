using System.Collections.Generic;

namespace Listes
{
    /// <summary>
    /// Styles de cellules d'une liste : Add rend la place du style ajouté (la valeur de BDonnee.Apparence).
    /// </summary>
    public class BStyleCollection : List<BStyle>
    {
        public new int Add(BStyle Style)
        {
            base.Add(Style);
            return Count - 1;
        }
    }
}
