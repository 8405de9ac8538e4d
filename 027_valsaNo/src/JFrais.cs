/*
 * Builds the read query of the fees journal. Each validated bon with non-zero fees gives two rows
 * that share its amount and key: a type 1 row with the supplier account and a type 3 row with the
 * fees account. Branche builds both rows with the same columns and filters, and SQLLecture joins
 * them with UNION ALL and sorts the result.
 */
using System.Text;
using RepCommon;

namespace valsaNo
{
    /// <summary>
    /// Journal des frais portés par les bons validés (entmvt.frais) : compte fournisseur au crédit
    /// (type 1), compte de frais au débit (type 3). Mêmes colonnes et mêmes rédacteurs que JFacture.
    /// </summary>
    class JFrais : JFacture
    {
        protected override JournauxCompta JournauxCompta { get { return JournauxCompta.frais; } }

        public JFrais(Data Data)
            : base(Data)
        { }

        protected override string SQLLecture()
        {
            StringBuilder s = new StringBuilder();
            s.Append("SELECT * FROM (");
            // The supplier account is the first match in this order: the supplier's account for
            // the bon's shop, then its account for the shop's company, then the shop's account
            // linked to suppliers with no supplier set, and finally an empty string.
            s.Append(Branche("1", "COALESCE((SELECT addstr(cc1.compte, '|', cc1.libelle) FROM cpt_compte AS cc1 WHERE f.no_fournisseur = cc1.no_fournisseur AND cc1.no_magasin = m.no_magasin AND cc1.quarantaine = 0), "
                + "COALESCE((SELECT addstr(cc2.compte, '|', cc2.libelle) FROM cpt_compte AS cc2 WHERE f.no_fournisseur = cc2.no_fournisseur AND cc2.no_societe = m.no_societe AND cc2.quarantaine = 0), "
                + string.Format("COALESCE((SELECT addstr(cc3.compte, '|', cc3.libelle) FROM cpt_compte AS cc3 WHERE cc3.no_fournisseur IS null AND cc3.lien = {0} AND cc3.no_magasin = m.no_magasin AND cc3.quarantaine = 0), ''))) ", (int)LienExercice.fournisseur)));
            s.Append(" UNION ALL ");
            // The fees account is the shop's account linked to fees, then the company's account,
            // and finally an empty string.
            s.Append(Branche("3", string.Format("COALESCE((SELECT addstr(cc1.compte, '|', cc1.libelle) FROM cpt_compte AS cc1 WHERE cc1.lien = {0} AND cc1.no_magasin = m.no_magasin AND cc1.quarantaine = 0), "
                + "COALESCE((SELECT addstr(cc2.compte, '|', cc2.libelle) FROM cpt_compte AS cc2 WHERE cc2.lien = {0} AND cc2.no_societe = m.no_societe AND cc2.quarantaine = 0), '')) ", (int)LienExercice.frais)));
            // Sorting on type last keeps a bon's type 1 row before its type 3 row, since both rows
            // share date, shop, collection label and bon code.
            s.Append(") AS j ORDER BY date_ent, code_magasin, libelle, code_ent, type");
            return s.ToString();
        }

        /// <summary>
        /// Une ligne par bon : type, date, magasin, n° du bon, collection, compte, frais, clé, compte du magasin.
        /// </summary>
        private string Branche(string Type, string Compte)
        {
            StringBuilder s = new StringBuilder();
            s.AppendFormat("SELECT '{0}' AS type, e.date_ent, m.code_magasin, e.code_ent, COALESCE(c.libelle, '') AS libelle, ", Type);
            // Each Compte expression passed in ends with a space, which keeps it apart from the AS
            // appended next.
            s.Append(Compte);
            // The bon number, cast to text, is the key shared by the bon's two rows.
            s.Append("AS compte, ROUND(e.frais, 2) AS montant, e.no_entmvt :: text AS cle, ");
            s.Append("COALESCE((SELECT cc0.compte FROM cpt_compte AS cc0 WHERE cc0.no_magasin = m.no_magasin AND cc0.quarantaine = 0 AND cc0.lien = 0 LIMIT 1), '') AS cptmag ");
            s.Append("FROM entmvt AS e LEFT JOIN collection AS c ON(e.no_collection = c.no_collection) ");
            s.Append("LEFT JOIN magasin AS m ON(m.no_magasin = e.no_magasin) LEFT JOIN fournisseur AS f ON(f.no_fournisseur = e.no_fournisseur) ");
            s.Append("WHERE e.quarantaine = 0 AND e.maj = 2 AND COALESCE(e.frais, 0) <> 0 ");
            s.AppendFormat("AND e.no_magasin IN({0}) ", StringSQL.GenerationIN(_Data.CronArgsCompta.ListeMagasin));
            // With ForceExport, every bon dated in the range is read again, whatever its compta
            // flag. Otherwise only bons not yet marked compta are taken.
            if (_Data.CronArgsCompta.ForceExport)
                s.AppendFormat("AND e.date_ent >= '{0}' AND e.date_ent <= '{1}' ", StringSQL.FormatSQLDate(_Data.CronArgsCompta.DateDeb), StringSQL.FormatSQLDate(_Data.CronArgsCompta.DateFin));
            else
                s.Append("AND e.compta = false ");
            return s.ToString();
        }
    }
}
