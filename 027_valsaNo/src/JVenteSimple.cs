/*
 * Builds the sales-journal export. SQLLecture writes one SQL query whose rows each carry a type,
 * date, shop, till, debit number, a "compte|libelle" account, an amount and payment fields, sorted
 * so that per date, shop, till and debit the product rows (type 1) come before the VAT rows (type
 * 2) and the payment rows (type 3). The base class reads these rows and hands each one to one of
 * three writers: a semicolon line, a comma line with a line counter, or a fixed-width line. All
 * three check the account, choose credit or debit from the row type and sign, and record the sales
 * header's number in the shared DicEnt dictionary.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.Odbc;

using TemplateObjet;
using TemplateObjet.API;
using RepCommon;
using LoadResources;
using logger;
using RepGestionSQL;
using RepGestionBase;

namespace valsaNo
{
    /// <summary>
    /// Ecriture des sommes à payer
    /// </summary>
    class JVenteSimple : ExportJournal
    {
        #region "Propriétés"
		/// <summary>
		/// Marks this exporter to the ExportJournal base as the sales journal (Vte).
		/// </summary>
		protected override JournauxCompta JournauxCompta { get { return JournauxCompta.Vte; } }
		#endregion

		/// <summary>
		/// Key of the previous row (shop, till, debit, date) kept between calls so the EBP and
		/// Quadra writers can tell when a new group starts and restart CptLine at 1. The date
		/// starts at DateTime.MinValue, so a first row with a real date always counts as a new
		/// group.
		/// </summary>
		private int code_magasin;
        private short caisse;
        private long n_debit;
        private DateTime date = DateTime.MinValue;
        
        /// <summary>
        /// Hands the shared Data to the base; every query option (EntVte, RemiseReg, ForceExport,
        /// shop list) and output setting below is read through _Data.
        /// </summary>
        public JVenteSimple(Data Data)
            : base(Data)
        {
        }

		/// <summary>
		/// Wraps three UNION ALL branches in parentheses so the final ORDER BY sorts the whole
		/// union. Every branch returns the same eleven columns in the same order: 0 type, 1 date, 2
		/// shop code, 3 till, 4 debit number or 0, 5 "compte|libelle", 6 amount, 7 header number, 8
		/// payment type, 9 payment label, 10 shop account; the writers read them by these
		/// positions.
		/// </summary>
		protected override string SQLLecture()
		{
			StringBuilder UnReq = new StringBuilder();
			UnReq.Append("(");
			UnReq.Append("SELECT ");
			UnReq.Append("'1' As type, ");
			UnReq.Append("e.date_vte, ");
			UnReq.Append("m.code_magasin, ");
			UnReq.Append("e.caisse, ");
			// Under EntVte the debit number is replaced by a constant 0 and dropped from GROUP BY
			// and ORDER BY, so sales are grouped by header and tax rate instead of per debit.
			if (!_Data.CronArgsCompta.EntVte)
				UnReq.Append("l.n_debit, ");
			else
				UnReq.Append("0, ");
			// Product account lookup, first match wins: shop account linked to the line's
			// sub-family, then company account for that sub-family, then the shop's default
			// product account (link without sub-family), then the company default, and finally an
			// empty string, which the writers turn into an error.
			UnReq.AppendFormat("COALESCE((SELECT addstr(cc1.compte, '|', cc1.libelle) FROM cpt_liencomptarfs AS lc LEFT JOIN cpt_compte AS cc1 ON(lc.no_cpt_compte = cc1.no_cpt_compte AND cc1.no_magasin = m.no_magasin AND cc1.sens = {0} AND cc1.quarantaine = 0) WHERE addstr(cc1.compte, '|', cc1.libelle) IS NOT NULL AND lc.no_sous_famille = d.no_sous_famille), ", EnCpt_compte.Debit);
			UnReq.AppendFormat("COALESCE((SELECT addstr(cc2.compte, '|', cc2.libelle) FROM cpt_liencomptarfs AS lc LEFT JOIN cpt_compte AS cc2 ON(lc.no_cpt_compte = cc2.no_cpt_compte AND cc2.no_societe = m.no_societe AND cc2.sens = {0} AND cc2.quarantaine = 0) WHERE addstr(cc2.compte, '|', cc2.libelle) IS NOT NULL AND lc.no_sous_famille = d.no_sous_famille), ", EnCpt_compte.Debit);
			UnReq.AppendFormat("COALESCE((SELECT addstr(cc3.compte, '|', cc3.libelle) FROM cpt_compte AS cc3 WHERE cc3.no_cpt_compte IN(SELECT lc2.no_cpt_compte FROM cpt_liencomptarfs AS lc2 WHERE lc2.no_sous_famille IS null) AND cc3.lien = {0} AND cc3.no_magasin = m.no_magasin AND cc3.sens = {1} AND cc3.quarantaine = 0), ", EnCpt_compte.Produits, EnCpt_compte.Debit);
			UnReq.AppendFormat("COALESCE((SELECT addstr(cc4.compte, '|', cc4.libelle) FROM cpt_compte AS cc4 WHERE cc4.no_cpt_compte IN(SELECT lc2.no_cpt_compte FROM cpt_liencomptarfs AS lc2 WHERE lc2.no_sous_famille IS null) AND cc4.lien = {0} AND cc4.no_societe = m.no_societe AND cc4.sens = {1} AND cc4.quarantaine = 0), ''))))", EnCpt_compte.Produits, EnCpt_compte.Debit);
			UnReq.Append(", ");
			// With RemiseReg off, the amount is taken after subtracting the line discount; with it
			// on the gross pvt is used. The payment branch further down applies its flag filters
			// only when RemiseReg is off.
			if (!_Data.CronArgsCompta.RemiseReg)
				UnReq.Append("SUM(ROUND(SDIV(ROUND(d.pvt - d.remise, 2), d.taxe1) :: numeric, 2)), ");
			else
				UnReq.Append("SUM(ROUND(SDIV(ROUND(d.pvt, 2), d.taxe1) :: numeric, 2)), ");
			// The empty strings fill the payment-type and payment-label columns so this branch
			// lines up with the payment branch.
			UnReq.Append("e.no_entvte, '', '', ");
			// Column 10: the shop's account with lien = 0, or an empty string when there is none.
			UnReq.Append("COALESCE((SELECT cc1.compte FROM cpt_compte AS cc1 WHERE cc1.no_magasin = m.no_magasin AND cc1.quarantaine = 0 AND cc1.lien = 0), '') ");
			UnReq.Append("FROM detvte AS d ");
			UnReq.Append("LEFT JOIN ligvte AS l ON(l.no_ligvte = d.no_ligvte) ");
			UnReq.Append("LEFT JOIN entvte AS e ON(e.no_entvte = l.no_entvte) ");
			UnReq.Append("LEFT JOIN magasin AS m ON(m.no_magasin = e.no_magasin) ");

			// Only closed, non-quarantined headers and non-quarantined detail lines are exported.
			UnReq.Append("WHERE d.quarantaine = 0 AND e.quarantaine = 0 AND e.cloture ");
			UnReq.AppendFormat("AND e.no_magasin IN({0}) ", StringSQL.GenerationIN(_Data.CronArgsCompta.ListeMagasin));
			// A forced export takes every sale between DateDeb and DateFin inclusive; otherwise
			// only headers not yet flagged compta are taken, whatever their date.
			if (_Data.CronArgsCompta.ForceExport)
				UnReq.AppendFormat("AND e.date_vte >= '{0}' AND e.date_vte <= '{1}' ", StringSQL.FormatSQLDate(_Data.CronArgsCompta.DateDeb), StringSQL.FormatSQLDate(_Data.CronArgsCompta.DateFin));
			else
				UnReq.Append("AND e.compta = false ");
			// The account expression is repeated in GROUP BY because it is a non-aggregated output
			// column; grouping on d.taxe1 yields one product row per tax rate.
			if (!_Data.CronArgsCompta.EntVte)
				UnReq.Append("GROUP BY e.date_vte, m.code_magasin, m.no_magasin, e.caisse, l.n_debit, e.no_entvte, d.taxe1, ");
			else
				UnReq.Append("GROUP BY e.date_vte, m.code_magasin, m.no_magasin, e.caisse, e.no_entvte, d.taxe1, ");
			UnReq.AppendFormat("COALESCE((SELECT addstr(cc1.compte, '|', cc1.libelle) FROM cpt_liencomptarfs AS lc LEFT JOIN cpt_compte AS cc1 ON(lc.no_cpt_compte = cc1.no_cpt_compte AND cc1.no_magasin = m.no_magasin AND cc1.sens = {0} AND cc1.quarantaine = 0) WHERE addstr(cc1.compte, '|', cc1.libelle) IS NOT NULL AND lc.no_sous_famille = d.no_sous_famille), ", EnCpt_compte.Debit);
			UnReq.AppendFormat("COALESCE((SELECT addstr(cc2.compte, '|', cc2.libelle) FROM cpt_liencomptarfs AS lc LEFT JOIN cpt_compte AS cc2 ON(lc.no_cpt_compte = cc2.no_cpt_compte AND cc2.no_societe = m.no_societe AND cc2.sens = {0} AND cc2.quarantaine = 0) WHERE addstr(cc2.compte, '|', cc2.libelle) IS NOT NULL AND lc.no_sous_famille = d.no_sous_famille), ", EnCpt_compte.Debit);
			UnReq.AppendFormat("COALESCE((SELECT addstr(cc3.compte, '|', cc3.libelle) FROM cpt_compte AS cc3 WHERE cc3.no_cpt_compte IN(SELECT lc2.no_cpt_compte FROM cpt_liencomptarfs AS lc2 WHERE lc2.no_sous_famille IS null) AND cc3.lien = {0} AND cc3.no_magasin = m.no_magasin AND cc3.sens = {1} AND cc3.quarantaine = 0), ", EnCpt_compte.Produits, EnCpt_compte.Debit);
			UnReq.AppendFormat("COALESCE((SELECT addstr(cc4.compte, '|', cc4.libelle) FROM cpt_compte AS cc4 WHERE cc4.no_cpt_compte IN(SELECT lc2.no_cpt_compte FROM cpt_liencomptarfs AS lc2 WHERE lc2.no_sous_famille IS null) AND cc4.lien = {0} AND cc4.no_societe = m.no_societe AND cc4.sens = {1} AND cc4.quarantaine = 0), ''))))", EnCpt_compte.Produits, EnCpt_compte.Debit);
			// Second branch: the VAT part of the same detail lines.
			UnReq.Append(" UNION ALL ");
			UnReq.Append("SELECT ");
			UnReq.Append("'2' As type, ");
			UnReq.Append("e.date_vte, ");
			UnReq.Append("m.code_magasin, ");
			UnReq.Append("e.caisse, ");
			if (!_Data.CronArgsCompta.EntVte)
				UnReq.Append("l.n_debit, ");
			else
				UnReq.Append("0, ");
			// VAT account chosen by tax group, taking the model's group first and the sub-family's
			// when the model has none; it falls back through the shop then company defaults to an
			// empty string.
			UnReq.AppendFormat("COALESCE((SELECT addstr(cc1.compte, '|', cc1.libelle) FROM cpt_compte AS cc1 WHERE COALESCE(mo.no_groupe_taxe, sf.no_groupe_taxe) = cc1.no_groupe_taxe AND cc1.no_magasin = m.no_magasin AND cc1.sens = {0} AND cc1.quarantaine = 0), ", EnCpt_compte.Debit);
			UnReq.AppendFormat("COALESCE((SELECT addstr(cc2.compte, '|', cc2.libelle) FROM cpt_compte AS cc2 WHERE COALESCE(mo.no_groupe_taxe, sf.no_groupe_taxe) = cc2.no_groupe_taxe AND cc2.no_societe = m.no_societe AND cc2.sens = {0} AND cc2.quarantaine = 0), ", EnCpt_compte.Debit);
			UnReq.AppendFormat("COALESCE((SELECT addstr(cc3.compte, '|', cc3.libelle) FROM cpt_compte AS cc3 WHERE cc3.no_groupe_taxe IS null AND cc3.lien = {0} AND cc3.no_magasin = m.no_magasin AND cc3.sens = {1} AND cc3.quarantaine = 0), ", EnCpt_compte.TVA, EnCpt_compte.Debit);
			UnReq.AppendFormat("COALESCE((SELECT addstr(cc4.compte, '|', cc4.libelle) FROM cpt_compte AS cc4 WHERE cc4.no_groupe_taxe IS null AND cc4.lien = {0} AND cc4.no_societe = m.no_societe AND cc4.sens = {1} AND cc4.quarantaine = 0), ''))))", EnCpt_compte.TVA, EnCpt_compte.Debit);
			UnReq.Append(", ");
			// VAT amount is the rounded line total minus the same rounded SDIV figure used in the
			// product branch, so the two rows of a tax rate add up to the rounded total. Example:
			// a line total of 12.00 whose SDIV part rounds to 10.00 gives 10.00 on type 1 and 2.00
			// on type 2.
			if(!_Data.CronArgsCompta.RemiseReg)
				UnReq.Append("SUM(ROUND(d.pvt - d.remise, 2) - ROUND(SDIV(ROUND(d.pvt - d.remise, 2), d.taxe1) :: numeric, 2)), ");
			else
				UnReq.Append("SUM(ROUND(d.pvt, 2) - ROUND(SDIV(ROUND(d.pvt, 2), d.taxe1) :: numeric, 2)), ");
			UnReq.Append("e.no_entvte, '', '', ");
			UnReq.Append("COALESCE((SELECT cc1.compte FROM cpt_compte AS cc1 WHERE cc1.no_magasin = m.no_magasin AND cc1.quarantaine = 0 AND cc1.lien = 0), '') ");
			UnReq.Append("FROM detvte AS d ");
			UnReq.Append("LEFT JOIN ligvte AS l ON(l.no_ligvte = d.no_ligvte) ");
			UnReq.Append("LEFT JOIN entvte AS e ON(e.no_entvte = l.no_entvte) ");
			UnReq.Append("LEFT JOIN magasin AS m ON(m.no_magasin = e.no_magasin) ");
			// critmod and modele are joined only to reach the model's tax group; sous_famille
			// supplies the fallback group.
			UnReq.Append("LEFT JOIN critmod AS c ON(c.no_critmod = d.no_critmod) ");
			UnReq.Append("LEFT JOIN modele AS mo ON(c.no_modele = mo.no_modele) ");
			UnReq.Append("LEFT JOIN sous_famille AS sf ON(sf.no_sous_famille = d.no_sous_famille) ");
			UnReq.Append("WHERE d.quarantaine = 0 AND e.quarantaine = 0 AND e.cloture ");
			UnReq.AppendFormat("AND e.no_magasin IN({0}) ", StringSQL.GenerationIN(_Data.CronArgsCompta.ListeMagasin));
			if (_Data.CronArgsCompta.ForceExport)
				UnReq.AppendFormat("AND e.date_vte >= '{0}' AND e.date_vte <= '{1}' ", StringSQL.FormatSQLDate(_Data.CronArgsCompta.DateDeb), StringSQL.FormatSQLDate(_Data.CronArgsCompta.DateFin));
			else
				UnReq.Append("AND e.compta = false ");
			if (!_Data.CronArgsCompta.EntVte)
				UnReq.Append("GROUP BY e.date_vte, m.code_magasin, m.no_magasin, e.caisse, l.n_debit, e.no_entvte, d.taxe1, ");
			else
				UnReq.Append("GROUP BY e.date_vte, m.code_magasin, m.no_magasin, e.caisse, e.no_entvte, d.taxe1, ");
			UnReq.AppendFormat("COALESCE((SELECT addstr(cc1.compte, '|', cc1.libelle) FROM cpt_compte AS cc1 WHERE COALESCE(mo.no_groupe_taxe, sf.no_groupe_taxe) = cc1.no_groupe_taxe AND cc1.no_magasin = m.no_magasin AND cc1.sens = {0} AND cc1.quarantaine = 0), ", EnCpt_compte.Debit);
			UnReq.AppendFormat("COALESCE((SELECT addstr(cc2.compte, '|', cc2.libelle) FROM cpt_compte AS cc2 WHERE COALESCE(mo.no_groupe_taxe, sf.no_groupe_taxe) = cc2.no_groupe_taxe AND cc2.no_societe = m.no_societe AND cc2.sens = {0} AND cc2.quarantaine = 0), ", EnCpt_compte.Debit);
			UnReq.AppendFormat("COALESCE((SELECT addstr(cc3.compte, '|', cc3.libelle) FROM cpt_compte AS cc3 WHERE cc3.no_groupe_taxe IS null AND cc3.lien = {0} AND cc3.no_magasin = m.no_magasin AND cc3.sens = {1} AND cc3.quarantaine = 0), ", EnCpt_compte.TVA, EnCpt_compte.Debit);
			UnReq.AppendFormat("COALESCE((SELECT addstr(cc4.compte, '|', cc4.libelle) FROM cpt_compte AS cc4 WHERE cc4.no_groupe_taxe IS null AND cc4.lien = {0} AND cc4.no_societe = m.no_societe AND cc4.sens = {1} AND cc4.quarantaine = 0), ''))))", EnCpt_compte.TVA, EnCpt_compte.Debit);
			UnReq.Append(" UNION ALL ");
			UnReq.Append("SELECT ");
			UnReq.Append("'3' As type, ");
			UnReq.Append("e.date_vte, ");
			UnReq.Append("m.code_magasin, ");
			UnReq.Append("e.caisse, ");
			if (!_Data.CronArgsCompta.EntVte)
				UnReq.Append("l.n_debit, ");
			else
				UnReq.Append("0, ");
			// Payment account: shop then company account tied to this payment mode, then shop and
			// company defaults for payments, else an empty string. Unlike the other branches there
			// is no sens filter.
			UnReq.Append("COALESCE((SELECT addstr(cc1.compte, '|', cc1.libelle) FROM cpt_compte AS cc1 WHERE mr.no_reglement = cc1.no_reglement AND cc1.no_magasin = m.no_magasin AND cc1.quarantaine = 0), ");
			UnReq.Append("COALESCE((SELECT addstr(cc2.compte, '|', cc2.libelle) FROM cpt_compte AS cc2 WHERE mr.no_reglement = cc2.no_reglement AND cc2.no_societe = m.no_societe AND cc2.quarantaine = 0), ");
			UnReq.AppendFormat("COALESCE((SELECT addstr(cc3.compte, '|', cc3.libelle) FROM cpt_compte AS cc3 WHERE cc3.no_reglement IS null AND cc3.lien = {0} AND cc3.no_magasin = m.no_magasin AND cc3.quarantaine = 0), ", EnCpt_compte.Reglement);
			UnReq.AppendFormat("COALESCE((SELECT addstr(cc4.compte, '|', cc4.libelle) FROM cpt_compte AS cc4  WHERE cc4.no_reglement IS null AND cc4.lien = {0} AND cc4.no_societe = m.no_societe AND cc4.quarantaine = 0), ''))))", EnCpt_compte.Reglement);
			UnReq.Append(", ");
			// Sums the paid amounts; the writers put positive sums on the debit side for type 3.
			UnReq.Append("SUM(mr.rg), ");
			UnReq.Append("e.no_entvte, ");
			UnReq.Append("r.type_reg, ");
			UnReq.Append("r.libelle, ");
			UnReq.Append("COALESCE((SELECT cc1.compte FROM cpt_compte AS cc1 WHERE cc1.no_magasin = m.no_magasin AND cc1.quarantaine = 0 AND cc1.lien = 0), '') ");
			// Third branch reads payment lines (modreg) and reaches the header through the sales
			// line.
			UnReq.Append("FROM modreg AS mr ");
			UnReq.Append("LEFT JOIN ligvte AS l ON(l.no_ligvte = mr.no_ligvte) ");
			UnReq.Append("LEFT JOIN entvte AS e ON(e.no_entvte = l.no_entvte) ");
			UnReq.Append("LEFT JOIN magasin AS m ON(m.no_magasin = e.no_magasin) ");
			UnReq.Append("LEFT JOIN reglement AS r ON(r.no_reglement = mr.no_reglement) ");
			UnReq.Append("WHERE mr.quarantaine = 0 AND e.quarantaine = 0 AND e.cloture ");
			UnReq.AppendFormat("AND e.no_magasin IN({0}) ", StringSQL.GenerationIN(_Data.CronArgsCompta.ListeMagasin));
			if (_Data.CronArgsCompta.ForceExport)
				UnReq.AppendFormat("AND e.date_vte >= '{0}' AND e.date_vte <= '{1}' ", StringSQL.FormatSQLDate(_Data.CronArgsCompta.DateDeb), StringSQL.FormatSQLDate(_Data.CronArgsCompta.DateFin));
			else
				UnReq.Append("AND e.compta = false ");
			// Unless IncludeFCJRegl is set, only payments of sales lines with typevente 0 are
			// kept.
			if (!_Data.CronArgsCompta.IncludeFCJRegl)
				UnReq.Append("AND l.typevente = 0 ");
			if (!_Data.CronArgsCompta.RemiseReg)
			{
				// With RemiseReg off, payment modes whose structure bits equal StructureFRemise
				// are left out.
				UnReq.AppendFormat("AND r.flag & {0} != {1} ", EnReglement.BitMaskStructure, EnReglement.StructureFRemise);
				if (_Data.UserParam.Comportement.RbRemise)
				{
					// When RbRemise is active, modes flagged CFOptimisation are also left out for
					// sales dated on or after DateDActivation; earlier sales keep them.
					UnReq.AppendFormat(" AND (e.date_vte < '{0}' OR r.flag & {1} != {2})", StringSQL.FormatSQLDate(_Data.UserParam.Comportement.DateDActivation.Date), EnReglement.BitMaskOptimisation, EnReglement.CFOptimisation);
				}
				UnReq.Append(" ");
			}


			if (!_Data.CronArgsCompta.EntVte)
				UnReq.Append("GROUP BY e.date_vte, m.code_magasin, m.no_magasin, e.caisse, l.n_debit, e.no_entvte, r.type_reg, r.libelle, ");
			else
				UnReq.Append("GROUP BY e.date_vte, m.code_magasin, m.no_magasin, e.caisse, e.no_entvte, r.type_reg, r.libelle, ");
			// Outside EntVte each payment line forms its own group, except modes whose masked flag
			// equals StructureFEquilibre, which all get 0 here and so merge into one row.
			if (!_Data.CronArgsCompta.EntVte)
				UnReq.AppendFormat("CASE WHEN r.flag & {0} != {1} THEN mr.no_modreg ELSE 0 END, ", EnReglement.BitMaskOptimisation, EnReglement.StructureFEquilibre);
			UnReq.Append("COALESCE((SELECT addstr(cc1.compte, '|', cc1.libelle) FROM cpt_compte AS cc1 WHERE mr.no_reglement = cc1.no_reglement AND cc1.no_magasin = m.no_magasin AND cc1.quarantaine = 0), ");
			UnReq.Append("COALESCE((SELECT addstr(cc2.compte, '|', cc2.libelle) FROM cpt_compte AS cc2 WHERE mr.no_reglement = cc2.no_reglement AND cc2.no_societe = m.no_societe AND cc2.quarantaine = 0), ");
			UnReq.AppendFormat("COALESCE((SELECT addstr(cc3.compte, '|', cc3.libelle) FROM cpt_compte AS cc3 WHERE cc3.no_reglement IS null AND cc3.lien = {0} AND cc3.no_magasin = m.no_magasin AND cc3.quarantaine = 0), ", EnCpt_compte.Reglement);
			UnReq.AppendFormat("COALESCE((SELECT addstr(cc4.compte, '|', cc4.libelle) FROM cpt_compte AS cc4  WHERE cc4.no_reglement IS null AND cc4.lien = {0} AND cc4.no_societe = m.no_societe AND cc4.quarantaine = 0), ''))))", EnCpt_compte.Reglement);
			// Closes the parenthesis opened at the start. Sorting by type last within date, shop,
			// till and debit makes the type fall back (3 to 1) exactly when a new group starts,
			// which the counter reset in the EBP and Quadra writers relies on.
			if (!_Data.CronArgsCompta.EntVte)
				UnReq.Append(") ORDER BY date_vte, code_magasin, caisse, n_debit, type");
			else
				UnReq.Append(") ORDER BY date_vte, code_magasin, caisse, type");
			
			return UnReq.ToString();
		}

		/// <summary>
		/// Writes one semicolon line: journal, date, day of month, empty piece number, label,
		/// account, credit;debit (the header's order), shop, till, debit code, payment type, payment label and column
		/// 10.
		/// </summary>
		protected override List<string> SQLWriteNormal(IDataReader Reader, string Journal)
		{
			List<string> Lignes = new List<string>();
			StringBuilder unligne = new StringBuilder();

			// Row type "1", "2" or "3" from the query; it picks the error message and the debit or
			// credit side.
			string TypeDepuisLaRequete = Reader.GetString(0);
			unligne.Append(Journal.ToUpper());
			unligne.Append(";");
			// The date is formatted with the custom pattern FormatDate from the arguments, then
			// the day of month follows without padding (for example "5" for the 5th).
			unligne.AppendFormat("{0:" + _Data.CronArgsCompta.FormatDate + "}", Reader.GetDateTime(1));
			unligne.Append(";");
			unligne.Append(Reader.GetDateTime(1).Day.ToString());
			unligne.Append(";");
			unligne.Append(";"); //Le N° de pièce ne sera jamais renseigné lors d'une exportation

			// Compte/libellé
			string Lib = "";
			// The long label includes the debit number; the short one used under EntVte omits it,
			// matching the query, which returns 0 for that column.
			if (!_Data.CronArgsCompta.EntVte)
				Lib = GetLibelleVteLong(Reader.GetInt32(2), Reader.GetInt16(3), Reader.GetInt64(4), Reader.GetString(8), Reader.GetString(9));
			else
				Lib = GetLibelleVteCourt(Reader.GetInt32(2), Reader.GetInt16(3), Reader.GetString(8), Reader.GetString(9));

			// A missing or blank account stops the whole export with an error naming the row;
			// product errors also give the date.
			if (Reader.IsDBNull(5) || Reader.GetString(5).Trim() == "")
			{
				switch (TypeDepuisLaRequete)
				{
					case "1":
						throw new UEG_Exception(150995031, LoadPack.StringFormat("Erreur sur le compte produit du {0} à la date du {1:d}", Lib, Reader.GetDateTime(1)));
					case "2":
						throw new UEG_Exception(150995031, LoadPack.Translate("Erreur sur le compte TVA du ") + Lib);
					case "3":
						throw new UEG_Exception(150995031, LoadPack.Translate("Erreur sur le compte règlement du ") + Lib);
				}
			}

			// Column 5 holds "account|label"; without a separator only the account is set and the
			// label stays empty.
			string[] CompteSplit = Reader.GetString(5).Split('|');

			string CompteTemp = CompteSplit[0].Trim().ToUpper();
			string LibelleDuCompte = "";
			if (CompteSplit.Length > 1)
				LibelleDuCompte = CompteSplit[1].Trim();
			unligne.Append(Lib);
			unligne.Append(", ");
			// The account label is added only when the sale label is not empty.
			if (Lib != "")
				unligne.Append(FormatString.Style(LibelleDuCompte));

			unligne.Append(";");
			unligne.Append(CompteTemp);
			unligne.Append(";");

			decimal DebitOuCredit = Reader.GetDecimal(6);
			// Sales rows (1, 2) put a positive amount in the credit column (the first, "Crédit" of
			// the header) and a negative one in the debit column, and payments (3) do the reverse.
			// For example, a product of 100 with TailleDecimal 2 gives "100.00;0", a payment of
			// 100 gives "0;100.00", and a negative amount is written as its absolute value.
			switch (TypeDepuisLaRequete)
			{
				case "1":
				case "2":
					if (DebitOuCredit >= 0)
						unligne.AppendFormat((IFormatProvider)_Format, "{0:n" + _Data.UserParam.Comportement.TailleDecimal + "};0", DebitOuCredit);
					else
						unligne.AppendFormat((IFormatProvider)_Format, "0;{0:n" + _Data.UserParam.Comportement.TailleDecimal + "}", -DebitOuCredit);
					break;

				case "3":
					if (DebitOuCredit < 0)
						unligne.AppendFormat((IFormatProvider)_Format,"{0:n" + _Data.UserParam.Comportement.TailleDecimal + "};0",-DebitOuCredit);
					else
						unligne.AppendFormat((IFormatProvider)_Format,"0;{0:n" + _Data.UserParam.Comportement.TailleDecimal + "}", DebitOuCredit);
					break;
			}
			unligne.Append(";");

			// Magasin
			unligne.Append(Reader.GetInt32(2));
			unligne.Append(";");

			//Caisse
			unligne.Append(Reader.GetInt16(3));
			unligne.Append(";");

			//Débit
			unligne.Append(ProcedureFormatage.PCode(null, null, Reader.GetInt64(4)));
			unligne.Append(";");
			unligne.Append(Reader.GetString(8));
			unligne.Append(";");
			unligne.Append(Reader.GetString(9));
			unligne.Append(";");
			// Ends with column 10, the shop's lien = 0 account, with no trailing separator.
			unligne.Append(Reader.GetString(10));

			Lignes.Add(unligne.ToString());

			// Each sales header number is stored once under the key "v-" plus its number; the
			// ContainsKey test is needed because several rows share one header and a second Add of
			// the same key would throw.
			if (!_Data.DicEnt.ContainsKey("v-" + Reader.GetString(7)))
				_Data.DicEnt.Add("v-" + Reader.GetString(7), true);
			return Lignes;
		}

		/// <summary>
		/// Writes one comma line: counter, date, journal, account, empty field, quoted label, empty
		/// quoted field, amount with C or D, two empty fields, currency, payment type, payment
		/// label, column 10 and a trailing comma. CptLine is passed by reference so the count
		/// carries from row to row.
		/// </summary>
		protected override List<string> SQLWriteEBP(IDataReader Reader, string Journal, ref int CptLine)
		{
			List<string> Lignes = new List<string>();
			StringBuilder unligne = new StringBuilder();

			string TypeDepuisLaRequete = Reader.GetString(0);

			// Reinitialisation du compteur de lignes lorsque l'on change
			if (TypeDepuisLaRequete.CompareTo(MaxType) < 0 || code_magasin != Reader.GetInt32(2) ||
				caisse != Reader.GetInt16(3) || n_debit != Reader.GetInt64(4) || date != Reader.GetDateTime(1))
				CptLine = 1;
			// The previous key is updated only after the comparison above; swapping the two steps
			// would make every row look like the same group and the counter would never reset.
			MaxType = TypeDepuisLaRequete;
			code_magasin = Reader.GetInt32(2);
			caisse = Reader.GetInt16(3);
			n_debit = Reader.GetInt64(4);
			date = Reader.GetDateTime(1);

			// Compte/libellé
			string Lib = "";
			if (!_Data.CronArgsCompta.EntVte)
				Lib = GetLibelleVteLong(Reader.GetInt32(2), Reader.GetInt16(3), Reader.GetInt64(4), Reader.GetString(8), Reader.GetString(9));
			else
				Lib = GetLibelleVteCourt(Reader.GetInt32(2), Reader.GetInt16(3), Reader.GetString(8), Reader.GetString(9));

			// Line number within the current group, restarted at 1 when the group changes.
			unligne.Append(CptLine.ToString());
			unligne.Append(",");
			unligne.AppendFormat("{0:" + _Data.CronArgsCompta.FormatDate + "}", Reader.GetDateTime(1));
			unligne.Append(",");
			unligne.Append(Journal.ToUpper());
			unligne.Append(",");

			// Same blank-account check as the semicolon writer; it runs after the counter and key
			// update, so the saved key already holds this row.
			if (Reader.IsDBNull(5) || Reader.GetString(5).Trim() == "")
			{
				switch (TypeDepuisLaRequete)
				{
					case "1":
						throw new UEG_Exception(150995031, LoadPack.StringFormat("Erreur sur le compte produit du {0} à la date du {1:d}", Lib, Reader.GetDateTime(1)));
					case "2":
						throw new UEG_Exception(150995031, LoadPack.Translate("Erreur sur le compte TVA du ") + Lib);
					case "3":
						throw new UEG_Exception(150995031, LoadPack.Translate("Erreur sur le compte règlement du ") + Lib);
				}
			}

			string[] CompteSplit = Reader.GetString(5).Split('|');

			string CompteTemp = CompteSplit[0].Trim().ToUpper();
			string LibelleDuCompte = "";
			if (CompteSplit.Length > 1)
				LibelleDuCompte = CompteSplit[1].Trim();

			unligne.Append(CompteTemp);
			unligne.Append(",");
			unligne.Append(",");
			// The sale label and account label are joined with ", " only when the sale label
			// exists, then wrapped in double quotes.
			unligne.Append("\"");
			unligne.Append(Lib);
			if (Lib != "")
				unligne.Append(", ");
			unligne.Append(FormatString.Style(LibelleDuCompte));
			unligne.Append("\"");
			unligne.Append(",");
			unligne.Append("\"\"");
			unligne.Append(",");
			decimal DebitOuCredit = Reader.GetDecimal(6);
			// Sales rows give C for zero or positive and D for negative; payments give D for zero
			// or positive and C for negative. For example with TailleDecimal 2, a product of 100
			// gives "100.00,C" and a payment of -5 gives "5.00,C".
			switch (TypeDepuisLaRequete)
			{
				case "1":
				case "2":
					if (DebitOuCredit < 0)
						unligne.AppendFormat((IFormatProvider)_Format, "{0:n" + _Data.UserParam.Comportement.TailleDecimal + "},D", -DebitOuCredit);
					else
						unligne.AppendFormat((IFormatProvider)_Format, "{0:n" + _Data.UserParam.Comportement.TailleDecimal + "},C", DebitOuCredit);
					break;

				case "3":
					if (DebitOuCredit >= 0)
						unligne.AppendFormat((IFormatProvider)_Format, "{0:n" + _Data.UserParam.Comportement.TailleDecimal + "},D", DebitOuCredit);
					else
						unligne.AppendFormat((IFormatProvider)_Format, "{0:n" + _Data.UserParam.Comportement.TailleDecimal + "},C", -DebitOuCredit);
					break;
			}
			unligne.Append(",");
			unligne.Append(",");

			// Currency code taken as given from the export arguments.
			unligne.Append(_Data.CronArgsCompta.Monnaies);
			unligne.Append(",");
			unligne.Append(Reader.GetString(8));
			unligne.Append(",");
			unligne.Append(Reader.GetString(9));
			unligne.Append(",");
			unligne.Append(Reader.GetString(10));
			unligne.Append(",");

			Lignes.Add(unligne.ToString());

			if (!_Data.DicEnt.ContainsKey("v-" + Reader.GetString(7)))
				_Data.DicEnt.Add("v-" + Reader.GetString(7), true);
			return Lignes;
		}

		/// <summary>
		/// Writes one fixed-width line whose fields are set by padding rather than separators. The
		/// counter and key logic matches the EBP writer, and the account check and DicEnt record
		/// match both other writers.
		/// </summary>
		protected override List<string> SQLWriteQuadraCOMPTA(IDataReader Reader, string Journal, ref int CptLine)
		{
			List<string> Lignes = new List<string>();
			StringBuilder unligne = new StringBuilder();

			string TypeDepuisLaRequete = Reader.GetString(0);

			// Reinitialisation du compteur de lignes lorsque l'on change
			if (TypeDepuisLaRequete.CompareTo(MaxType) < 0 || code_magasin != Reader.GetInt32(2) ||
				caisse != Reader.GetInt16(3) || n_debit != Reader.GetInt64(4) || date != Reader.GetDateTime(1))
				CptLine = 1;
			MaxType = TypeDepuisLaRequete;
			code_magasin = Reader.GetInt32(2);
			caisse = Reader.GetInt16(3);
			n_debit = Reader.GetInt64(4);
			date = Reader.GetDateTime(1);

			// Compte/libellé
			string Lib = "";
			if (!_Data.CronArgsCompta.EntVte)
				Lib = GetLibelleVteLong(Reader.GetInt32(2), Reader.GetInt16(3), Reader.GetInt64(4), Reader.GetString(8), Reader.GetString(9));
			else
				Lib = GetLibelleVteCourt(Reader.GetInt32(2), Reader.GetInt16(3), Reader.GetString(8), Reader.GetString(9));

			if (Reader.IsDBNull(5) || Reader.GetString(5).Trim() == "")
			{
				switch (TypeDepuisLaRequete)
				{
					case "1":
						throw new UEG_Exception(150995031, LoadPack.StringFormat("Erreur sur le compte produit du {0} à la date du {1:d}", Lib, Reader.GetDateTime(1)));
					case "2":
						throw new UEG_Exception(150995031, LoadPack.Translate("Erreur sur le compte TVA du ") + Lib);
					case "3":
						throw new UEG_Exception(150995031, LoadPack.Translate("Erreur sur le compte règlement du ") + Lib);
				}
			}

			string[] CompteSplit = Reader.GetString(5).Split('|');

			string CompteTemp = CompteSplit[0].Trim().ToUpper();
			string LibelleDuCompte = "";
			if (CompteSplit.Length > 1)
				LibelleDuCompte = CompteSplit[1].Trim();
			// Here the label is built before writing because it is later cut to a fixed 30
			// characters.
			if (Lib != "")
				Lib += ", ";
			Lib += FormatString.Style(LibelleDuCompte);
			// Line starts with "M", then the account padded right to 8 characters; a longer
			// account is not cut and shifts every following field.
			unligne.Append("M");
			unligne.Append(string.Format("{0}", CompteTemp.PadRight(8)));
			// Journal code cut to 2 characters here and 3 further on, so a journal code shorter
			// than 3 characters makes Substring throw.
			unligne.Append(Journal.ToUpper().Substring(0, 2));
			unligne.Append("000");
			// Date as ddMMyy, for example 5 March 2024 gives "050324".
			unligne.AppendFormat("{0:00}{1:00}{2:00}", Reader.GetDateTime(1).Day, Reader.GetDateTime(1).Month, Reader.GetDateTime(1).Year % 100);
			unligne.Append(" ");
			unligne.Append("".PadLeft(20));

			decimal DebitOuCredit = Reader.GetDecimal(6);
			switch (TypeDepuisLaRequete)
			{
				case "1":
				case "2":
					// The amount goes in cents: 123.45 times 100 is written as "C0000000012345"; a
					// negative amount keeps its minus sign with 12 digits. Sales rows always carry
					// C and payments D, whatever the sign.
					unligne.AppendFormat((IFormatProvider)_Format, "C{0:0000000000000;-000000000000;0000000000000}", DebitOuCredit * 100);
					break;

				case "3":
					unligne.AppendFormat((IFormatProvider)_Format, "D{0:0000000000000;-000000000000;0000000000000}", DebitOuCredit * 100);
					break;
			}

			unligne.Append("".PadLeft(8));
			unligne.Append("".PadLeft(6));
			unligne.Append("".PadLeft(2));
			unligne.Append("".PadLeft(3));
			unligne.Append("".PadLeft(5));
			unligne.Append("".PadLeft(10));
			unligne.Append("".PadLeft(10));
			unligne.Append("".PadLeft(8));

			// Currency is fixed to EUR here, not read from Monnaies.
			unligne.Append("EUR");
			unligne.Append(Journal.ToUpper().Substring(0, 3));
			unligne.Append(" ");
			unligne.Append(" ");
			unligne.Append(" ");
			// Label padded with spaces and cut to exactly 30 characters so the fields after it
			// stay in place.
			unligne.Append(Lib.PadRight(30).Substring(0, 30));
			unligne.Append("".PadLeft(2));
			unligne.Append("".PadLeft(10));
			unligne.Append("".PadLeft(10));
			unligne.Append("".PadLeft(13));
			unligne.Append("".PadLeft(12));
			unligne.Append("".PadLeft(10));
			unligne.Append("".PadLeft(10));
			unligne.Append("".PadLeft(4));
			unligne.Append("".PadLeft(14));

			Lignes.Add(unligne.ToString());

			// Records the header number exactly as the other two writers do.
			if (!_Data.DicEnt.ContainsKey("v-" + Reader.GetString(7)))
				_Data.DicEnt.Add("v-" + Reader.GetString(7), true);
			return Lignes;
		}
    }
}
