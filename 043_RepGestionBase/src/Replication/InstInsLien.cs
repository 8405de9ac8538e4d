using System.Collections.Generic;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// INSERT d'une ligne d'une table de liaison (entre deux fiches).
    /// </summary>
    public class InstInsLien : InstructionInsert
    {
        public InstInsLien(string Table, IEnumerable<Field> Fields)
            : base(Table, Fields)
        {
        }

        public InstInsLien(string Table, params Field[] Fields)
            : base(Table, Fields)
        {
        }
    }
}
