using System.Collections.Generic;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// Compteur par parent : Champ = 1 + le plus grand Champ des lignes de même Parent (et de même Parent2 si
    /// donné), Condition ajoutant un filtre SQL si donnée. Un numéro de débit (n_debit) est propre au réplicateur qui
    /// l'écrit : (compteur &lt;&lt; 14) + NUR, le compteur suivant le plus grand de ce NUR (MetierJourneeVente.CalculMaxDebit).
    /// </summary>
    public class AutoCode : AutoCalCul
    {
        public string Parent;
        public string Parent2;
        public string Condition;

        public AutoCode(string Champ, string Parent, string Parent2 = "", string Condition = "")
            : base(Champ)
        {
            this.Parent = Parent;
            this.Parent2 = Parent2;
            this.Condition = Condition;
        }

        protected override object Calculer(ContexteApplication Contexte, string Table, Fields Champs)
        {
            List<string> Where = new List<string>();
            Contexte.Commande();
            foreach (string Colonne in new[] { Parent, Parent2 })
            {
                if (string.IsNullOrEmpty(Colonne)) continue;
                Field F = Champs.ReturnObject(Colonne);
                object Valeur = F == null ? null : F.GetValue(Contexte);
                Where.Add(Valeur == null ? Colonne + " IS NULL" : Colonne + " = " + Contexte.Parametre(Valeur));
            }
            if (!string.IsNullOrEmpty(Condition)) Where.Add("(" + Condition + ")");
            string Sql = string.Format("SELECT COALESCE(MAX({0}), 0) + 1 AS code FROM {1}", Champ, Table);
            if (string.Equals(Champ, "n_debit", System.StringComparison.OrdinalIgnoreCase))
            {
                Where.Add(string.Format("({0} & {1}) = {2}", Champ, (1 << 14) - 1, Contexte.Parametre((long)Contexte.NUR)));
                Sql = string.Format("SELECT COALESCE(MAX({0} & ~{1}), 0) + {2} AS code FROM {3}", Champ, (1 << 14) - 1, Contexte.Parametre((1L << 14) + Contexte.NUR), Table);
            }
            if (Where.Count > 0) Sql += " WHERE " + string.Join(" AND ", Where);
            return long.Parse(Contexte.ExecuteRetour(Sql, "code"));
        }
    }
}
