using System;
using System.Collections.Generic;

namespace RepCommon
{
    /// <summary>
    /// Les champs d'une table, dans l'ordre des colonnes ; recherche par nom sans tenir compte de la casse.
    /// </summary>
    public class DescriptionChamps : List<DescriptionChamp>
    {
        public int ReturnPos(string Name)
        {
            return FindIndex(c => string.Equals(c.Name, Name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Le champ nommé, ou null.
        /// </summary>
        public DescriptionChamp ReturnObject(string Name)
        {
            int Pos = ReturnPos(Name);
            return Pos == -1 ? null : this[Pos];
        }

        public DescriptionChamp this[string Name]
        {
            get { return ReturnObject(Name); }
        }
    }
}
