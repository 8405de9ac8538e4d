using System.Collections.Generic;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// INSERT d'une ligne d'une table de liaison dont les deux bouts peuvent être des MagicField : la clé d'une
    /// ligne insérée plus tôt dans le lot, sinon la clé donnée.
    /// </summary>
    public class InstInsertLienMagic : InstInsLien
    {
        public InstInsertLienMagic(string Table, IEnumerable<Field> Fields)
            : base(Table, Fields)
        {
        }
    }
}
