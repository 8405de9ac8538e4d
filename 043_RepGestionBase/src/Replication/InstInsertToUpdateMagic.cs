using System.Collections.Generic;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// Insertion, ou mise à jour si la ligne existe déjà : la ligne est cherchée par ses champs simples
    /// (les UField exceptés) ; trouvée, ses UField lui sont appliqués, sinon elle est insérée.
    /// </summary>
    public class InstInsertToUpdateMagic : InstructionInsert
    {
        public InstInsertToUpdateMagic(string Table, IEnumerable<Field> Fields)
            : base(Table, Fields)
        {
            ForceUpdateMaster = true;
        }

        protected override int Ecrire(ContexteApplication Contexte)
        {
            Contexte.Commande();
            List<string> Where = new List<string>(), Sets = new List<string>();
            foreach (Field F in Fields)
            {
                if (F is UField) continue;
                object Valeur = F.GetValue(Contexte);
                Where.Add(Valeur == null ? F.Name.Trim() + " IS NULL" : F.Name.Trim() + " = " + Contexte.Parametre(Valeur));
            }
            foreach (Field F in Fields)
                if (F is UField) Sets.Add(F.UpdateSQL(Contexte));
            if (Where.Count > 0)
            {
                string Sql = Sets.Count > 0
                    ? string.Format("UPDATE {0} SET {1} WHERE {2} RETURNING *", _Table, string.Join(", ", Sets), string.Join(" AND ", Where))
                    : string.Format("SELECT * FROM {0} WHERE {1}", _Table, string.Join(" AND ", Where));
                string Cle = Contexte.ExecuteRetour(Sql, NoInterneColonne);
                if (Cle != null)
                {
                    if (Cle != "") Contexte.Cle(this, Cle);
                    if (ForceUpdateMaster && _Mere != null) _Mere.Toucher(Contexte);
                    return 1;
                }
            }
            return base.Ecrire(Contexte);
        }
    }
}
