using System.Collections.Generic;
using RepCommon;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// Mise en quarantaine (quarantaine = 1) des lignes de la table dont la clé est dans ListNo.
    /// </summary>
    public class InstQuarantaineMasse : Instruction
    {
        public readonly List<string> ListNo;

        public InstQuarantaineMasse(string Table, IEnumerable<string> ListNo)
            : base(Table, null)
        {
            this.ListNo = new List<string>(ListNo);
        }

        protected override int Ecrire(ContexteApplication Contexte)
        {
            if (ListNo.Count == 0) return 0;
            Contexte.Commande();
            return Contexte.Execute(string.Format("UPDATE {0} SET quarantaine = 1 WHERE {1} IN({2})", _Table, NoInterneColonne, StringSQL.GenerationIN(ListNo)));
        }
    }
}
