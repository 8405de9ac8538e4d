using System;
using System.Collections.Generic;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// Liste de champs, cherchés par nom sans tenir compte de la casse.
    /// </summary>
    public class Fields : List<Field>
    {
        public Fields()
        {
        }

        public Fields(IEnumerable<Field> Champs)
            : base(Champs)
        {
        }

        public void Add(string Name, object Value)
        {
            Add(new Field(Name, Value));
        }

        /// <summary>
        /// Le champ nommé, ou null.
        /// </summary>
        public Field ReturnObject(string Name)
        {
            return Find(f => string.Equals(f.Name.Trim(), Name.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        public Field this[string Name]
        {
            get { return ReturnObject(Name); }
        }
    }
}
