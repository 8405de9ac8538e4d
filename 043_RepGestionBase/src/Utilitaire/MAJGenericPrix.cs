using System;
using System.Data;
using RepGestionSQL;

namespace RepGestionBase.Utilitaire
{
    /// <summary>
    /// Prix et taxes d'un article (existant, ou à créer quand no_article est vide).
    /// </summary>
    public class InfoArticle
    {
        public string no_article = "";
        public decimal pa, pahc, pva, pvb, pvc, pvd, pve, pvf;
        public decimal pa2, pahc2, pv2;
        /// <summary>Taxes en facteur : 1 + taux</summary>
        public decimal taxe1 = 1, taxe2 = 1;
    }

    /// <summary>
    /// Mise à jour qui crée des articles : GuessPrice propose les prix et taxes d'un article à créer.
    /// </summary>
    public abstract class MAJGenericPrix : MAJGeneric
    {
        /// <summary>
        /// Article à créer pour un modèle, un magasin et une taille : les prix d'un article du même modèle (de la
        /// même taille d'abord, du même magasin ensuite ; zéro sans article), les taxes du modèle dans le pays du
        /// magasin en vigueur à Date (facteur 1 sans taxe).
        /// </summary>
        protected InfoArticle GuessPrice(string No_Critmod, string No_Magasin, string No_LibTaille, DateTime Date)
        {
            InfoArticle Info = new InfoArticle();
            SQLDirectReader Reader = new SQLDirectReader(_SqlConnection);
            Reader.RawTraitement += r =>
            {
                IDbCommand Command = r.CreateCommand(
                    "SELECT COALESCE(a.pa, 0), COALESCE(a.pa_hc, 0), COALESCE(a.pva, 0), COALESCE(a.pvb, 0), COALESCE(a.pvc, 0), COALESCE(a.pvd, 0), COALESCE(a.pve, 0), " +
                    "COALESCE(a.pvf, 0), 1 + COALESCE(tt1.taux, 0), 1 + COALESCE(tt2.taux, 0) " +
                    "FROM critmod AS c LEFT JOIN modele AS mod ON (mod.no_modele = c.no_modele) LEFT JOIN magasin AS mag ON (mag.no_magasin = @magasin) " +
                    "LEFT JOIN LATERAL (SELECT * FROM article AS x WHERE x.no_critmod = c.no_critmod " +
                    "ORDER BY (x.no_libtaille = @taille) DESC, (x.no_magasin = mag.no_magasin) DESC, x.no_article DESC LIMIT 1) AS a ON (true) " +
                    "LEFT JOIN taxe AS t1 ON (t1.no_groupe_taxe = mod.no_groupe_taxe AND t1.no_pays = mag.no_pays AND t1.ordre = 1) " +
                    "LEFT JOIN taxe AS t2 ON (t2.no_groupe_taxe = mod.no_groupe_taxe AND t2.no_pays = mag.no_pays AND t2.ordre = 10) " +
                    "LEFT JOIN tauxtaxe AS tt1 ON (tt1.no_taxe = t1.no_taxe AND tt1.date_debut <= @date AND tt1.date_fin > @date) " +
                    "LEFT JOIN tauxtaxe AS tt2 ON (tt2.no_taxe = t2.no_taxe AND tt2.date_debut <= @date AND tt2.date_fin > @date) " +
                    "WHERE c.no_critmod = @critmod");
                try
                {
                    Replication.InstArticle.GuessPrice.Param(Command, "taille", Convert.ToInt64(No_LibTaille));
                    Replication.InstArticle.GuessPrice.Param(Command, "magasin", Convert.ToInt64(No_Magasin));
                    Replication.InstArticle.GuessPrice.Param(Command, "date", Date);
                    Replication.InstArticle.GuessPrice.Param(Command, "critmod", Convert.ToInt64(No_Critmod));
                    using (IDataReader R = Command.ExecuteReader())
                        if (R.Read())
                        {
                            Info.pa = R.GetDecimal(0); Info.pahc = R.GetDecimal(1); Info.pva = R.GetDecimal(2); Info.pvb = R.GetDecimal(3); Info.pvc = R.GetDecimal(4);
                            Info.pvd = R.GetDecimal(5); Info.pve = R.GetDecimal(6); Info.pvf = R.GetDecimal(7);
                            Info.taxe1 = R.GetDecimal(8);
                            Info.taxe2 = R.GetDecimal(9);
                        }
                }
                finally
                {
                    r.CloseCommand(Command);
                }
            };
            Reader.Execute(_MAJTraitment);
            return Info;
        }
    }
}
