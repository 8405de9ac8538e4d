/*
 * Inserts a row, or updates the row that already holds the same key values. Key fields (the Cles
 * columns, or every non-UField field when Cles is empty) make the WHERE clause, and the other
 * fields make the SET list. A match passes its key on; with no match, or with no key field at all,
 * the base INSERT runs.
 */
using System;
using System.Collections.Generic;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// Insertion, ou mise à jour de la ligne qui existe déjà : la ligne est cherchée par les colonnes Cles (à
    /// défaut, par tous les champs simples) ; trouvée, ses autres champs sont mis à jour, sinon elle est insérée.
    /// </summary>
    public class InstInsToUpdate : InstructionInsert
    {
        public readonly string[] Cles;

        public InstInsToUpdate(string Table, string[] Cles, params Field[] Fields)
            : base(Table, Fields)
        {
            this.Cles = Cles;
        }

        public InstInsToUpdate(string Table, IEnumerable<Field> Fields, params AutoCalCul[] AutoCalCuls)
            : base(Table, Fields, AutoCalCuls)
        {
        }

        private bool _EstCle(Field F)
        {
            // Without Cles, UFields are the only fields to update. With Cles, names are compared
            // trimmed and case-insensitively: Cles {"code","type"} puts code and type in WHERE and
            // libelle in SET.
            if (Cles == null || Cles.Length == 0) return !(F is UField);
            return Array.Exists(Cles, c => string.Equals(c.Trim(), F.Name.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        protected override int Ecrire(ContexteApplication Contexte)
        {
            Contexte.Commande();
            List<string> Where = new List<string>(), Sets = new List<string>();
            foreach (Field F in Fields)
            {
                if (!_EstCle(F)) { Sets.Add(F.UpdateSQL(Contexte)); continue; }
                object Valeur = F.GetValue(Contexte);
                // A null value uses IS NULL, since "= NULL" never matches a row.
                Where.Add(Valeur == null ? F.Name.Trim() + " IS NULL" : F.Name.Trim() + " = " + Contexte.Parametre(Valeur));
            }
            if (Where.Count > 0)
            {
                string Sql = Sets.Count > 0
                    ? string.Format("UPDATE {0} SET {1} WHERE {2} RETURNING *", _Table, string.Join(", ", Sets), string.Join(" AND ", Where))
                    : string.Format("SELECT * FROM {0} WHERE {1}", _Table, string.Join(" AND ", Where));
                string Cle = Contexte.ExecuteRetour(Sql, NoInterneColonne);
                // Any non-null result means a matching row exists; an empty key still counts as
                // found, but no key is passed on.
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
