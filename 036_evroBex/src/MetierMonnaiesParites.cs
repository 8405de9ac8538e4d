using System;
using System.Data;
using RepGestionBase;
using RepGestionSQL;
using TemplateObjet.API;

namespace evroBex
{
    /// <summary>
    /// Une monnaie et sa parité valable à une date (parites : date_debut &lt;= date &lt; date_fin). Le bit 1 du flag de
    /// la parité donne le calcul : montant de référence divisé (Divised) ou multiplié par le taux. Sans parité à cette
    /// date, la monnaie est celle de référence (taux 1).
    /// </summary>
    public class MetierMonnaiesParites
    {
        public long No_Monnaies;
        public string Symbole = "";
        public decimal Parite = 1M;
        public CalculParite CalculParite = CalculParite.Multiplied;

        public static MetierMonnaiesParites LoadFromParite(ContexteMetier ContexteMetier, long No_Monnaies, DateTime Date)
        {
            MetierMonnaiesParites Ret = new MetierMonnaiesParites { No_Monnaies = No_Monnaies };
            ContexteMetier.SQLReader(delegate(SQLDirectReader Reader)
            {
                IDbCommand Cmd = Reader.CreateCommand("SELECT m.symbole, p.parite, p.flag FROM monnaies AS m LEFT JOIN parites AS p ON p.no_monnaies = m.no_monnaies AND p.date_debut <= @date AND p.date_fin > @date WHERE m.no_monnaies = @no ORDER BY p.date_debut DESC LIMIT 1");
                try
                {
                    Parametre(Cmd, "date", Date);
                    Parametre(Cmd, "no", No_Monnaies);
                    using (IDataReader R = Cmd.ExecuteReader())
                        if (R.Read())
                        {
                            Ret.Symbole = R.IsDBNull(0) ? "" : R.GetString(0);
                            if (!R.IsDBNull(1)) Ret.Parite = R.GetDecimal(1);
                            if (!R.IsDBNull(2)) Ret.CalculParite = (CalculParite)(Convert.ToInt64(R.GetValue(2)) & 1);
                        }
                }
                finally
                {
                    Reader.CloseCommand(Cmd);
                }
            });
            return Ret;
        }

        internal static void Parametre(IDbCommand Cmd, string Nom, object Valeur)
        {
            IDbDataParameter P = Cmd.CreateParameter();
            P.ParameterName = Nom;
            P.Value = Valeur ?? DBNull.Value;
            Cmd.Parameters.Add(P);
        }

        /// <summary>
        /// Montant de référence exprimé dans cette monnaie.
        /// </summary>
        public decimal ToDevise(decimal Montant)
        {
            if (CalculParite == CalculParite.Divised) return Parite == 0 ? 0 : Montant / Parite;
            return Montant * Parite;
        }

        /// <summary>
        /// Montant de cette monnaie ramené à la référence (inverse de ToDevise).
        /// </summary>
        public decimal ToNormal(decimal Devise)
        {
            if (CalculParite == CalculParite.Divised) return Devise * Parite;
            return Parite == 0 ? 0 : Devise / Parite;
        }

        /// <summary>
        /// Convertit Montant, exprimé dans la monnaie Source, en cette monnaie, arrondi à Round décimales.
        /// </summary>
        public decimal ToConvert(decimal Montant, MetierMonnaiesParites Source, int Round)
        {
            return Math.Round(ToDevise(Source.ToNormal(Montant)), Round);
        }
    }
}
