using System.Collections.Generic;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// UPDATE de la ligne de clé No_Interne (autre nom d'InstructionUpdate).
    /// </summary>
    public class InstUpdateNoInterne : InstructionUpdate
    {
        public InstUpdateNoInterne(string Table, IEnumerable<Field> Fields, object No_Interne)
            : base(Table, Fields, No_Interne)
        {
        }

        public InstUpdateNoInterne(string Table, Field Field, object No_Interne)
            : base(Table, Field, No_Interne)
        {
        }
    }
}
