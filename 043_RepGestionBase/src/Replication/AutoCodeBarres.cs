using System;
using System.Collections.Generic;
using RepCommon;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// Code-barres calculé à l'insertion d'un code d'après un masque : chiffres fixes, "&lt;id&gt;" et "_" forment
    /// la place du numéro (compté sur "&lt;id&gt;" pour 4 chiffres, "_" pour un), "&lt;key&gt;" la clé EAN/UPC.
    /// Le numéro suit le plus grand déjà pris par un code de même masque et d'un des Types. Un code déjà
    /// donné à l'enregistrement est gardé.
    /// </summary>
    public class AutoCodeBarres : AutoCalCul
    {
        public string Masque;
        public TTypeDeCode[] Types;

        public AutoCodeBarres(string Masque, params TTypeDeCode[] Types)
            : base("code")
        {
            this.Masque = Masque;
            this.Types = Types ?? new TTypeDeCode[0];
        }

        protected override object Calculer(ContexteApplication Contexte, string Table, Fields Champs)
        {
            Field Donne = Champs.ReturnObject(Champ);
            object Valeur = Donne == null ? null : Donne.GetValue(Contexte);
            if (Valeur != null && Valeur != DBNull.Value && Convert.ToString(Valeur) != "") return Convert.ToString(Valeur);

            bool Cle = Masque.Contains("<key>");
            string Modele = Masque.Replace("<key>", "").Replace("<id>", "____");
            int Debut = Modele.IndexOf('_'), Longueur = Modele.LastIndexOf('_') - Debut + 1;

            Contexte.Commande();
            string Sql = string.Format("SELECT COALESCE(MAX(CASE WHEN substr({0}, {1}, {2}) ~ '^[0-9]+$' THEN CAST(substr({0}, {1}, {2}) AS bigint) END), 0) + 1 AS code FROM {3} WHERE {0} LIKE {4}",
                Champ, Debut + 1, Longueur, Table, Contexte.Parametre(Modele + (Cle ? "_" : "")));
            if (Types.Length > 0)
            {
                List<string> T = new List<string>();
                foreach (TTypeDeCode Type in Types) T.Add(Contexte.Parametre((int)Type));
                Sql += " AND type IN (" + string.Join(", ", T) + ")";
            }
            long Numero = long.Parse(Contexte.ExecuteRetour(Sql, "code"));

            string Code = Debut < 0 ? Modele : Modele.Substring(0, Debut) + Numero.ToString().PadLeft(Longueur, '0') + Modele.Substring(Debut + Longueur);
            return Cle ? Code + CleEAN(Code) : Code;
        }

        /// <summary>
        /// Clé EAN/UPC : poids 3 et 1 en partant du chiffre de droite.
        /// </summary>
        public static int CleEAN(string Chiffres)
        {
            int Somme = 0;
            for (int i = 0; i < Chiffres.Length; i++)
                Somme += (Chiffres[Chiffres.Length - 1 - i] - '0') * (i % 2 == 0 ? 3 : 1);
            return (10 - Somme % 10) % 10;
        }
    }
}
