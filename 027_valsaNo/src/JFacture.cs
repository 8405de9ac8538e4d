/*
 * Builds the invoice journal for an accounting export, from one SQL query to one output line per
 * row in three layouts. SQLLecture unions three kinds of row for each document and tax rate: a
 * supplier-account total including tax ('1'), a VAT-account amount ('2') and a product-account
 * amount before tax ('3'). The semicolon-separated, comma-separated and fixed-width writers each
 * turn one reader row into one line and read columns by position, so all three SELECT branches
 * must keep the same column order. Every writer adds the row's document key to the shared
 * _Data.DicEnt. The comma-separated and fixed-width writers also reset the caller's line counter
 * through MaxType, which relies on the query's ORDER BY.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;

namespace valsaNo
{
    /// <summary>
    /// Gives the ExportJournal base the invoice journal: JournauxCompta names the journal, and the
    /// overrides supply the read query and the per-row line writers.
    /// </summary>
    class JFacture : ExportJournal
    {
        protected override RepCommon.JournauxCompta JournauxCompta { get { return RepCommon.JournauxCompta.JournalFacture; } }

        public JFacture(Data Data)
            : base(Data)
        { }

        /// <summary>
        /// Returns the query text only. Column positions 0 to 8 are type, date, store code,
        /// document code, collection label, 'number|label' account, amount, document number and
        /// store reference account.
        /// </summary>
        protected override string SQLLecture()
        {
            StringBuilder s = new StringBuilder();

            #region Facture Type 1 - compte fournisseur
            // This parenthesis opens a group around all three SELECTs and is closed just before
            // the ORDER BY, so the ordering applies to the whole union.
            s.Append("(");
            s.Append("SELECT ");
            s.Append("'1' As type, ");
            s.Append("e.date_ent, ");
            s.Append("m.code_magasin, ");
            s.Append("e.code_ent, ");
            s.Append("c.libelle, ");
            // Supplier account as the first non-null of four lookups, from most to least specific:
            // the supplier's account for this store, the supplier's account for the store's
            // company, an account with no supplier matched by lien for the store, then the same
            // for the company, else ''. addstr joins number and label with '|', and the writers
            // split them apart again.
            s.Append("COALESCE((SELECT addstr(cc1.compte, '|', cc1.libelle) FROM cpt_compte AS cc1 WHERE f.no_fournisseur = cc1.no_fournisseur AND cc1.no_magasin = m.no_magasin AND cc1.quarantaine = 0), ");
            s.Append("COALESCE((SELECT addstr(cc2.compte, '|', cc2.libelle) FROM cpt_compte AS cc2 WHERE f.no_fournisseur = cc2.no_fournisseur AND cc2.no_societe = m.no_societe AND cc2.quarantaine = 0), ");
            s.AppendFormat("COALESCE((SELECT addstr(cc3.compte, '|', cc3.libelle) FROM cpt_compte AS cc3 WHERE cc3.no_fournisseur IS null AND cc3.lien = {0} AND cc3.no_magasin = m.no_magasin AND cc3.quarantaine = 0), ", (int)RepCommon.LienExercice.fournisseur);
            s.AppendFormat("COALESCE((SELECT addstr(cc4.compte, '|', cc4.libelle) FROM cpt_compte AS cc4 WHERE cc4.no_fournisseur IS null AND cc4.lien = {0} AND cc4.no_societe = m.no_societe AND cc4.quarantaine = 0), ''))))", 5); // Société
            s.Append(", ");
            // Total including tax, each detail line rounded to cents before summing. Example:
            // qt_liv 3, pa 10.00 and taxe1 1.2 give 36.00 here, while the same line yields 6.00 in
            // the VAT row and 30.00 in the product row.
            s.Append("SUM(ROUND(d.qt_liv * d.pa * d.taxe1, 2)), ");
            s.Append("e.no_entmvt, ");
            // Column 8 is the store's account whose lien is 0, or '' when there is none; every
            // writer emits it as the trailing reference field.
            s.Append("COALESCE((SELECT cc1.compte FROM cpt_compte AS cc1 WHERE cc1.no_magasin = m.no_magasin AND cc1.quarantaine = 0 AND cc1.lien = 0), '') ");
            s.Append("FROM detmvt AS d ");
            s.Append("LEFT JOIN ligmvt AS l ON(l.no_ligmvt = d.no_ligmvt) ");
            s.Append("LEFT JOIN entmvt AS e ON(e.no_entmvt = l.no_entmvt) ");
            s.Append("LEFT JOIN collection AS c ON(e.no_collection = c.no_collection) ");
            s.Append("LEFT JOIN magasin AS m ON(m.no_magasin = e.no_magasin) ");
            s.Append("LEFT JOIN fournisseur AS f ON(f.no_fournisseur = e.no_fournisseur) ");
            // Only non-quarantined headers with maj = 2 and one of the seven listed flag types are
            // read; the same filter is repeated in all three branches and must stay identical to
            // keep the rows of a document together.
            s.Append("WHERE e.quarantaine = 0 AND e.maj = 2 ");
            s.AppendFormat("AND (e.flag_type = {0} OR e.flag_type = {1} OR e.flag_type = {2} OR e.flag_type = {3} OR e.flag_type = {4} OR e.flag_type = {5} OR e.flag_type = {6}) ", (int)RepCommon.TypeReappro.Facture, (int)RepCommon.TypeReappro.Avoir, (int)RepCommon.TypeReappro.Economat, (int)RepCommon.TypeReappro.VenteExterne, (int)RepCommon.TypeReappro.BonSortie, (int)RepCommon.TypeReappro.QuantiteALivrer, (int)RepCommon.TypeReappro.FactureMarchandises);
            // Restricts the rows to the stores listed in the run arguments; GenerationIN builds
            // the IN list from ListeMagasin.
            s.AppendFormat("AND e.no_magasin IN({0}) ", RepCommon.StringSQL.GenerationIN(_Data.CronArgsCompta.ListeMagasin));
            // With ForceExport, the inclusive DateDeb to DateFin range replaces the compta filter,
            // so headers whose compta flag is already set can be read again. Otherwise the date is
            // ignored and only headers with compta = false are read.
            if (_Data.CronArgsCompta.ForceExport) // Vérification de la date seulement si la date forcé est coché (ExportCompta.cs -> 112)
                s.AppendFormat("AND e.date_ent >= '{0}' AND e.date_ent <= '{1}' ", RepCommon.StringSQL.FormatSQLDate(_Data.CronArgsCompta.DateDeb), RepCommon.StringSQL.FormatSQLDate(_Data.CronArgsCompta.DateFin));
            else
                s.Append("AND e.compta = false ");
            // The whole account expression is repeated in GROUP BY because it appears in the
            // select list outside an aggregate. Grouping on d.taxe1 splits a document into one row
            // per tax rate.
            s.Append("GROUP BY e.date_ent, m.code_magasin, m.no_magasin, e.code_ent, c.libelle, e.no_entmvt, d.taxe1, ");
            s.Append("COALESCE((SELECT addstr(cc1.compte, '|', cc1.libelle) FROM cpt_compte AS cc1 WHERE f.no_fournisseur = cc1.no_fournisseur AND cc1.no_magasin = m.no_magasin AND cc1.quarantaine = 0), ");
            s.Append("COALESCE((SELECT addstr(cc2.compte, '|', cc2.libelle) FROM cpt_compte AS cc2 WHERE f.no_fournisseur = cc2.no_fournisseur AND cc2.no_societe = m.no_societe AND cc2.quarantaine = 0), ");
            s.AppendFormat("COALESCE((SELECT addstr(cc3.compte, '|', cc3.libelle) FROM cpt_compte AS cc3 WHERE cc3.no_fournisseur IS null AND cc3.lien = {0} AND cc3.no_magasin = m.no_magasin AND cc3.quarantaine = 0), ", (int)RepCommon.LienExercice.fournisseur);
            s.AppendFormat("COALESCE((SELECT addstr(cc4.compte, '|', cc4.libelle) FROM cpt_compte AS cc4 WHERE cc4.no_fournisseur IS null AND cc4.lien = {0} AND cc4.no_societe = m.no_societe AND cc4.quarantaine = 0), ''))))", 5);
            #endregion

            #region Facture Type 2 - Compte TVA
            // VAT rows add the critmod and modele joins because their account is chosen through
            // the model's tax group.
            s.Append(" UNION ALL ");
            s.Append("SELECT ");
            s.Append("'2' As type, ");
            s.Append("e.date_ent, ");
            s.Append("m.code_magasin, ");
            s.Append("e.code_ent, ");
            s.Append("c.libelle, ");
            // Same four-step cascade, keyed on the model's tax group and restricted to accounts
            // with the credit sense; the last two steps fall back to accounts with no tax group
            // and lien taxe1.
            s.AppendFormat("COALESCE((SELECT addstr(cc1.compte, '|', cc1.libelle) FROM cpt_compte AS cc1 WHERE mo.no_groupe_taxe = cc1.no_groupe_taxe AND cc1.no_magasin = m.no_magasin AND cc1.sens = {0} AND cc1.quarantaine = 0), ", (int)RepCommon.CompteSens.crédit);
            s.AppendFormat("COALESCE((SELECT addstr(cc2.compte, '|', cc2.libelle) FROM cpt_compte AS cc2 WHERE mo.no_groupe_taxe = cc2.no_groupe_taxe AND cc2.no_societe = m.no_societe AND cc2.sens = {0} AND cc2.quarantaine = 0), ", (int)RepCommon.CompteSens.crédit);
            s.AppendFormat("COALESCE((SELECT addstr(cc3.compte, '|', cc3.libelle) FROM cpt_compte AS cc3 WHERE cc3.no_groupe_taxe IS null AND cc3.lien = {0} AND cc3.no_magasin = m.no_magasin AND cc3.sens = {1} AND cc3.quarantaine = 0), ", (int)RepCommon.LienExercice.taxe1, (int)RepCommon.CompteSens.crédit);
            s.AppendFormat("COALESCE((SELECT addstr(cc4.compte, '|', cc4.libelle) FROM cpt_compte AS cc4 WHERE cc4.no_groupe_taxe IS null AND cc4.lien = {0} AND cc4.no_societe = m.no_societe AND cc4.sens = {1} AND cc4.quarantaine = 0), ''))))", (int)RepCommon.LienExercice.taxe1, (int)RepCommon.CompteSens.crédit); // (Société)
            s.Append(", ");
            // Tax part only: taxe1 - 1 keeps the tax fraction, so 1.2 becomes 0.2 and 3 × 10.00 ×
            // 0.2 = 6.00 after rounding.
            s.Append("SUM(ROUND(d.qt_liv * d.pa * (d.taxe1 - 1), 2)) , ");
            s.Append("e.no_entmvt, ");
            s.Append("COALESCE((SELECT cc1.compte FROM cpt_compte AS cc1 WHERE cc1.no_magasin = m.no_magasin AND cc1.quarantaine = 0 AND cc1.lien = 0), '') ");
            s.Append("FROM detmvt AS d ");
            s.Append("LEFT JOIN ligmvt AS l ON(l.no_ligmvt = d.no_ligmvt) ");
            s.Append("LEFT JOIN entmvt AS e ON(e.no_entmvt = l.no_entmvt) ");
            s.Append("LEFT JOIN collection AS c ON(e.no_collection = c.no_collection) ");
            s.Append("LEFT JOIN magasin AS m ON(m.no_magasin = e.no_magasin) ");
            s.Append("LEFT JOIN critmod AS cm ON(cm.no_critmod = l.no_critmod) ");
            s.Append("LEFT JOIN modele AS mo ON(cm.no_modele = mo.no_modele) ");
            s.Append("WHERE e.quarantaine = 0 AND e.maj = 2 ");
            s.AppendFormat("AND (e.flag_type = {0} OR e.flag_type = {1} OR e.flag_type = {2} OR e.flag_type = {3} OR e.flag_type = {4} OR e.flag_type = {5} OR e.flag_type = {6}) ", (int)RepCommon.TypeReappro.Facture, (int)RepCommon.TypeReappro.Avoir, (int)RepCommon.TypeReappro.Economat, (int)RepCommon.TypeReappro.VenteExterne, (int)RepCommon.TypeReappro.BonSortie, (int)RepCommon.TypeReappro.QuantiteALivrer, (int)RepCommon.TypeReappro.FactureMarchandises);
            s.AppendFormat("AND e.no_magasin IN({0}) ", RepCommon.StringSQL.GenerationIN(_Data.CronArgsCompta.ListeMagasin));
            if (_Data.CronArgsCompta.ForceExport) // Vérification de la date seulement si la date forcé est coché (ExportCompta.cs -> 112)
                s.AppendFormat("AND e.date_ent >= '{0}' AND e.date_ent <= '{1}' ", RepCommon.StringSQL.FormatSQLDate(_Data.CronArgsCompta.DateDeb), RepCommon.StringSQL.FormatSQLDate(_Data.CronArgsCompta.DateFin));
            else
                s.Append("AND e.compta = false ");
            s.Append("GROUP BY e.date_ent, m.code_magasin, m.no_magasin, e.code_ent, c.libelle, e.no_entmvt, d.taxe1, ");
            s.AppendFormat("COALESCE((SELECT addstr(cc1.compte, '|', cc1.libelle) FROM cpt_compte AS cc1 WHERE mo.no_groupe_taxe = cc1.no_groupe_taxe AND cc1.no_magasin = m.no_magasin AND cc1.sens = {0} AND cc1.quarantaine = 0), ", (int)RepCommon.CompteSens.crédit);
            s.AppendFormat("COALESCE((SELECT addstr(cc2.compte, '|', cc2.libelle) FROM cpt_compte AS cc2 WHERE mo.no_groupe_taxe = cc2.no_groupe_taxe AND cc2.no_societe = m.no_societe AND cc2.sens = {0} AND cc2.quarantaine = 0), ", (int)RepCommon.CompteSens.crédit);
            s.AppendFormat("COALESCE((SELECT addstr(cc3.compte, '|', cc3.libelle) FROM cpt_compte AS cc3 WHERE cc3.no_groupe_taxe IS null AND cc3.lien = {0} AND cc3.no_magasin = m.no_magasin AND cc3.sens = {1} AND cc3.quarantaine = 0), ", (int)RepCommon.LienExercice.taxe1, (int)RepCommon.CompteSens.crédit);
            s.AppendFormat("COALESCE((SELECT addstr(cc4.compte, '|', cc4.libelle) FROM cpt_compte AS cc4 WHERE cc4.no_groupe_taxe IS null AND cc4.lien = {0} AND cc4.no_societe = m.no_societe AND cc4.sens = {1} AND cc4.quarantaine = 0), ''))))", (int)RepCommon.LienExercice.taxe1, (int)RepCommon.CompteSens.crédit); // (Société)
            #endregion

            #region Facture Type 3 - compte produit
            // Product rows follow the same joins and filters; the account is found through the
            // model's sub-family.
            s.Append(" UNION ALL ");
            s.Append("SELECT ");
            s.Append("'3' As type, ");
            s.Append("e.date_ent, ");
            s.Append("m.code_magasin, ");
            s.Append("e.code_ent, ");
            s.Append("c.libelle, ");
            // The link table is LEFT JOINed to the account, so the IS NOT NULL test drops link
            // rows that have no matching account for this store. Without it, the lookup could
            // return a row with a null value and stop the fall-through to the company-level step.
            s.AppendFormat("COALESCE((SELECT addstr(cc1.compte, '|', cc1.libelle) FROM cpt_liencomptarfs AS lc LEFT JOIN cpt_compte AS cc1 ON(lc.no_cpt_compte = cc1.no_cpt_compte AND cc1.no_magasin = m.no_magasin AND cc1.sens = {0} AND cc1.quarantaine = 0) WHERE addstr(cc1.compte, '|', cc1.libelle) IS NOT NULL AND  lc.no_sous_famille = mo.no_sous_famille), ", (int)RepCommon.CompteSens.crédit);
            s.AppendFormat("COALESCE((SELECT addstr(cc2.compte, '|', cc2.libelle) FROM cpt_liencomptarfs AS lc LEFT JOIN cpt_compte AS cc2 ON(lc.no_cpt_compte = cc2.no_cpt_compte AND cc2.no_societe = m.no_societe AND cc2.sens = {0} AND cc2.quarantaine = 0) WHERE addstr(cc2.compte, '|', cc2.libelle) IS NOT NULL AND lc.no_sous_famille = mo.no_sous_famille), ", (int)RepCommon.CompteSens.crédit);
            // Fallback accounts are those linked with no sub-family and carrying lien produit,
            // taken first for the store and then for the company.
            s.AppendFormat("COALESCE((SELECT addstr(cc3.compte, '|', cc3.libelle) FROM cpt_compte AS cc3 WHERE cc3.no_cpt_compte IN(SELECT lc2.no_cpt_compte FROM cpt_liencomptarfs AS lc2 WHERE lc2.no_sous_famille IS null) AND cc3.lien = {0} AND cc3.no_magasin = m.no_magasin AND cc3.sens = {1} AND cc3.quarantaine = 0), ", (int)RepCommon.LienExercice.produit, (int)RepCommon.CompteSens.crédit);
            s.AppendFormat("COALESCE((SELECT addstr(cc4.compte, '|', cc4.libelle) FROM cpt_compte AS cc4 WHERE cc4.no_cpt_compte IN(SELECT lc2.no_cpt_compte FROM cpt_liencomptarfs AS lc2 WHERE lc2.no_sous_famille IS null) AND cc4.lien = {0} AND cc4.no_societe = m.no_societe AND cc4.sens = {1} AND cc4.quarantaine = 0), ''))))", (int)RepCommon.LienExercice.produit, (int)RepCommon.CompteSens.crédit);
            s.Append(", ");
            // Amount before tax, summed without per-line rounding, unlike the two other branches.
            s.Append("SUM(d.qt_liv * d.pa) , ");
            s.Append("e.no_entmvt, ");
            s.Append("COALESCE((SELECT cc1.compte FROM cpt_compte AS cc1 WHERE cc1.no_magasin = m.no_magasin AND cc1.quarantaine = 0 AND cc1.lien = 0), '') ");
            s.Append("FROM detmvt AS d ");
            s.Append("LEFT JOIN ligmvt AS l ON(l.no_ligmvt = d.no_ligmvt) ");
            s.Append("LEFT JOIN entmvt AS e ON(e.no_entmvt = l.no_entmvt) ");
            s.Append("LEFT JOIN collection AS c ON(e.no_collection = c.no_collection) ");
            s.Append("LEFT JOIN magasin AS m ON(m.no_magasin = e.no_magasin) ");
            s.Append("LEFT JOIN critmod AS cm ON(cm.no_critmod = l.no_critmod) ");
            s.Append("LEFT JOIN modele AS mo ON(cm.no_modele = mo.no_modele) ");
            s.Append("WHERE e.quarantaine = 0 AND e.maj = 2 ");
            s.AppendFormat("AND (e.flag_type = {0} OR e.flag_type = {1} OR e.flag_type = {2} OR e.flag_type = {3} OR e.flag_type = {4} OR e.flag_type = {5} OR e.flag_type = {6}) ", (int)RepCommon.TypeReappro.Facture, (int)RepCommon.TypeReappro.Avoir, (int)RepCommon.TypeReappro.Economat, (int)RepCommon.TypeReappro.VenteExterne, (int)RepCommon.TypeReappro.BonSortie, (int)RepCommon.TypeReappro.QuantiteALivrer, (int)RepCommon.TypeReappro.FactureMarchandises);
            s.AppendFormat("AND e.no_magasin IN({0}) ", RepCommon.StringSQL.GenerationIN(_Data.CronArgsCompta.ListeMagasin));
            if (_Data.CronArgsCompta.ForceExport) // Vérification de la date seulement si la date forcé est coché (ExportCompta.cs -> 112)
                s.AppendFormat("AND e.date_ent >= '{0}' AND e.date_ent <= '{1}' ", RepCommon.StringSQL.FormatSQLDate(_Data.CronArgsCompta.DateDeb), RepCommon.StringSQL.FormatSQLDate(_Data.CronArgsCompta.DateFin));
            else
                s.Append("AND e.compta = false ");
            s.Append("GROUP BY e.date_ent, m.code_magasin, m.no_magasin, e.code_ent, c.libelle, e.no_entmvt, d.taxe1, ");
            s.AppendFormat("COALESCE((SELECT addstr(cc1.compte, '|', cc1.libelle) FROM cpt_liencomptarfs AS lc LEFT JOIN cpt_compte AS cc1 ON(lc.no_cpt_compte = cc1.no_cpt_compte AND cc1.no_magasin = m.no_magasin AND cc1.sens = {0} AND cc1.quarantaine = 0) WHERE addstr(cc1.compte, '|', cc1.libelle) IS NOT NULL AND  lc.no_sous_famille = mo.no_sous_famille), ", (int)RepCommon.CompteSens.crédit);
            s.AppendFormat("COALESCE((SELECT addstr(cc2.compte, '|', cc2.libelle) FROM cpt_liencomptarfs AS lc LEFT JOIN cpt_compte AS cc2 ON(lc.no_cpt_compte = cc2.no_cpt_compte AND cc2.no_societe = m.no_societe AND cc2.sens = {0} AND cc2.quarantaine = 0) WHERE addstr(cc2.compte, '|', cc2.libelle) IS NOT NULL AND lc.no_sous_famille = mo.no_sous_famille), ", (int)RepCommon.CompteSens.crédit);
            s.AppendFormat("COALESCE((SELECT addstr(cc3.compte, '|', cc3.libelle) FROM cpt_compte AS cc3 WHERE cc3.no_cpt_compte IN(SELECT lc2.no_cpt_compte FROM cpt_liencomptarfs AS lc2 WHERE lc2.no_sous_famille IS null) AND cc3.lien = {0} AND cc3.no_magasin = m.no_magasin AND cc3.sens = {1} AND cc3.quarantaine = 0), ", (int)RepCommon.LienExercice.produit, (int)RepCommon.CompteSens.crédit);
            s.AppendFormat("COALESCE((SELECT addstr(cc4.compte, '|', cc4.libelle) FROM cpt_compte AS cc4 WHERE cc4.no_cpt_compte IN(SELECT lc2.no_cpt_compte FROM cpt_liencomptarfs AS lc2 WHERE lc2.no_sous_famille IS null) AND cc4.lien = {0} AND cc4.no_societe = m.no_societe AND cc4.sens = {1} AND cc4.quarantaine = 0), ''))))", (int)RepCommon.LienExercice.produit, (int)RepCommon.CompteSens.crédit);
            #endregion

            // Sorting by date, store, collection label, document code and then type keeps each
            // document's rows contiguous in type order '1', '2', '3'. The line-counter reset in
            // the writers depends on this order.
            s.Append(") ORDER BY date_ent, code_magasin, libelle, code_ent, type");

            return s.ToString();
        }

        /// <summary>
        /// Semicolon layout: journal, date, day of month, empty piece number, label, account, two
        /// amount columns, store, collection, document code, two empty fields and the reference.
        /// </summary>
        protected override List<string> SQLWriteNormal(IDataReader Reader, string Journal)
        {
            List<string> list = new List<string>();
            StringBuilder str = new StringBuilder();

            // The type marker is read as text and compared as a string throughout.
            string Type = Reader.GetString(0);
            str.Append(Journal.ToUpper());                                                                      // Code du journal
            str.Append(";");
            // FormatDate is inserted into the composite format string, so it must be a valid .NET
            // date format pattern.
            str.AppendFormat("{0:" + _Data.CronArgsCompta.FormatDate + "}", Reader.GetDateTime(1));             // Date
            str.Append(";");
            str.Append(Reader.GetDateTime(1).Day.ToString());                                                   // Jour (Quadratus)
            str.Append(";");                                                                                    // Numéro de pièce
            str.Append(";");
            // Document label built from the store code, collection label and document code; the
            // error messages below reuse it.
            string Lib = GetLibelleBon(Reader.GetInt32(2), Reader.GetString(4), Reader.GetInt64(3));
            // A row with a null or blank account stops the export with a message naming the
            // missing kind of account. For any other type value nothing is thrown here.
            if (Reader.IsDBNull(5) || Reader.GetString(5).Trim() == "")
            {
                switch (Type)
                {
                    case "1": throw new logger.UEG_Exception(150995031, new object[] { LoadResources.LoadPack.Translate("Erreur sur le compte fournisseur du ") + Lib });
                    case "2": throw new logger.UEG_Exception(150995031, new object[] { LoadResources.LoadPack.Translate("Erreur sur le compte TVA du ") + Lib });
                    case "3": throw new logger.UEG_Exception(150995031, new object[] { LoadResources.LoadPack.Translate("Erreur sur le compte produit du ") + Lib });
                }
            }
            // The account column holds 'number|label': for example, 'F12|Label' gives code F12 and
            // libelle Label. A value without '|' leaves libelle empty.
            string[] truc = Reader.GetString(5).Split('|');
            string code = truc[0].Trim().ToUpper();
            string libelle = "";
            if (truc.Length > 1)
                libelle = truc[1].Trim();
            // The ", " separator is written only when the document label is non-empty, so the
            // field never starts with a comma.
            str.Append(Lib);                                                                                    // Libellé
            if (Lib != "")
                str.Append(", ");
            str.Append(TemplateObjet.API.FormatString.Style(libelle));
            str.Append(";");
            str.Append(code);                                                                                   // N° Compte
            str.Append(";");
            // Amounts are formatted with _Format and TailleDecimal decimals. With 2 decimals, a
            // supplier total of -12.5 is written as 0;12.50.
            decimal Montant = Reader.GetDecimal(6);
            switch (Type)
            {
                case "1":
                    // For a supplier row, the sign decides the side. A positive total goes to
                    // credit (first amount column, "Crédit" of the header) and a negative total
                    // (a credit note) goes to debit (second column) as a positive amount.
                    if (Montant < 0) // Facture fournisseur
                    {
                        str.AppendFormat(_Format, "0;{0:n" + _Data.UserParam.Comportement.TailleDecimal + "}", -Montant); // Montant débit
                    }
                    else
                    {
                        str.AppendFormat(_Format, "{0:n" + _Data.UserParam.Comportement.TailleDecimal + "};0", Montant); // Montant crédit
                    }
                    break;
                // VAT and product rows take the opposite column for the same sign. A positive
                // document therefore gives 36.00;0 on the supplier line against 0;6.00 and
                // 0;30.00, and the columns balance.
                case "2":
                case "3":
                    if (Montant < 0) // Créance client
                    {
                        str.AppendFormat(_Format, "{0:n" + _Data.UserParam.Comportement.TailleDecimal + "};0", -Montant);// Montant crédit
                    }
                    else
                    {
                        str.AppendFormat(_Format, "0;{0:n" + _Data.UserParam.Comportement.TailleDecimal + "}", Montant); // Montant débit
                    }
                    break;
                default:
                    break;
            }
            str.Append(";");
            // Store code from column 2 and collection label from column 4, the same values used to
            // build Lib.
            str.Append(Reader.GetInt32(2));                                                                     // N° Magasin
            str.Append(";");
            str.Append(Reader.GetString(4));                                                                    // Libellé collection
            str.Append(";");
            // PCode formats the document code from column 3; the two separators after it leave two
            // empty fields before the reference.
            str.Append(RepCommon.ProcedureFormatage.PCode(null, null, Reader.GetInt64(3)));                     // Code du bon
            str.Append(";");
            str.Append(";");
            str.Append(";");
            str.Append(Reader.GetString(8));                                                                    // Champs Référence obligatoire

            list.Add(str.ToString());

            // Records the document number from column 7 under an "l-" prefix in the shared DicEnt.
            // A document produces several rows, so the check adds its key only once.
            if (!_Data.DicEnt.ContainsKey("l-" + Reader.GetString(7)))
            {
                _Data.DicEnt.Add("l-" + Reader.GetString(7), true);
            }

            return list;
        }
        // Ajout 20081014 - Ecriture EBP réécrite, car autres éléments dans fichier export
        protected override List<string> SQLWriteEBP(IDataReader Reader, string Journal, ref int CptLine)
        {
            // Comma layout: line number, date, journal, account, empty field, quoted label, empty
            // quoted field, amount with a D or C side letter, currency and reference, ending with
            // a trailing comma.
            List<string> list = new List<string>();
            StringBuilder str = new StringBuilder();

            string Type = Reader.GetString(0);
            // CptLine belongs to the caller and is passed by ref. It returns to 1 when the type
            // falls below the previous row's MaxType, for example '3' followed by '1', which under
            // the query order is the first row of the next document. Equal or rising types keep
            // the counter.
            if (Type.CompareTo(MaxType) < 0)
                CptLine = 1;
            MaxType = Type;
            string Lib = GetLibelleBon(Reader.GetInt32(2), Reader.GetString(4), Reader.GetInt64(3));

            str.Append(CptLine.ToString());                                                                     // N° de ligne
            str.Append(",");
            str.AppendFormat("{0:" + _Data.CronArgsCompta.FormatDate + "}", Reader.GetDateTime(1));             // Date
            str.Append(",");
            str.Append(Journal.ToUpper());                                                                      // Code du journal
            str.Append(",");
            // Same missing-account rule as the semicolon layout; it is checked after the line
            // number, date and journal are already in the buffer, but the exception discards them.
            if (Reader.IsDBNull(5) || Reader.GetString(5).Trim() == "")
            {
                switch (Type)
                {
                    case "1": throw new logger.UEG_Exception(150995031, new object[] { LoadResources.LoadPack.Translate("Erreur sur le compte fournisseur du ") + Lib });
                    case "2": throw new logger.UEG_Exception(150995031, new object[] { LoadResources.LoadPack.Translate("Erreur sur le compte TVA du ") + Lib });
                    case "3": throw new logger.UEG_Exception(150995031, new object[] { LoadResources.LoadPack.Translate("Erreur sur le compte produit du ") + Lib });
                    default: break;
                }
            }
            string[] truc = Reader.GetString(5).Split('|');
            string code = truc[0].Trim().ToUpper();
            string libelle = "";
            if (truc.Length > 1)
                libelle = truc[1].Trim();
            // The account field is followed by an empty field before the quoted label.
            str.Append(code);                                                                                   // N° Compte
            str.Append(",");
            str.Append(",");
            // Double quotes keep the label in one field even though the ", " separator inside it
            // contains a comma.
            str.Append("\"");
            str.Append(Lib);                                                                                    // Libellé
            if (Lib != "")
                str.Append(", ");
            str.Append(TemplateObjet.API.FormatString.Style(libelle));
            str.Append("\"");
            str.Append(",");
            str.Append("\"\"");
            str.Append(",");
            // A single amount field plus a side letter replaces the two amount columns of the
            // semicolon layout.
            decimal Montant = Reader.GetDecimal(6);
            switch (Type)
            {
                // A supplier total of 36.00 becomes 36.00,C and one of -36.00 becomes 36.00,D. VAT
                // and product rows take the opposite letter for the same sign.
                case "1":
                    if (Montant < 0) // Facture fournisseur
                    {
                        str.AppendFormat(_Format, "{0:n" + _Data.UserParam.Comportement.TailleDecimal + "},D", -Montant);  // Montant débit
                    }
                    else
                    {
                        str.AppendFormat(_Format, "{0:n" + _Data.UserParam.Comportement.TailleDecimal + "},C", Montant); // Montant crédit
                    }
                    break;
                case "2":
                case "3":
                    if (Montant < 0) // Créance client
                    {
                        str.AppendFormat(_Format, "{0:n" + _Data.UserParam.Comportement.TailleDecimal + "},C", -Montant); // Montant crédit
                    }
                    else
                    {
                        str.AppendFormat(_Format, "{0:n" + _Data.UserParam.Comportement.TailleDecimal + "},D", Montant);  // Montant débit
                    }
                    break;
                default:
                    break;
            }
            str.Append(",");
            str.Append(",");
            // The currency comes from the run arguments; the fixed-width layout instead writes
            // EUR.
            str.Append(_Data.CronArgsCompta.Monnaies);                                                           // Monnaie
            str.Append(",");
            str.Append(",");
            str.Append(",");
            // The reference from column 8 is followed by a trailing comma, which closes the line.
            str.Append(Reader.GetString(8));                                                                    // Champs Référence obligatoire
            str.Append(",");

            list.Add(str.ToString());

            if (!_Data.DicEnt.ContainsKey("l-" + Reader.GetString(7)))
            {
                _Data.DicEnt.Add("l-" + Reader.GetString(7), true);
            }

            return list;
        }

        /// <summary>
        /// Fixed-width layout: every field is padded to its width, so positions rather than
        /// separators delimit the fields.
        /// </summary>
        protected override List<string> SQLWriteQuadraCOMPTA(IDataReader Reader, string Journal, ref int CptLine)
        {
            List<string> list = new List<string>();
            StringBuilder str = new StringBuilder();

            string Type = Reader.GetString(0);
            // Same line-counter reset as the comma layout, driven by the type order of the query.
            if (Type.CompareTo(MaxType) < 0)
                CptLine = 1;
            MaxType = Type;
            string Lib = GetLibelleBon(Reader.GetInt32(2), Reader.GetString(4), Reader.GetInt64(3));

            if (Reader.IsDBNull(5) || Reader.GetString(5).Trim() == "")
            {
                switch (Type)
                {
                    case "1": throw new logger.UEG_Exception(150995031, new object[] { LoadResources.LoadPack.Translate("Erreur sur le compte fournisseur du ") + Lib });
                    case "2": throw new logger.UEG_Exception(150995031, new object[] { LoadResources.LoadPack.Translate("Erreur sur le compte TVA du ") + Lib });
                    case "3": throw new logger.UEG_Exception(150995031, new object[] { LoadResources.LoadPack.Translate("Erreur sur le compte produit du ") + Lib });
                    default: break;
                }
            }
            string[] truc = Reader.GetString(5).Split('|');
            string code = truc[0].Trim().ToUpper();
            string libelle = "";
            if (truc.Length > 1)
                libelle = truc[1].Trim();
            // The label is assembled into Lib first because the whole text is padded and cut to 30
            // characters further down.
            if (Lib != "")
                Lib += ", ";
            Lib += TemplateObjet.API.FormatString.Style(libelle);
            str.Append("M");                                                                                    // Code Enregistrement
            // Record code M, then the account number left-aligned in 8 characters; PadRight only
            // adds spaces and keeps a longer code whole.
            str.Append(string.Format("{0}", code.PadRight(8)));                                                 // N° Compte
            // The journal takes its first two characters here and its first three for the grouping
            // code, so Journal needs at least three characters or Substring throws.
            str.Append(Journal.ToUpper().Substring(0, 2));                                                      // Code Journal
            str.Append("000");                                                                                  // N° Folio
            // The date is written as DDMMYY: day 5 and month 3 give 0503 followed by the last two
            // digits of the year.
            str.AppendFormat("{0:00}{1:00}{2:00}", Reader.GetDateTime(1).Day, Reader.GetDateTime(1).Month, Reader.GetDateTime(1).Year % 100); // Date
            str.Append(" ");                                                                                    // Jour de saisie
            str.Append("".PadLeft(20));                                                                         // Axe analytique

            decimal Montant = Reader.GetDecimal(6);
            // In this layout the side depends only on the type and the sign stays in the number.
            // Supplier rows use C and VAT and product rows use D.
            switch (Type)
            {
                case "1":
                    // Cents in a 13-character field: 12.34 gives C0000000001234, -12.34 gives
                    // C-000000001234, and zero gives C followed by thirteen zeros.
                    str.AppendFormat(_Format, "C{0:0000000000000;-000000000000;0000000000000}", Montant * 100);    // Montant crédit
                    break;
                case "2":
                case "3":
                    str.AppendFormat(_Format, "D{0:0000000000000;-000000000000;0000000000000}", Montant * 100);    // Montant débit
                    break;
                default:
                    break;
            }
            // These blank fields hold the foreign-currency, pointing and quantity positions so
            // that later fields keep their offsets.
            str.Append("".PadLeft(8)); // Montant devise étrangère
            str.Append("".PadLeft(6)); // Taux de change
            str.Append("".PadLeft(2)); // Flag devise
            str.Append("".PadLeft(3)); // Monnaie étrangère
            str.Append("".PadLeft(5)); // N° Pointage
            str.Append("".PadLeft(10));// Qt 1
            str.Append("".PadLeft(10));// Qt 2
            str.Append("".PadLeft(8)); // Date pointage
            // The currency is fixed to EUR here and does not read Monnaies.
            str.Append("EUR");         // Monnaie
            str.Append(Journal.ToUpper().Substring(0, 3)); // Code Regroupement
            str.Append(" ");
            str.Append(" ");
            str.Append(" ");
            // Padding and then cutting makes the label exactly 30 characters, whatever its length.
            str.Append(Lib.PadRight(30).Substring(0, 30));    // Libellé d'écriture
            str.Append("".PadLeft(2));
            str.Append("".PadLeft(10));
            str.Append("".PadLeft(10));
            str.Append("".PadLeft(13));
            str.Append("".PadLeft(12));
            str.Append("".PadLeft(10));
            str.Append("".PadLeft(10));
            str.Append("".PadLeft(4));
            str.Append("".PadLeft(14));// Numéro d'écriture interne

            list.Add(str.ToString());

            // Same once-only document marking in DicEnt as in the other two layouts.
            if (!_Data.DicEnt.ContainsKey("l-" + Reader.GetString(7)))
            {
                _Data.DicEnt.Add("l-" + Reader.GetString(7), true);
            }

            return list;
        }
    }
}
