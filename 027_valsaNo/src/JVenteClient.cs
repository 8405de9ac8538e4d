/*
 * Exports closed, non-quarantined sales from the selected stores as accounting journal lines.
 * SQLLecture builds one query that returns three kinds of row per sale: the client total (type 1),
 * the tax share (type 2) and the product share (type 3). Each row carries a resolved
 * "compte|libelle" account string and a summed amount, and the rows are sorted so each sale's
 * kinds arrive as 1, 2, 3. One of three writers turns each row into a semicolon text line, an EBP
 * comma line or a fixed-width Quadra record, and each writer throws when no account was resolved.
 * The EBP and Quadra writers share the fields holding the previous row's keys to decide when the
 * per-piece counter CptLine restarts, and all three writers note each sale number in _Data.DicEnt.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;


using RepCommon;
using TemplateObjet.ParamsControl;

using IOLicence;


using TemplateObjet.API;

using EnumsCommon;

using LoadResources;

namespace valsaNo
{
    /// <summary>
    /// Supplies the read query and three line layouts for the sales journal. The column positions
    /// chosen in SQLLecture are the only contract between the query and the writers, which read
    /// every value by index.
    /// </summary>
    class JVenteClient : ExportJournal
    {
        /// <summary>
        /// Fixed journal kind reported by this exporter; every instance returns ENTREESORTIES.
        /// </summary>
        protected override RepCommon.JournauxCompta JournauxCompta
        {
            get { return RepCommon.JournauxCompta.ENTREESORTIES; }
        }

        /// <summary>
        /// Keys of the previously written row (sale date, store code, till, n_debit). The EBP and
        /// Quadra writers compare the current row against them and restart CptLine at 1 when any of
        /// them differs.
        /// </summary>
        DateTime date = DateTime.MinValue;
        int code_magasin = 0;
        short caisse = 0;
        long n_debit = 0;

        /// <summary>
        /// Passes Data to the base class; the _Data used by every method below comes from there.
        /// </summary>
        public JVenteClient(Data Data)
            : base(Data)
        {
        }

        /// <summary>
        /// Wraps three SELECTs joined by UNION ALL in parentheses, so that a single ORDER BY sorts
        /// the whole union. Every branch yields nine columns in the same order: 0 type, 1 sale
        /// date, 2 store code, 3 till, 4 n_debit or 0, 5 'compte|libelle' of the resolved account
        /// or '', 6 summed amount, 7 no_entvte, 8 the store's account with lien 0 or ''. Branches
        /// must stay aligned column by column.
        /// </summary>
        protected override string SQLLecture()
        {
            StringBuilder SQL = new StringBuilder();

            SQL.Append("(");
            SQL.Append("SELECT ");
            SQL.Append("'1' As type, ");
            SQL.Append("e.date_vte, ");
            SQL.Append("m.code_magasin, ");
            SQL.Append("e.caisse, ");
            // With EntVte set, n_debit is replaced by a constant 0 and dropped from GROUP BY and
            // ORDER BY, so a sale's rows are no longer split by n_debit. The writers then build
            // the short label, which leaves it out.
            if (_Data.CronArgsCompta.EntVte == false)
            {
                SQL.Append("l.n_debit, ");
            }
            else
            {
                SQL.Append("0, ");
            }
            // Client account fallback, tried in order. First the account tied to the card's member
            // at this store, then at the store's company. Next the member's client family at
            // store, then company. Last a generic TIERS account with neither member nor family, at
            // store then company. The result is '' when every step fails, and the writers reject
            // that.
            SQL.Append("COALESCE((SELECT addstr(cc1.compte, '|', cc1.libelle) FROM cpt_compte AS cc1 WHERE me.no_membre = cc1.no_membre AND cc1.no_magasin = m.no_magasin AND cc1.quarantaine = 0), ");
            SQL.Append("COALESCE((SELECT addstr(cc1_2.compte, '|', cc1_2.libelle) FROM cpt_compte AS cc1_2 WHERE me.no_membre = cc1_2.no_membre AND cc1_2.no_societe = m.no_societe AND cc1_2.quarantaine = 0), ");
            SQL.Append("COALESCE((SELECT addstr(cc2.compte, '|', cc2.libelle) FROM cpt_compte AS cc2 WHERE me.no_familleclient = cc2.no_familleclient AND cc2.no_magasin = m.no_magasin AND cc2.quarantaine = 0), ");
            SQL.Append("COALESCE((SELECT addstr(cc2_2.compte, '|', cc2_2.libelle) FROM cpt_compte AS cc2_2 WHERE me.no_familleclient = cc2_2.no_familleclient AND cc2_2.no_societe = m.no_societe AND cc2_2.quarantaine = 0), ");
            SQL.AppendFormat("COALESCE((SELECT addstr(cc3.compte, '|', cc3.libelle) FROM cpt_compte AS cc3 WHERE cc3.no_familleclient IS null AND cc3.no_membre IS null AND cc3.lien = {0} AND cc3.no_magasin = m.no_magasin AND cc3.quarantaine = 0), ", (int)Types.MarqueurComptable.TIERS);
            SQL.AppendFormat("COALESCE((SELECT addstr(cc3_2.compte, '|', cc3_2.libelle) FROM cpt_compte AS cc3_2 WHERE cc3_2.no_familleclient IS null AND cc3_2.no_membre IS null AND cc3_2.lien = {0} AND cc3_2.no_societe = m.no_societe AND cc3_2.quarantaine = 0), '')))))), ", (int)Types.MarqueurComptable.TIERS);
            // RemiseReg decides whether the discount is subtracted, and the same choice is
            // repeated in branches 2 and 3 so the three amounts stay consistent. Example: pvt
            // 10.00 with remise 1.50 sums 8.50 without RemiseReg and 10.00 with it.
            if (_Data.CronArgsCompta.RemiseReg == false)
            {
                SQL.Append("SUM(ROUND(d.pvt - d.remise, 2)), ");
            }
            else
            {
                SQL.Append("SUM(ROUND(d.pvt , 2)), ");
            }
            SQL.Append("e.no_entvte, ");
            // Column 8 is the store's account with lien 0 that is not quarantined, or '' if there
            // is none; all three writers copy it to the end of the line.
            SQL.Append("COALESCE((SELECT cc1.compte FROM cpt_compte AS cc1 WHERE cc1.no_magasin = m.no_magasin AND cc1.quarantaine = 0 AND cc1.lien = 0), '') ");
            SQL.Append("FROM detvte AS d ");
            SQL.Append("LEFT JOIN ligvte AS l ON(l.no_ligvte = d.no_ligvte) ");
            SQL.Append("LEFT JOIN entvte AS e ON(e.no_entvte = l.no_entvte) ");
            SQL.Append("LEFT JOIN magasin AS m ON(m.no_magasin = e.no_magasin) ");
            // Card and member feed only the client account lookup. A detail line with no card
            // leaves me.no_membre and me.no_familleclient null, so the member and family steps
            // match nothing and the generic TIERS accounts decide.
            SQL.Append("LEFT JOIN carte AS c ON(l.no_carte = c.no_carte) ");
            SQL.Append("LEFT JOIN membre AS me ON(me.no_membre = c.no_membre) ");
            // Only closed (cloture) sales are read, with both the header and the detail not
            // quarantined and the store in ListeMagasin.
            SQL.Append("WHERE d.quarantaine = 0 AND e.quarantaine = 0 AND e.cloture ");
            SQL.AppendFormat("AND e.no_magasin IN({0}) ", StringSQL.GenerationIN(_Data.CronArgsCompta.ListeMagasin));
            // ForceExport selects by the inclusive DateDeb to DateFin range whatever the compta
            // flag is. Otherwise only sales still flagged compta = false are read, with no date
            // bound.
            if (_Data.CronArgsCompta.ForceExport == true)
            {
                SQL.AppendFormat("AND e.date_vte >= '{0}' AND e.date_vte <= '{1}' ", StringSQL.FormatSQLDate(_Data.CronArgsCompta.DateDeb), StringSQL.FormatSQLDate(_Data.CronArgsCompta.DateFin));
            }
            else
            {
                SQL.Append("AND e.compta = false ");
            }

            if (_Data.CronArgsCompta.EntVte == false)
            {
                // The account lookup uses member and store columns that are not otherwise grouped,
                // so the whole COALESCE expression is repeated in GROUP BY. Both copies must
                // change together. Type 1 does not group by taxe1, so it gives one client row per
                // sale key.
                SQL.Append("GROUP BY e.date_vte, m.code_magasin, m.no_magasin, e.caisse, l.n_debit, e.no_entvte, ");
            }
            else
            {
                SQL.Append("GROUP BY e.date_vte, m.code_magasin, m.no_magasin, e.caisse, e.no_entvte, ");
            }
            SQL.Append("COALESCE((SELECT addstr(cc1.compte, '|', cc1.libelle) FROM cpt_compte AS cc1 WHERE me.no_membre = cc1.no_membre AND cc1.no_magasin = m.no_magasin AND cc1.quarantaine = 0), ");
            SQL.Append("COALESCE((SELECT addstr(cc1_2.compte, '|', cc1_2.libelle) FROM cpt_compte AS cc1_2 WHERE me.no_membre = cc1_2.no_membre AND cc1_2.no_societe = m.no_societe AND cc1_2.quarantaine = 0), ");
            SQL.Append("COALESCE((SELECT addstr(cc2.compte, '|', cc2.libelle) FROM cpt_compte AS cc2 WHERE me.no_familleclient = cc2.no_familleclient AND cc2.no_magasin = m.no_magasin AND cc2.quarantaine = 0), ");
            SQL.Append("COALESCE((SELECT addstr(cc2_2.compte, '|', cc2_2.libelle) FROM cpt_compte AS cc2_2 WHERE me.no_familleclient = cc2_2.no_familleclient AND cc2_2.no_societe = m.no_societe AND cc2_2.quarantaine = 0), ");
            SQL.AppendFormat("COALESCE((SELECT addstr(cc3.compte, '|', cc3.libelle) FROM cpt_compte AS cc3 WHERE cc3.no_familleclient IS null AND cc3.no_membre IS null AND cc3.lien = {0} AND cc3.no_magasin = m.no_magasin AND cc3.quarantaine = 0), ", (int)Types.MarqueurComptable.TIERS);
            SQL.AppendFormat("COALESCE((SELECT addstr(cc3_2.compte, '|', cc3_2.libelle) FROM cpt_compte AS cc3_2 WHERE cc3_2.no_familleclient IS null AND cc3_2.no_membre IS null AND cc3_2.lien = {0} AND cc3_2.no_societe = m.no_societe AND cc3_2.quarantaine = 0), ''))))))", (int)Types.MarqueurComptable.TIERS);
            // UNION ALL keeps every row, so a branch row equal to one from another branch is not
            // merged away.
            SQL.Append(" UNION ALL ");
            SQL.Append("SELECT ");
            // Branch 2 gives the tax share per sale and per taxe1 rate.
            SQL.Append("'2' As type, ");
            SQL.Append("e.date_vte, ");
            SQL.Append("m.code_magasin, ");
            SQL.Append("e.caisse, ");
            if (_Data.CronArgsCompta.EntVte == false)
            {
                SQL.Append("l.n_debit, ");
            }
            else
            {
                SQL.Append("0, ");
            }
            // Tax account fallback. First the tax group of the line's model, reached through
            // critmod, or else of its sub-family, with sens DEBIT, at store then company. Then a
            // TVA_ACHAT account with no tax group, at store then company.
            SQL.AppendFormat("COALESCE((SELECT addstr(cc1.compte, '|', cc1.libelle) FROM cpt_compte AS cc1 WHERE COALESCE(mo.no_groupe_taxe, sf.no_groupe_taxe) = cc1.no_groupe_taxe AND cc1.no_magasin = m.no_magasin AND cc1.sens = {0} AND cc1.quarantaine = 0), ", (int)Types.Sens.DEBIT);
            SQL.AppendFormat("COALESCE((SELECT addstr(cc2.compte, '|', cc2.libelle) FROM cpt_compte AS cc2 WHERE COALESCE(mo.no_groupe_taxe, sf.no_groupe_taxe) = cc2.no_groupe_taxe AND cc2.no_societe = m.no_societe AND cc2.sens = {0} AND cc2.quarantaine = 0), ", (int)Types.Sens.DEBIT);
            SQL.AppendFormat("COALESCE((SELECT addstr(cc3.compte, '|', cc3.libelle) FROM cpt_compte AS cc3 WHERE cc3.no_groupe_taxe IS null AND cc3.lien = {0} AND cc3.no_magasin = m.no_magasin AND cc3.sens = {1} AND cc3.quarantaine = 0), ", (int)Types.MarqueurComptable.TVA_ACHAT, (int)Types.Sens.DEBIT);
            SQL.AppendFormat("COALESCE((SELECT addstr(cc4.compte, '|', cc4.libelle) FROM cpt_compte AS cc4 WHERE cc4.no_groupe_taxe IS null AND cc4.lien = {0} AND cc4.no_societe = m.no_societe AND cc4.sens = {1} AND cc4.quarantaine = 0), '')))), ", (int)Types.MarqueurComptable.TVA_ACHAT, (int)Types.Sens.DEBIT);
            if (_Data.CronArgsCompta.RemiseReg == false)
            {
                // The tax share is the rounded line amount minus the rounded SDIV result of that
                // amount by taxe1. Branch 3 sums that same rounded SDIV result, so for the same
                // detail rows branch 2 plus branch 3 equals branch 1. Example: amount 12.00 with
                // an SDIV result of 10.00 gives 2.00 here and 10.00 in branch 3.
                SQL.Append("SUM(ROUND(d.pvt - d.remise, 2) - ROUND(SDIV(ROUND(d.pvt - d.remise, 2), d.taxe1) :: numeric, 2)), ");
            }
            else
            {
                SQL.Append("SUM(ROUND(d.pvt, 2) - ROUND(SDIV(ROUND(d.pvt, 2), d.taxe1) :: numeric, 2)), ");
            }
            SQL.Append("e.no_entvte, ");
            SQL.Append("COALESCE((SELECT cc1.compte FROM cpt_compte AS cc1 WHERE cc1.no_magasin = m.no_magasin AND cc1.quarantaine = 0 AND cc1.lien = 0), '') ");
            SQL.Append("FROM detvte AS d ");
            SQL.Append("LEFT JOIN ligvte AS l ON(l.no_ligvte = d.no_ligvte) ");
            SQL.Append("LEFT JOIN entvte AS e ON(e.no_entvte = l.no_entvte) ");
            SQL.Append("LEFT JOIN magasin AS m ON(m.no_magasin = e.no_magasin) ");
            SQL.Append("LEFT JOIN critmod AS c ON(c.no_critmod = d.no_critmod) ");
            SQL.Append("LEFT JOIN modele AS mo ON(c.no_modele = mo.no_modele) ");
            SQL.Append("LEFT JOIN sous_famille AS sf ON(sf.no_sous_famille = d.no_sous_famille) ");
            SQL.Append("WHERE d.quarantaine = 0 AND e.quarantaine = 0 AND e.cloture ");
            SQL.AppendFormat("AND e.no_magasin IN({0}) ", StringSQL.GenerationIN(_Data.CronArgsCompta.ListeMagasin));
            if (_Data.CronArgsCompta.ForceExport == true)
            {
                SQL.AppendFormat("AND e.date_vte >= '{0}' AND e.date_vte <= '{1}' ", StringSQL.FormatSQLDate(_Data.CronArgsCompta.DateDeb), StringSQL.FormatSQLDate(_Data.CronArgsCompta.DateFin));
            }
            else
            {
                SQL.Append("AND e.compta = false ");
            }

            if (_Data.CronArgsCompta.EntVte == false)
            {
                // Grouping by d.taxe1 yields one tax row per rate used in a sale.
                SQL.Append("GROUP BY e.date_vte, m.code_magasin, m.no_magasin, e.caisse, l.n_debit, e.no_entvte, d.taxe1, ");
            }
            else
            {
                SQL.Append("GROUP BY e.date_vte, m.code_magasin, m.no_magasin, e.caisse, e.no_entvte, d.taxe1, ");
            }
            SQL.AppendFormat("COALESCE((SELECT addstr(cc1.compte, '|', cc1.libelle) FROM cpt_compte AS cc1 WHERE COALESCE(mo.no_groupe_taxe, sf.no_groupe_taxe) = cc1.no_groupe_taxe AND cc1.no_magasin = m.no_magasin AND cc1.sens = {0} AND cc1.quarantaine = 0), ", (int)Types.Sens.DEBIT);
            SQL.AppendFormat("COALESCE((SELECT addstr(cc2.compte, '|', cc2.libelle) FROM cpt_compte AS cc2 WHERE COALESCE(mo.no_groupe_taxe, sf.no_groupe_taxe) = cc2.no_groupe_taxe AND cc2.no_societe = m.no_societe AND cc2.sens = {0} AND cc2.quarantaine = 0), ", (int)Types.Sens.DEBIT);
            SQL.AppendFormat("COALESCE((SELECT addstr(cc3.compte, '|', cc3.libelle) FROM cpt_compte AS cc3 WHERE cc3.no_groupe_taxe IS null AND cc3.lien = {0} AND cc3.no_magasin = m.no_magasin AND cc3.sens = {1} AND cc3.quarantaine = 0), ", (int)Types.MarqueurComptable.TVA_ACHAT, (int)Types.Sens.DEBIT);
            SQL.AppendFormat("COALESCE((SELECT addstr(cc4.compte, '|', cc4.libelle) FROM cpt_compte AS cc4 WHERE cc4.no_groupe_taxe IS null AND cc4.lien = {0} AND cc4.no_societe = m.no_societe AND cc4.sens = {1} AND cc4.quarantaine = 0), ''))))", (int)Types.MarqueurComptable.TVA_ACHAT, (int)Types.Sens.DEBIT);
            SQL.Append(" UNION ALL ");
            SQL.Append("SELECT ");
            // Branch 3 gives the product share per sale and rate, using the same taxe1 grouping as
            // branch 2.
            SQL.Append("'3' As type, ");
            SQL.Append("e.date_vte, ");
            SQL.Append("m.code_magasin, ");
            SQL.Append("e.caisse, ");
            if (_Data.CronArgsCompta.EntVte == false)
            {
                SQL.Append("l.n_debit, ");
            }
            else
            {
                SQL.Append("0, ");
            }
            // Product account fallback. First an account linked to the detail's sub-family through
            // cpt_liencomptarfs, at store then company. The IS NOT NULL test drops link rows whose
            // LEFT JOIN found no account matching the store, company or sens. Then a PRODUITS
            // account linked with a null sub-family, at store then company.
            SQL.AppendFormat("COALESCE((SELECT addstr(cc1.compte, '|', cc1.libelle) FROM cpt_liencomptarfs AS lc LEFT JOIN cpt_compte AS cc1 ON(lc.no_cpt_compte = cc1.no_cpt_compte AND cc1.no_magasin = m.no_magasin AND cc1.sens = {0} AND cc1.quarantaine = 0) WHERE addstr(cc1.compte, '|', cc1.libelle) IS NOT NULL AND lc.no_sous_famille = d.no_sous_famille), ", (int)Types.Sens.DEBIT);
            SQL.AppendFormat("COALESCE((SELECT addstr(cc2.compte, '|', cc2.libelle) FROM cpt_liencomptarfs AS lc LEFT JOIN cpt_compte AS cc2 ON(lc.no_cpt_compte = cc2.no_cpt_compte AND cc2.no_societe = m.no_societe AND cc2.sens = {0} AND cc2.quarantaine = 0) WHERE addstr(cc2.compte, '|', cc2.libelle) IS NOT NULL AND lc.no_sous_famille = d.no_sous_famille), ", (int)Types.Sens.DEBIT);
            SQL.AppendFormat("COALESCE((SELECT addstr(cc3.compte, '|', cc3.libelle) FROM cpt_compte AS cc3 WHERE cc3.no_cpt_compte IN(SELECT lc2.no_cpt_compte FROM cpt_liencomptarfs AS lc2 WHERE lc2.no_sous_famille IS null) AND cc3.lien = {0} AND cc3.no_magasin = m.no_magasin AND cc3.sens = {1} AND cc3.quarantaine = 0), ", (int)Types.MarqueurComptable.PRODUITS, (int)Types.Sens.DEBIT);
            SQL.AppendFormat("COALESCE((SELECT addstr(cc4.compte, '|', cc4.libelle) FROM cpt_compte AS cc4 WHERE cc4.no_cpt_compte IN(SELECT lc2.no_cpt_compte FROM cpt_liencomptarfs AS lc2 WHERE lc2.no_sous_famille IS null) AND cc4.lien = {0} AND cc4.no_societe = m.no_societe AND cc4.sens = {1} AND cc4.quarantaine = 0), '')))), ", (int)Types.MarqueurComptable.PRODUITS, (int)Types.Sens.DEBIT);
            if (_Data.CronArgsCompta.RemiseReg == false)
            {
                SQL.Append("SUM(ROUND(SDIV(ROUND(d.pvt - d.remise, 2), d.taxe1) :: numeric, 2)), ");
            }
            else
            {
                SQL.Append("SUM(ROUND(SDIV(ROUND(d.pvt, 2), d.taxe1) :: numeric, 2)), ");
            }
            SQL.Append("e.no_entvte, ");
            SQL.Append("COALESCE((SELECT cc1.compte FROM cpt_compte AS cc1 WHERE cc1.no_magasin = m.no_magasin AND cc1.quarantaine = 0 AND cc1.lien = 0), '') ");
            SQL.Append("FROM detvte AS d ");
            SQL.Append("LEFT JOIN ligvte AS l ON(l.no_ligvte = d.no_ligvte) ");
            SQL.Append("LEFT JOIN entvte AS e ON(e.no_entvte = l.no_entvte) ");
            SQL.Append("LEFT JOIN magasin AS m ON(m.no_magasin = e.no_magasin) ");
            SQL.Append("WHERE d.quarantaine = 0 AND e.quarantaine = 0 AND e.cloture ");
            SQL.AppendFormat("AND e.no_magasin IN({0}) ", StringSQL.GenerationIN(_Data.CronArgsCompta.ListeMagasin));
            if (_Data.CronArgsCompta.ForceExport == true)
            {
                SQL.AppendFormat("AND e.date_vte >= '{0}' AND e.date_vte <= '{1}' ", StringSQL.FormatSQLDate(_Data.CronArgsCompta.DateDeb), StringSQL.FormatSQLDate(_Data.CronArgsCompta.DateFin));
            }
            else
            {
                SQL.Append("AND e.compta = false ");
            }

            if (_Data.CronArgsCompta.EntVte == false)
            {
                SQL.Append("GROUP BY e.date_vte, m.code_magasin, m.no_magasin, e.caisse, l.n_debit, e.no_entvte, d.taxe1, ");
            }
            else
            {
                SQL.Append("GROUP BY e.date_vte, m.code_magasin, m.no_magasin, e.caisse, e.no_entvte, d.taxe1, ");
            }
            // Same repeated-expression rule as the other GROUP BY clauses: this copy must match
            // the select-list lookup exactly.
            SQL.AppendFormat("COALESCE((SELECT addstr(cc1.compte, '|', cc1.libelle) FROM cpt_liencomptarfs AS lc LEFT JOIN cpt_compte AS cc1 ON(lc.no_cpt_compte = cc1.no_cpt_compte AND cc1.no_magasin = m.no_magasin AND cc1.sens = {0} AND cc1.quarantaine = 0) WHERE addstr(cc1.compte, '|', cc1.libelle) IS NOT NULL AND lc.no_sous_famille = d.no_sous_famille), ", (int)Types.Sens.DEBIT);
            SQL.AppendFormat("COALESCE((SELECT addstr(cc2.compte, '|', cc2.libelle) FROM cpt_liencomptarfs AS lc LEFT JOIN cpt_compte AS cc2 ON(lc.no_cpt_compte = cc2.no_cpt_compte AND cc2.no_societe = m.no_societe AND cc2.sens = {0} AND cc2.quarantaine = 0) WHERE addstr(cc2.compte, '|', cc2.libelle) IS NOT NULL AND lc.no_sous_famille = d.no_sous_famille), ", (int)Types.Sens.DEBIT);
            SQL.AppendFormat("COALESCE((SELECT addstr(cc3.compte, '|', cc3.libelle) FROM cpt_compte AS cc3 WHERE cc3.no_cpt_compte IN(SELECT lc2.no_cpt_compte FROM cpt_liencomptarfs AS lc2 WHERE lc2.no_sous_famille IS null) AND cc3.lien = {0} AND cc3.no_magasin = m.no_magasin AND cc3.sens = {1} AND cc3.quarantaine = 0), ", (int)Types.MarqueurComptable.PRODUITS, (int)Types.Sens.DEBIT);
            SQL.AppendFormat("COALESCE((SELECT addstr(cc4.compte, '|', cc4.libelle) FROM cpt_compte AS cc4 WHERE cc4.no_cpt_compte IN(SELECT lc2.no_cpt_compte FROM cpt_liencomptarfs AS lc2 WHERE lc2.no_sous_famille IS null) AND cc4.lien = {0} AND cc4.no_societe = m.no_societe AND cc4.sens = {1} AND cc4.quarantaine = 0), ''))))", (int)Types.MarqueurComptable.PRODUITS, (int)Types.Sens.DEBIT);

            // Within one date, store, till and n_debit, rows come as type 1, 2, 3. The EBP and
            // Quadra writers rely on this to restart CptLine when the type goes back down.
            if (_Data.CronArgsCompta.EntVte == false)
            {
                SQL.Append(") ORDER BY date_vte, code_magasin, caisse, n_debit, type");
            }
            else
            {
                SQL.Append(") ORDER BY date_vte, code_magasin, caisse, type");
            }

            return SQL.ToString();
        }

        /// <summary>
        /// Builds one semicolon-separated line per row. The fields are: journal, formatted date,
        /// day of month, an empty field, label, account, two amount fields, store code, till, PCode
        /// of n_debit, two empty fields, and the column 8 account.
        /// </summary>
        protected override List<string> SQLWriteNormal(IDataReader Reader, string Journal)
        {
            List<string> Lignes = new List<string>();
            StringBuilder Ligne = new StringBuilder();
            String Type = Reader.GetString(0);

            Ligne.Append(Journal.ToUpper());
            Ligne.Append(";");
            // The pattern is assembled at run time, so a FormatDate of dd/MM/yyyy becomes
            // {0:dd/MM/yyyy}.
            Ligne.AppendFormat("{0:" + _Data.CronArgsCompta.FormatDate + "}", Reader.GetDateTime(1));
            Ligne.Append(";");
            Ligne.Append(Reader.GetDateTime(1).Day.ToString());
            Ligne.Append(";");
            Ligne.Append(";");

            String Libelle = "";
            if (_Data.CronArgsCompta.EntVte == false)
            {
                // Passes column 2 (store code), column 3 (till) and column 4 (n_debit); the
                // n_debit form is used only when rows are split by it.
                Libelle = GetLibelleVteLong(Reader.GetInt32(2), Reader.GetInt16(3), Reader.GetInt64(4), "", "");
            }
            else
            {
                Libelle = GetLibelleVteCourt(Reader.GetInt32(2), Reader.GetInt16(3), "", "");
            }

            // A null or blank account string means every fallback step in the query failed. The
            // export then stops with an ERR_COMPTABLE error naming the account kind and the sale
            // label.
            if (Reader.IsDBNull(5) || Reader.GetString(5).Trim() == "")
            {
                switch (Type)
                {
                    case "1":
                        throw new logger.UEG_Exception((int)Erreurs.ErreurCompta.ERR_COMPTABLE, (LoadPack.StringFormat("Erreur sur le compte client du {0} à la date du {1:d}", Libelle, Reader.GetDateTime(1))));
                    case "2":
                        throw new logger.UEG_Exception((int)Erreurs.ErreurCompta.ERR_COMPTABLE, (LoadPack.Translate("Erreur sur le compte TVA du ") + Libelle));
                    case "3":
                        throw new logger.UEG_Exception((int)Erreurs.ErreurCompta.ERR_COMPTABLE, (LoadPack.StringFormat("Erreur sur le compte produit du {0} à la date du {1:d}", Libelle, Reader.GetDateTime(1))));
                }
            }
            // Splits 'compte|libelle'. For example, ' c01 |Ventes' gives account 'C01' and label
            // 'Ventes'. With no '|' the label stays empty.
            String[] compte = Reader.GetString(5).Split('|');
            String Compte = compte[0].Trim().ToUpper();
            String libelle_compte = "";

            if (compte.Length > 1)
                libelle_compte = compte[1].Trim();

            Ligne.Append(Libelle);
            // The comma separator is added only when a sale label exists, so the field never
            // starts with ', '.
            if (Libelle != "")
                Ligne.Append(", ");
            Ligne.Append(FormatString.Style(libelle_compte));
            Ligne.Append(";");
            Ligne.Append(Compte);
            Ligne.Append(";");

            Decimal Montant = Reader.GetDecimal(6);

            // Type 1 puts a positive amount in the second amount field, while types 2 and 3 put it
            // in the first, so client lines and tax or product lines land on opposite sides. A
            // negative amount is negated and moved to the other field. Example with TailleDecimal
            // 2 and a '.' decimal separator: a type 1 amount of -3.5 gives '3.50;0'.
            switch (Type)
            {
                case "1":
                    if (Montant >= 0)
                    {
                        // The leading '0;' is literal text in the composite format, not a numeric
                        // format section; only {0:nN} formats the amount, through the _Format
                        // provider.
                        Ligne.AppendFormat(_Format, "0;{0:n" + _Data.UserParam.Comportement.TailleDecimal + "}", Montant);
                    }
                    else
                    {
                        Ligne.AppendFormat(_Format, "{0:n" + _Data.UserParam.Comportement.TailleDecimal + "};0", -Montant);
                    }
                    break;
                case "2":
                case "3":
                    if (Montant < 0)
                    {
                        Ligne.AppendFormat(_Format, "0;{0:n" + _Data.UserParam.Comportement.TailleDecimal + "}", -Montant);
                    }
                    else
                    {
                        Ligne.AppendFormat(_Format, "{0:n" + _Data.UserParam.Comportement.TailleDecimal + "};0", Montant);
                    }
                    break;
            }

            // NoEntVte reads column 2, the store code, and NoCaisse reads column 3, the till.
            // NoDebit is column 4, which is 0 when EntVte is set.
            int NoEntVte = Reader.GetInt32(2), NoCaisse = Reader.GetInt16(3);
            Int64 NoDebit = Reader.GetInt64(4);

            Ligne.Append(";");
            Ligne.Append(NoEntVte);
            Ligne.Append(";");
            Ligne.Append(NoCaisse);
            Ligne.Append(";");
            Ligne.Append(ProcedureFormatage.PCode(null, null, NoDebit));
            Ligne.Append(";");
            Ligne.Append(";");
            Ligne.Append(";");
            Ligne.Append(Reader.GetString(8));

            Lignes.Add(Ligne.ToString());

            // Many rows share one sale, so the key "v-" plus no_entvte is added only when it is
            // absent, which records each sale once.
            if (_Data.DicEnt.ContainsKey("v-" + Reader.GetString(7)) == false)
            {
                _Data.DicEnt.Add("v-" + Reader.GetString(7), true);
            }
            return Lignes;
        }

        /// <summary>
        /// Builds one comma-separated EBP line. The fields are: the counter within a piece, date,
        /// journal, account, empty counterpart, quoted label, empty quoted piece number, amount
        /// with C or D, two empty fields, currency, two empty fields, the column 8 account, and a
        /// trailing comma.
        /// </summary>
        protected override List<string> SQLWriteEBP(IDataReader Reader, string Journal, ref int CptLine)
        {
            List<string> Lignes = new List<string>();
            StringBuilder Ligne = new StringBuilder();
            String Type = Reader.GetString(0);

            // Restarts the counter when the type compares lower than the previous one or when
            // date, store, till or n_debit changed. Example: rows typed "1", "2", "3", "1" with
            // equal keys reset at the fourth, because "1" sorts before "3".
            if (Type.CompareTo(MaxType) < 0 ||
                code_magasin != Reader.GetInt32(2) ||
                caisse != Reader.GetInt16(3) ||
                n_debit != Reader.GetInt64(4) ||
                date != Reader.GetDateTime(1)
                )
                CptLine = 1;

            // Stores this row's keys for the comparison on the next call.
            MaxType = Type;
            code_magasin = Reader.GetInt32(2);
            caisse = Reader.GetInt16(3);
            n_debit = Reader.GetInt64(4);
            date = Reader.GetDateTime(1);

            String Libelle = "";
            if (_Data.CronArgsCompta.EntVte == false)
            {
                Libelle = GetLibelleVteLong(Reader.GetInt32(2), Reader.GetInt16(3), Reader.GetInt64(4), "", "");
            }
            else
            {
                Libelle = GetLibelleVteCourt(Reader.GetInt32(2), Reader.GetInt16(3), "", "");
            }

            /*
            1) No d’ordre
            (1,2,3…n) pour toutes les lignes relatives à une pièce. A réinitialiser pour chaque pièce.
            */
            Ligne.Append(CptLine.ToString());
            Ligne.Append(",");
            Ligne.AppendFormat("{0:" + _Data.CronArgsCompta.FormatDate + "}", Reader.GetDateTime(1));
            Ligne.Append(",");
            Ligne.Append(Journal.ToUpper());
            Ligne.Append(",");

            if (Reader.IsDBNull(5) || Reader.GetString(5).Trim() == "")
            {
                switch(Type)
                {
                    case "1":
                        throw new logger.UEG_Exception((int)Erreurs.ErreurCompta.ERR_COMPTABLE, (LoadPack.StringFormat("Erreur sur le compte client du {0} à la date du {1:d}", Libelle, Reader.GetDateTime(1))));
                    case "2":
                        throw new logger.UEG_Exception((int)Erreurs.ErreurCompta.ERR_COMPTABLE, (LoadPack.Translate("Erreur sur le compte TVA du ") + Libelle));
                    case "3":
                        throw new logger.UEG_Exception((int)Erreurs.ErreurCompta.ERR_COMPTABLE, (LoadPack.StringFormat("Erreur sur le compte produit du {0} à la date du {1:d}", Libelle, Reader.GetDateTime(1))));
                }
            }
            String[] compte = Reader.GetString(5).Split('|');
            String Compte = compte[0].Trim().ToUpper();
            String libelle_compte = "";
            if (compte.Length > 1)
                libelle_compte = compte[1].Trim();

            /*
            2) Compte
            3) Numéro de la contrepartie
            4) Libellé
            Libellé constitué de [Vente N° + Numéro Caisse + libellé compte produit] ; exemple 26125-1 TOMATE GRAPPE
            */
            Ligne.Append(Compte);
            Ligne.Append(",");
            Ligne.Append(",");
            // The label is wrapped in double quotes, so its ', ' separator stays inside a single
            // comma-separated field.
            Ligne.Append("\"");
            Ligne.Append(Libelle);
            if (Libelle != "")
                Ligne.Append(", ");
            Ligne.Append(FormatString.Style(libelle_compte));
            Ligne.Append("\"");
            Ligne.Append(",");
            /* 
            5) Numéro de pièce
            */
            Ligne.Append("\"\""); //En standard dans EBP on est censé traiter un soucis de nom identique venant de 2 journaux différents.
            Ligne.Append(",");

            //Montant a laffichage

            Decimal Montant = Reader.GetDecimal(6);

            // A positive type 1 amount is a debit (D), and positive type 2 and 3 amounts are
            // credits (C). A negative amount is negated and flips the letter. Example: a type 3
            // amount of -4.2 with TailleDecimal 2 writes '4.20,D'.
            switch (Type)
            {
                case "1":
                    if (Montant < 0)
                    {
                        Ligne.AppendFormat(_Format, "{0:n" + _Data.UserParam.Comportement.TailleDecimal + "},C", -Montant);
                    }
                    else
                    {
                        Ligne.AppendFormat(_Format, "{0:n" + _Data.UserParam.Comportement.TailleDecimal + "},D", Montant);
                    }
                    break;
                case "2":
                case "3":
                    if (Montant >= 0)
                    {
                        Ligne.AppendFormat(_Format, "{0:n" + _Data.UserParam.Comportement.TailleDecimal + "},C", Montant);
                    }
                    else
                    {
                        Ligne.AppendFormat(_Format, "{0:n" + _Data.UserParam.Comportement.TailleDecimal + "},D", -Montant);
                    }
                    break;
            }

            /*
            7) Code TVA
            + 8) Numéro de mode de paiement
            */
            Ligne.Append(",");
            Ligne.Append(",");

            /* N° de devise */
            Ligne.Append(_Data.CronArgsCompta.Monnaies); //E = EUROS, F = Forfaits
            Ligne.Append(",");

            /*
            10) Date d’échéance ?
            11) Mode de règlement
            */
            Ligne.Append(",");
            Ligne.Append(",");

            /*
            Pièce justificative
            */
            Ligne.Append(Reader.GetString(8));

            // The final comma closes the supporting-document field, so each line ends with a
            // separator.
            Ligne.Append(",");

            Lignes.Add(Ligne.ToString());

            if (_Data.DicEnt.ContainsKey("v-" + Reader.GetString(7)) == false)
            {
                _Data.DicEnt.Add("v-" + Reader.GetString(7), true);
            }
            return Lignes;
        }
        /// <summary>
        /// Builds one fixed-width Quadra record of type M. Every field has a set width, so every
        /// blank padding below keeps the later fields at their positions. The account is padded to
        /// 8, the journal cut or padded to 2, the date written ddmmyy and the label forced to 30
        /// characters.
        /// </summary>
        protected override List<string> SQLWriteQuadraCOMPTA(IDataReader Reader, string Journal, ref int CptLine)
        {
            List<string> Lignes = new List<string>();
            StringBuilder Ligne = new StringBuilder();
            String Type = Reader.GetString(0);

            // The same counter restart rule as the EBP writer. This layout does not print CptLine,
            // but the stored keys keep both writers consistent.
            if (Type.CompareTo(MaxType) < 0 ||
                code_magasin != Reader.GetInt32(2) ||
                caisse != Reader.GetInt16(3) ||
                n_debit != Reader.GetInt64(4) ||
                date != Reader.GetDateTime(1)
                )
                CptLine = 1;

            MaxType = Type;
            code_magasin = Reader.GetInt32(2);
            caisse = Reader.GetInt16(3);
            n_debit = Reader.GetInt64(4);
            date = Reader.GetDateTime(1);

            String Libelle = "";
            if (_Data.CronArgsCompta.EntVte == false)
            {
                Libelle = GetLibelleVteLong(Reader.GetInt32(2), Reader.GetInt16(3), Reader.GetInt64(4), "", "");
            }
            else
            {
                Libelle = GetLibelleVteCourt(Reader.GetInt32(2), Reader.GetInt16(3), "", "");
            }

            if (Reader.IsDBNull(5) || Reader.GetString(5).Trim() == "")
            {
                switch(Type)
                {
                    case "1":
                        throw new logger.UEG_Exception((int)Erreurs.ErreurCompta.ERR_COMPTABLE, (LoadPack.StringFormat("Erreur sur le compte client du {0} à la date du {1:d}", Libelle, Reader.GetDateTime(1))));
                    case "2":
                        throw new logger.UEG_Exception((int)Erreurs.ErreurCompta.ERR_COMPTABLE, (LoadPack.Translate("Erreur sur le compte TVA du ") + Libelle));
                    case "3":
                        throw new logger.UEG_Exception((int)Erreurs.ErreurCompta.ERR_COMPTABLE, (LoadPack.StringFormat("Erreur sur le compte produit du {0} à la date du {1:d}", Libelle, Reader.GetDateTime(1))));
                }
            }
            String[] compte = Reader.GetString(5).Split('|');
            String Compte = compte[0].Trim().ToUpper();
            String libelle_compte = "";
            if (compte.Length > 1)
                libelle_compte = compte[1].Trim();

            // The Quadra label joins the sale label and the styled account label. It is padded or
            // cut to exactly 30 characters further down.
            if(Libelle != "")
                Libelle += ", ";
            Libelle += FormatString.Style(libelle_compte);

            /* 
            Code enregistrement  = M (OBLIGATOIRE)
            Ecriture à convertir en comptable  = M
            */
            Ligne.Append("M");
            /*
            N° de compte général sur 8 caractères  
            (OBLIGATOIRE)
            */
            Ligne.Append(String.Format("{0}", Compte.PadRight(8)));
            /*
            2 premiers caractères du code journal 
            (4ème caractère de l’enregistrement)  
            (OBLIGATOIRE)
            */
            Ligne.Append(Journal.ToUpper().PadRight(2).Substring(0, 2));
            /* 
            Devis  = 000  (OBLIGATOIRE)
            */
            Ligne.Append("000");
            /*
            Date comptable format ddmmaa 
            (OBLIGATOIRE)
            */
            Ligne.AppendFormat("{0:00}{1:00}{2:00}", Reader.GetDateTime(1).Day, Reader.GetDateTime(1).Month, Reader.GetDateTime(1).Year % 100);
            /*
            A blanc
            */
            Ligne.Append(" ");
            /*
            Réservé  (facultatif)
            */
            Ligne.Append("".PadLeft(20));
            //Montant a laffichage

            Decimal Montant = Reader.GetDecimal(6);

            switch (Type)
            {
                case "1":

                    // The amount is written in cents on 13 characters after the D or C letter. The
                    // sign stays in the number rather than switching the letter. Example: 12.34
                    // gives D0000000001234; -12.34 gives D-000000001234, where the literal '-'
                    // plus 12 digits keeps the width at 13; zero takes the third section.
                    Ligne.AppendFormat(_Format, "D{0:0000000000000;-000000000000;0000000000000}", Montant * 100);
                    break;
                case "2":
                case "3":
                    // Tax and product rows always carry C, as the mirror of the client row's D.
                    Ligne.AppendFormat(_Format, "C{0:0000000000000;-000000000000;0000000000000}", Montant * 100);
                    break;
            }

            // This is a blank field of 8 characters. The following fields are blanks of fixed
            // width, except the 'EUR' currency, the first three characters of the journal padded
            // to 3, and the 30-character label.
            Ligne.Append("".PadLeft(8));
            /* Date de valeur format ddmmaa */
            Ligne.Append("".PadLeft(6));
            /* Code rémission de chèques */
            Ligne.Append("".PadLeft(2));
            /* Type de différé */
            Ligne.Append("".PadLeft(3));
            /* Code cahier de saisie */
            Ligne.Append("".PadLeft(5));
            /* N° pointage */
            Ligne.Append("".PadLeft(10));
            /* N° de pièce */
            Ligne.Append("".PadLeft(10));
            /* Date pointage */
            Ligne.Append("".PadLeft(8));
            /* Code devise 3 positions */
            Ligne.Append("EUR");
            /* 3 premiers caractères du code journal */
            Ligne.Append(Journal.ToUpper().PadRight(3).Substring(0, 3));
            /* 
            Code opérateur 
            Code de l’utilisateur qui a saisi l’écriture 
            */
            Ligne.Append(" ");
            /*
            Code analytique
            */
            Ligne.Append(" ");
            /* Code analytique secondaire */
            Ligne.Append(" ");
            /* Libellé écriture 30 positions non débordantes  OBLIGATOIRE si montant */
            Ligne.Append(Libelle.PadRight(30).Substring(0, 30));
            /* Type de client sur 2 positions */
            Ligne.Append("".PadLeft(2));
            /* N° d’automatique */
            Ligne.Append("".PadLeft(10));
            /* N° liasse */
            Ligne.Append("".PadLeft(10));
            /* Quantité 13 chiffres entiers 
             * et 3 décimales impliquées */
            Ligne.Append("".PadLeft(13));
            /* Montant en devises */
            Ligne.Append("".PadLeft(12));
            /* Compte tiers en auxiliaire de TVA 8 caractères, */
            Ligne.Append("".PadLeft(10));
            /* Code comptable sur 8 caractères */
            Ligne.Append("".PadLeft(10));
            /* Code fiscal sur 4 positions */
            Ligne.Append("".PadLeft(4));
            /* N° de compte général associé */
            Ligne.Append("".PadLeft(14));

            // Exactly one record per row; the list form matches the base-class signature.
            Lignes.Add(Ligne.ToString());

            // Records the sale number once, as the other two writers do.
            if (_Data.DicEnt.ContainsKey("v-" + Reader.GetString(7)) == false)
            {
                _Data.DicEnt.Add("v-" + Reader.GetString(7), true);
            }

            return Lignes;
        }
    }
}
