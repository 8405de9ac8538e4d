using System.Collections.Generic;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// Lot d'instructions, appliquées dans l'ordre.
    /// </summary>
    public class Instructions : List<Instruction>
    {
        public Instructions()
        {
        }

        public Instructions(IEnumerable<Instruction> Liste)
            : base(Liste)
        {
        }

        /// <summary>
        /// Ajoute toutes les instructions d'un autre lot.
        /// </summary>
        public void Add(Instructions Liste)
        {
            if (Liste != null) AddRange(Liste);
        }
    }
}
