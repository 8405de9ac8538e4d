using System.Collections.Generic;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// UPDATE d'une ligne désignée par sa clé, un MagicField ou un MagicNumber (ligne insérée dans le lot).
    /// </summary>
    public class InsUpdateMagic : InstructionUpdate
    {
        public InsUpdateMagic(string Table, IEnumerable<Field> Fields, object No_Interne)
            : base(Table, Fields, No_Interne)
        {
        }

        public InsUpdateMagic(string Table, Field Field, object No_Interne)
            : base(Table, Field, No_Interne)
        {
        }
    }
}
