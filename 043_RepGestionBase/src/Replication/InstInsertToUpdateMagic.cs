using System.Collections.Generic;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// Insertion, ou mise à jour si la ligne existe déjà : la ligne est cherchée par ses champs simples
    /// (les UField exceptés) ; trouvée, ses UField lui sont appliqués, sinon elle est insérée.
    /// ForceUpdateMaster (vrai d'office) : la ligne maître est réécrite avec elle.
    /// </summary>
    public class InstInsertToUpdateMagic : InstInsToUpdate
    {
        public InstInsertToUpdateMagic(string Table, IEnumerable<Field> Fields)
            : base(Table, Fields)
        {
            ForceUpdateMaster = true;
        }
    }
}
