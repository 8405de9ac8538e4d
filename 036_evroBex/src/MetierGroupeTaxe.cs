using System;
using System.Collections.Generic;
using System.Data;
using RepCommon;
using RepGestionBase;
using RepGestionSQL;

namespace evroBex
{
    /// <summary>
    /// Un groupe de taxes (groupe_taxe) avec, pour chaque taxe (taxe : pays, ordre), ses taux datés (tauxtaxe). L'ordre
    /// est le type de la taxe : Tva_0 la taxe principale (1), TVA2 la seconde (fédérale, 10). Le taux est une fraction.
    /// </summary>
    public class MetierGroupeTaxe
    {
        private class Taux
        {
            public long No_Pays;
            public TypeTaxe Type;
            public DateTime Debut;
            public DateTime Fin;
            public decimal Valeur;
        }

        public long No_Groupe_Taxe;
        private readonly List<Taux> _Taux = new List<Taux>();

        /// <summary>
        /// Charge les taxes du groupe pour le pays, avec les taux qui courent à la date ou après.
        /// </summary>
        public static MetierGroupeTaxe LoadFromGroupeTaxe(ContexteMetier ContexteMetier, long No_Groupe_Taxe, long No_Pays, DateTime Date)
        {
            MetierGroupeTaxe Ret = new MetierGroupeTaxe { No_Groupe_Taxe = No_Groupe_Taxe };
            ContexteMetier.SQLReader(delegate(SQLDirectReader Reader)
            {
                IDbCommand Cmd = Reader.CreateCommand("SELECT t.no_pays, t.ordre, tt.date_debut, tt.date_fin, tt.taux FROM taxe AS t JOIN tauxtaxe AS tt ON tt.no_taxe = t.no_taxe AND COALESCE(tt.quarantaine, 0) = 0 WHERE t.no_groupe_taxe = @groupe AND t.no_pays = @pays AND COALESCE(t.quarantaine, 0) = 0 AND (tt.date_fin IS NULL OR tt.date_fin > @date)");
                try
                {
                    MetierMonnaiesParites.Parametre(Cmd, "groupe", No_Groupe_Taxe);
                    MetierMonnaiesParites.Parametre(Cmd, "pays", No_Pays);
                    MetierMonnaiesParites.Parametre(Cmd, "date", Date);
                    using (IDataReader R = Cmd.ExecuteReader())
                        while (R.Read())
                            Ret._Taux.Add(new Taux
                            {
                                No_Pays = R.GetInt64(0),
                                Type = R.IsDBNull(1) ? TypeTaxe.Tva_0 : (TypeTaxe)R.GetInt32(1),
                                Debut = R.IsDBNull(2) ? DateTime.MinValue : R.GetDateTime(2),
                                Fin = R.IsDBNull(3) ? DateTime.MaxValue : R.GetDateTime(3),
                                Valeur = R.IsDBNull(4) ? 0 : R.GetDecimal(4)
                            });
                }
                finally
                {
                    Reader.CloseCommand(Cmd);
                }
            });
            return Ret;
        }

        private decimal _Calcul(TypeTaxe Type, long No_Pays, DateTime Date, decimal PV, int Round)
        {
            Taux T = _Taux.Find(t => t.Type == Type && t.No_Pays == No_Pays && t.Debut <= Date && Date < t.Fin);
            return T == null ? PV : Math.Round(PV * (1 + T.Valeur), Round);
        }

        /// <summary>
        /// Prix TTC de PV par la taxe principale du pays à la date (PV sans taxe qui court).
        /// </summary>
        public decimal CalculTTC(long No_Pays, DateTime Date, decimal PV, int Round)
        {
            return _Calcul(TypeTaxe.Tva_0, No_Pays, Date, PV, Round);
        }

        /// <summary>
        /// PV augmenté de la seconde taxe (fédérale) du pays à la date.
        /// </summary>
        public decimal CalculFederale(long No_Pays, DateTime Date, decimal PV, int Round)
        {
            return _Calcul(TypeTaxe.TVA2, No_Pays, Date, PV, Round);
        }
    }
}
