/*
 * Builds the customer-payment journal export from closed sales and writes each result row in one
 * of three text layouts. SQLLecture returns one UNION ALL query: type '1' rows carry the customer
 * account of a sale and type '2' rows the account of each payment method, both summing modreg.rg.
 * The three writers read the columns by position: 0 type, 1 date, 2 store code, 3 till, 4 n_debit
 * or 0, 5 "account|label", 6 amount, 7 sale id, 8 and 9 payment type and label (empty on type
 * '1'), 10 the store account with lien = 0. Every writer records the sale id in _Data.DicEnt under
 * a "v-" key. The EBP and QuadraCOMPTA writers also share the inherited MaxType field to restart
 * the line counter.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;

using TemplateObjet.API;
using TemplateObjet.ParamsControl;
using logger;
using LoadResources;

using RepCommon;

namespace valsaNo
{
    /// <summary>
    /// Export journal règlement Client Saisie de vente
    /// </summary>
    class JReglementClient : ExportJournal
    {
        /// <summary>
        /// Journal kind this export reports to the base class.
        /// </summary>
        protected override JournauxCompta JournauxCompta { get { return JournauxCompta.RglCient; } }

        /// <summary>
        /// Only hands Data to the base constructor; the _Data field read by every method here is
        /// inherited, not declared in this class.
        /// </summary>
        public JReglementClient(Data Data)
            : base(Data)
        { }

        /// <summary>
        /// Builds the read query as one string. The outer parentheses opened here and closed before
        /// ORDER BY wrap both SELECTs, so the sort applies to the whole union and not only to the
        /// second half. Both halves must keep the same column count and order, because the writers
        /// read fields by index.
        /// </summary>
        protected override string SQLLecture()
        {
            StringBuilder Sb = new StringBuilder();
            Sb.Append("(");
            Sb.Append("SELECT ");
            Sb.Append("'1' As type, ");
            Sb.Append("e.date_vte, ");
            Sb.Append("m.code_magasin, ");
            Sb.Append("e.caisse, ");
            // With EntVte set, rows are per sale and the vendor column is a constant 0, so it also
            // leaves the GROUP BY and ORDER BY further down.
            if (!_Data.CronArgsCompta.EntVte)
                Sb.Append("l.n_debit, ");
            else
                Sb.Append("0, ");
            // Customer account lookup, first match wins: member account for the store, member
            // account for the company, client family for the store, client family for the company,
            // generic client account (lien = Client) for the store, then for the company. Only
            // rows with quarantaine = 0 count. addstr joins account and label with '|', which the
            // writers split again.
            Sb.Append("COALESCE((SELECT addstr(cc1.compte, '|', cc1.libelle) FROM cpt_compte AS cc1 WHERE me.no_membre = cc1.no_membre AND cc1.no_magasin = m.no_magasin AND cc1.quarantaine = 0), ");
            Sb.Append("COALESCE((SELECT addstr(cc1_2.compte, '|', cc1_2.libelle) FROM cpt_compte AS cc1_2 WHERE me.no_membre = cc1_2.no_membre AND cc1_2.no_societe = m.no_societe AND cc1_2.quarantaine = 0), ");
            Sb.Append("COALESCE((SELECT addstr(cc2.compte, '|', cc2.libelle) FROM cpt_compte AS cc2 WHERE me.no_familleclient = cc2.no_familleclient AND cc2.no_magasin = m.no_magasin AND cc2.quarantaine = 0), ");
            Sb.Append("COALESCE((SELECT addstr(cc2_2.compte, '|', cc2_2.libelle) FROM cpt_compte AS cc2_2 WHERE me.no_familleclient = cc2_2.no_familleclient AND cc2_2.no_societe = m.no_societe AND cc2_2.quarantaine = 0), ");
            Sb.AppendFormat("COALESCE((SELECT addstr(cc3.compte, '|', cc3.libelle) FROM cpt_compte AS cc3 WHERE cc3.no_familleclient IS null AND cc3.no_membre IS null AND cc3.lien = {0} AND cc3.no_magasin = m.no_magasin AND cc3.quarantaine = 0), ", (int)TypeCompte.Client);
            // The last COALESCE falls back to an empty string, so a sale with no account at any
            // level still yields a row; the writers then throw on that empty value instead of
            // exporting it.
            Sb.AppendFormat("COALESCE((SELECT addstr(cc3_2.compte, '|', cc3_2.libelle) FROM cpt_compte AS cc3_2 WHERE cc3_2.no_familleclient IS null AND cc3_2.no_membre IS null AND cc3_2.lien = {0} AND cc3_2.no_societe = m.no_societe AND cc3_2.quarantaine = 0), '')))))), ", (int)TypeCompte.Client);
            Sb.Append("SUM(mr.rg), ");
            Sb.Append("e.no_entvte, ");
            // Two empty text columns stand in for r.type_reg and r.libelle of the second SELECT,
            // keeping the two halves column-compatible.
            Sb.Append("'', ");
            Sb.Append("'', ");
            // Store-level account with lien = 0, exported as the last field by the semicolon and
            // EBP writers.
            Sb.Append("COALESCE((SELECT cc1.compte FROM cpt_compte AS cc1 WHERE cc1.no_magasin = m.no_magasin AND cc1.quarantaine = 0 AND cc1.lien = 0), '') ");
            Sb.Append("FROM modreg AS mr ");
            Sb.Append("LEFT JOIN ligvte AS l ON(l.no_ligvte = mr.no_ligvte) ");
            Sb.Append("LEFT JOIN entvte AS e ON(e.no_entvte = l.no_entvte) ");
            Sb.Append("LEFT JOIN magasin AS m ON(m.no_magasin = e.no_magasin) ");
            // Card and member joins exist only in this half because only the customer account
            // lookup needs me.no_membre and me.no_familleclient.
            Sb.Append("LEFT JOIN carte AS c ON(l.no_carte = c.no_carte) ");
            Sb.Append("LEFT JOIN membre AS me ON(me.no_membre = c.no_membre) ");
            Sb.Append("LEFT JOIN reglement AS r ON(r.no_reglement = mr.no_reglement) ");
            // Only closed, non-quarantined sales and non-quarantined payment lines are read.
            Sb.Append("WHERE mr.quarantaine = 0 AND e.quarantaine = 0 AND e.cloture ");
            Sb.AppendFormat("AND e.no_magasin IN({0}) ", StringSQL.GenerationIN(_Data.CronArgsCompta.ListeMagasin));
            // ForceExport re-exports an inclusive date range whatever the compta flag; otherwise
            // only sales still marked as not exported are picked up.
            if (_Data.CronArgsCompta.ForceExport)
                Sb.AppendFormat("AND e.date_vte >= '{0}' AND e.date_vte <= '{1}' ", StringSQL.FormatSQLDate(_Data.CronArgsCompta.DateDeb), StringSQL.FormatSQLDate(_Data.CronArgsCompta.DateFin));
            else
                Sb.Append("AND e.compta = false ");
            // Unless IncludeFCJRegl is set, only payment lines whose sale line has typevente 0 are
            // taken.
            if (!_Data.CronArgsCompta.IncludeFCJRegl)
                Sb.Append("AND l.typevente = 0 ");
            // When RemiseReg is off, payments whose flag has the RemiseReg bit set are dropped.
            // With RbRemise on, sales dated on or after the activation date also drop payments
            // whose flag masked by RemiseParReg equals RemiseParRegNoCheque; earlier sales keep
            // them.
            if (!_Data.CronArgsCompta.RemiseReg)
            {
                Sb.AppendFormat("AND r.flag & {0} != {1} ", (int)FlagReg.RemiseReg, (int)FlagReg.RemiseReg);
                if (_Data.UserParam.Comportement.RbRemise)
                    Sb.AppendFormat(" AND (e.date_vte < '{0}' OR r.flag & {1} != {2})", StringSQL.FormatSQLDate(_Data.UserParam.Comportement.DateDActivation.Date), (int)FlagReg.RemiseParReg, (int)FlagReg.RemiseParRegNoCheque);
                Sb.Append(" ");
            }
            // Every non-aggregate select column must appear here, which is why the whole account
            // COALESCE is repeated below instead of referenced by alias.
            if (!_Data.CronArgsCompta.EntVte)
                Sb.Append("GROUP BY e.date_vte, m.code_magasin, m.no_magasin, e.caisse, l.n_debit, e.no_entvte, ");
            else
                Sb.Append("GROUP BY e.date_vte, m.code_magasin, m.no_magasin, e.caisse, e.no_entvte, ");
            // Splits groups per modreg row unless the masked flag equals RemiseParRegCheque; those
            // rows all share the key 0 and are summed together within the same sale and vendor.
            if (!_Data.CronArgsCompta.EntVte)
                Sb.AppendFormat("CASE WHEN r.flag & {0} != {1} THEN mr.no_modreg ELSE 0 END, ", (int)FlagReg.RemiseParReg, (int)FlagReg.RemiseParRegCheque); 
            Sb.Append("COALESCE((SELECT addstr(cc1.compte, '|', cc1.libelle) FROM cpt_compte AS cc1 WHERE me.no_membre = cc1.no_membre AND cc1.no_magasin = m.no_magasin AND cc1.quarantaine = 0), ");
            Sb.Append("COALESCE((SELECT addstr(cc1_2.compte, '|', cc1_2.libelle) FROM cpt_compte AS cc1_2 WHERE me.no_membre = cc1_2.no_membre AND cc1_2.no_societe = m.no_societe AND cc1_2.quarantaine = 0), ");
            Sb.Append("COALESCE((SELECT addstr(cc2.compte, '|', cc2.libelle) FROM cpt_compte AS cc2 WHERE me.no_familleclient = cc2.no_familleclient AND cc2.no_magasin = m.no_magasin AND cc2.quarantaine = 0), ");
            Sb.Append("COALESCE((SELECT addstr(cc2_2.compte, '|', cc2_2.libelle) FROM cpt_compte AS cc2_2 WHERE me.no_familleclient = cc2_2.no_familleclient AND cc2_2.no_societe = m.no_societe AND cc2_2.quarantaine = 0), ");
            Sb.AppendFormat("COALESCE((SELECT addstr(cc3.compte, '|', cc3.libelle) FROM cpt_compte AS cc3 WHERE cc3.no_familleclient IS null AND cc3.no_membre IS null AND cc3.lien = {0} AND cc3.no_magasin = m.no_magasin AND cc3.quarantaine = 0), ", (int)TypeCompte.Client);
            Sb.AppendFormat("COALESCE((SELECT addstr(cc3_2.compte, '|', cc3_2.libelle) FROM cpt_compte AS cc3_2 WHERE cc3_2.no_familleclient IS null AND cc3_2.no_membre IS null AND cc3_2.lien = {0} AND cc3_2.no_societe = m.no_societe AND cc3_2.quarantaine = 0), ''))))))", (int)TypeCompte.Client);
            // UNION ALL keeps identical type '1' and type '2' rows instead of merging them.
            Sb.Append(" UNION ALL ");
            
            Sb.Append("SELECT ");
            Sb.Append("'2' As type, ");
            Sb.Append("e.date_vte, ");
            Sb.Append("m.code_magasin, ");
            Sb.Append("e.caisse, ");
            if (!_Data.CronArgsCompta.EntVte)
                Sb.Append("l.n_debit, ");
            else
                Sb.Append("0, ");
            // Payment account lookup, first match wins: account tied to the payment method for the
            // store, then for the company, then the generic payment account (lien = Reglement) for
            // the store, then for the company, else an empty string.
            Sb.Append("COALESCE((SELECT addstr(cc1.compte, '|', cc1.libelle) FROM cpt_compte AS cc1 WHERE mr.no_reglement = cc1.no_reglement AND cc1.no_magasin = m.no_magasin AND cc1.quarantaine = 0), ");
            Sb.Append("COALESCE((SELECT addstr(cc2.compte, '|', cc2.libelle) FROM cpt_compte AS cc2 WHERE mr.no_reglement = cc2.no_reglement AND cc2.no_societe = m.no_societe AND cc2.quarantaine = 0), ");
            Sb.AppendFormat("COALESCE((SELECT addstr(cc3.compte, '|', cc3.libelle) FROM cpt_compte AS cc3 WHERE cc3.no_reglement IS null AND cc3.lien = {0} AND cc3.no_magasin = m.no_magasin AND cc3.quarantaine = 0), ", (int)TypeCompte.Reglement);
            Sb.AppendFormat("COALESCE((SELECT addstr(cc4.compte, '|', cc4.libelle) FROM cpt_compte AS cc4  WHERE cc4.no_reglement IS null AND cc4.lien = {0} AND cc4.no_societe = m.no_societe AND cc4.quarantaine = 0), '')))), ", (int)TypeCompte.Reglement);
            Sb.Append("SUM(mr.rg), ");
            Sb.Append("e.no_entvte, ");
            Sb.Append("r.type_reg, ");
            Sb.Append("r.libelle, ");
            Sb.Append("COALESCE((SELECT cc1.compte FROM cpt_compte AS cc1 WHERE cc1.no_magasin = m.no_magasin AND cc1.quarantaine = 0 AND cc1.lien = 0), '') ");
            Sb.Append("FROM modreg AS mr ");
            Sb.Append("LEFT JOIN ligvte AS l ON(l.no_ligvte = mr.no_ligvte) ");
            Sb.Append("LEFT JOIN entvte AS e ON(e.no_entvte = l.no_entvte) ");
            Sb.Append("LEFT JOIN magasin AS m ON(m.no_magasin = e.no_magasin) ");
            Sb.Append("LEFT JOIN reglement AS r ON(r.no_reglement = mr.no_reglement) ");
            Sb.Append("WHERE mr.quarantaine = 0 AND e.quarantaine = 0 AND e.cloture ");
            Sb.AppendFormat("AND e.no_magasin IN({0}) ", StringSQL.GenerationIN(_Data.CronArgsCompta.ListeMagasin));
            if (_Data.CronArgsCompta.ForceExport)
                Sb.AppendFormat("AND e.date_vte >= '{0}' AND e.date_vte <= '{1}' ", StringSQL.FormatSQLDate(_Data.CronArgsCompta.DateDeb), StringSQL.FormatSQLDate(_Data.CronArgsCompta.DateFin));
            else
                Sb.Append("AND e.compta = false ");
            if (!_Data.CronArgsCompta.IncludeFCJRegl)
                Sb.Append("AND l.typevente = 0 ");
            if (!_Data.CronArgsCompta.RemiseReg)
            {
                Sb.AppendFormat("AND r.flag & {0} != {1} ", (int)FlagReg.RemiseReg, (int)FlagReg.RemiseReg);
                if (_Data.UserParam.Comportement.RbRemise)
                    Sb.AppendFormat(" AND (e.date_vte < '{0}' OR r.flag & {1} != {2})", StringSQL.FormatSQLDate(_Data.UserParam.Comportement.DateDActivation.Date), (int)FlagReg.RemiseParReg, (int)FlagReg.RemiseParRegNoCheque);
                Sb.Append(" ");
            }
            // Grouping also by r.type_reg and r.libelle gives one type '2' row per payment method
            // per sale (or per vendor line when EntVte is off).
            if (!_Data.CronArgsCompta.EntVte)
                Sb.Append("GROUP BY e.date_vte, m.code_magasin, m.no_magasin, e.caisse, l.n_debit, e.no_entvte, r.type_reg, r.libelle, ");
            else
                Sb.Append("GROUP BY e.date_vte, m.code_magasin, m.no_magasin, e.caisse, e.no_entvte, r.type_reg, r.libelle, ");
            if (!_Data.CronArgsCompta.EntVte)
                Sb.AppendFormat("CASE WHEN r.flag & {0} != {1} THEN mr.no_modreg ELSE 0 END, ", (int)FlagReg.RemiseParReg, (int)FlagReg.RemiseParRegCheque);
            Sb.Append("COALESCE((SELECT addstr(cc1.compte, '|', cc1.libelle) FROM cpt_compte AS cc1 WHERE mr.no_reglement = cc1.no_reglement AND cc1.no_magasin = m.no_magasin AND cc1.quarantaine = 0), ");
            Sb.Append("COALESCE((SELECT addstr(cc2.compte, '|', cc2.libelle) FROM cpt_compte AS cc2 WHERE mr.no_reglement = cc2.no_reglement AND cc2.no_societe = m.no_societe AND cc2.quarantaine = 0), ");
            Sb.AppendFormat("COALESCE((SELECT addstr(cc3.compte, '|', cc3.libelle) FROM cpt_compte AS cc3 WHERE cc3.no_reglement IS null AND cc3.lien = {0} AND cc3.no_magasin = m.no_magasin AND cc3.quarantaine = 0), ", (int)TypeCompte.Reglement);
            Sb.AppendFormat("COALESCE((SELECT addstr(cc4.compte, '|', cc4.libelle) FROM cpt_compte AS cc4  WHERE cc4.no_reglement IS null AND cc4.lien = {0} AND cc4.no_societe = m.no_societe AND cc4.quarantaine = 0), ''))))", (int)TypeCompte.Reglement);
            // Sorting by type last puts the customer row of each sale before its payment rows,
            // which the EBP and QuadraCOMPTA writers rely on to detect where a new entry starts.
            if (!_Data.CronArgsCompta.EntVte)
                Sb.Append(") ORDER BY date_vte, code_magasin, caisse, n_debit, type");
            else
                Sb.Append(") ORDER BY date_vte, code_magasin, caisse, no_entvte, type");
            return Sb.ToString();
        }
        /// <summary>
        /// Writes one semicolon-separated line: journal, date, day, empty piece, label, account,
        /// debit and credit, then the identification fields. Returns a list with exactly one line.
        /// </summary>
        protected override List<string> SQLWriteNormal(IDataReader Reader, string Journal)
        {
            List<string> LstSt = new List<string>();
            StringBuilder Sb = new StringBuilder();
            String Type = Reader.GetString(0);
            
            // Journal
            Sb.Append(Journal.ToUpper());
            Sb.Append(";");

            // Date
            Sb.AppendFormat("{0:" + _Data.CronArgsCompta.FormatDate + "}", Reader.GetDateTime(1));
            Sb.Append(";");

            // Jour
            Sb.Append(Reader.GetDateTime(1).Day.ToString());
            Sb.Append(";");

            // Pièce non renseigné
            Sb.Append(";");

            // Nom vente
            string LibTemp = "";
            // Label of the sale; the long form also takes the vendor column, which holds 0 when
            // EntVte is set.
            if (!_Data.CronArgsCompta.EntVte)
                LibTemp = GetLibelleVteLong(Reader.GetInt32(2), Reader.GetInt16(3), Reader.GetInt64(4), Reader.GetString(8), Reader.GetString(9));
            else
                LibTemp = GetLibelleVteCourt(Reader.GetInt32(2), Reader.GetInt16(3), Reader.GetString(8), Reader.GetString(9));

            // An empty or null account stops the whole export with an exception; the message names
            // the sale, and for customer rows also the date.
            if (Reader.IsDBNull(5) || Reader.GetString(5).Trim() == "")
            {
                switch (Type)
                {
                    case "1":
                        throw new logger.UEG_Exception(150995031, LoadPack.StringFormat("Erreur sur le compte client du {0} à la date du {1:d}", LibTemp, Reader.GetDateTime(1)));
                    case "2":
                        throw new logger.UEG_Exception(150995031, LoadPack.Translate("Erreur sur le compte règlement du ") + LibTemp);
                }
            }

            // Splits "account|label"; the account is upper-cased and the label is optional, so
            // "411ABC" alone gives account "411ABC" and an empty label.
            string[] TempSplit = Reader.GetString(5).Split('|');
            string TempNumCpt = TempSplit[0].Trim().ToUpper();
            string TempLib = "";
            if (TempSplit.Length > 1)
                TempLib = TempSplit[1].Trim();
            
            Sb.Append(LibTemp);
            if (LibTemp != "")
                Sb.Append(", ");
            Sb.Append(FormatString.Style(TempLib));
            Sb.Append(";");

            // Compte comptable
            Sb.Append(TempNumCpt);
            Sb.Append(";");

            // Débit / Crédit
            decimal TempDebCred = Reader.GetDecimal(6);
            // Customer rows put a positive sum in the debit column and payment rows in the credit
            // column; a negative sum goes to the other column as its absolute value. With
            // TailleDecimal 2, a type '2' sum of -7.3 gives "7.30;0". Numbers are formatted
            // through _Format.
            switch (Type)
            {
                case "1":
                    if (TempDebCred >= 0)
                        Sb.AppendFormat(_Format, "{0:n" + _Data.UserParam.Comportement.TailleDecimal + "};0", TempDebCred);
                    else
                        Sb.AppendFormat(_Format, "0;{0:n" + _Data.UserParam.Comportement.TailleDecimal + "}", -TempDebCred);
                    break;
                case "2":
                    if (TempDebCred >= 0)
                        Sb.AppendFormat(_Format, "0;{0:n" + _Data.UserParam.Comportement.TailleDecimal + "}", TempDebCred);
                    else
                        Sb.AppendFormat(_Format, "{0:n" + _Data.UserParam.Comportement.TailleDecimal + "};0", -TempDebCred);
                    break; 
            }
            Sb.Append(";");

            // Identification N° Vente
            Sb.Append(Reader.GetInt32(2));
            Sb.Append(";");

            // Identification N° Caisse
            Sb.Append(Reader.GetInt16(3));
            Sb.Append(";");

            // Identification N° Vendeur
            Sb.Append(ProcedureFormatage.PCode(null, null, Reader.GetInt64(4)));
            Sb.Append(";");

            // Identification n_bl
            Sb.Append(Reader.GetString(8));
            Sb.Append(";");

            // Identification n_fact
            Sb.Append(Reader.GetString(9));
            Sb.Append(";");
            
            // Identification Ref Reg
            Sb.Append(Reader.GetString(10));
            LstSt.Add(Sb.ToString());

            // Marks the sale as exported in the shared dictionary; the check keeps a second row of
            // the same sale from adding a duplicate key.
            if (!_Data.DicEnt.ContainsKey("v-" + Reader.GetString(7)))
                _Data.DicEnt.Add("v-" + Reader.GetString(7), true);

            return LstSt;
        }
        /// <summary>
        /// Writes one comma-separated EBP line. CptLine is only read or reset to 1 here, never
        /// incremented.
        /// </summary>
        protected override List<string> SQLWriteEBP(IDataReader Reader, string Journal, ref int CptLine)
        {
            List<string> LstSt = new List<string>();
            StringBuilder Sb = new StringBuilder();
            String Type = Reader.GetString(0);
            // Rows arrive sorted so types run 1, 2, 2, … per sale; a type lower than the previous
            // one means a new entry starts. For types 1, 2, 2, 1 the counter resets on the fourth
            // row.
            if (Type.CompareTo(this.MaxType) < 0) 
                CptLine = 1;
            MaxType = Type;
            string LibTemp = "";
            if (!_Data.CronArgsCompta.EntVte)
                LibTemp = GetLibelleVteLong(Reader.GetInt32(2), Reader.GetInt16(3), Reader.GetInt64(4), Reader.GetString(8), Reader.GetString(9));
            else
                LibTemp = GetLibelleVteCourt(Reader.GetInt32(2), Reader.GetInt16(3), Reader.GetString(8), Reader.GetString(9));

            Sb.Append(CptLine.ToString());
            Sb.Append(",");

            // Date
            Sb.AppendFormat("{0:" + _Data.CronArgsCompta.FormatDate + "}", Reader.GetDateTime(1));
            Sb.Append(",");

            // Journal
            Sb.Append(Journal.ToUpper());
            Sb.Append(",");

            // N° de compte comptable
            if (Reader.IsDBNull(5) || Reader.GetString(5).Trim() == "")
            {
                switch (Type)
                {
                    case "1":
                        throw new logger.UEG_Exception(150995031, LoadPack.StringFormat("Erreur sur le compte client du {0} à la date du {1:d}", LibTemp, Reader.GetDateTime(1)));
                    case "2":
                        throw new logger.UEG_Exception(150995031, LoadPack.Translate("Erreur sur le compte règlement du ") + LibTemp);
                }
            }

            string[] TempSplit = Reader.GetString(5).Split('|');
            string TempNumCpt = TempSplit[0].Trim().ToUpper();
            string TempLib = "";
            if (TempSplit.Length > 1)
                TempLib = TempSplit[1].Trim();
            
            Sb.Append(TempNumCpt);
            Sb.Append(",");

            // Compte général
            Sb.Append(",");

            // Compte Auxiliaire + Libelle
            Sb.Append("\"");
            Sb.Append(LibTemp);
            if (LibTemp != "")
                Sb.Append(", ");
            Sb.Append(FormatString.Style(TempLib));
            Sb.Append("\"");
            Sb.Append(",");

            // Piece
            Sb.Append("\"\"");
            Sb.Append(",");

            // Debit / Credit
            decimal TempDebCred = Reader.GetDecimal(6);
            // Sense letter instead of two columns: a positive customer sum is written with C and a
            // positive payment sum with D; negative sums swap the letter and use the absolute
            // value.
            switch (Type)
            {
                case "1":
                    if (TempDebCred >= 0)
                        Sb.AppendFormat(_Format, "{0:n" + _Data.UserParam.Comportement.TailleDecimal + "},C", TempDebCred);
                    else
                        Sb.AppendFormat(_Format, "{0:n" + _Data.UserParam.Comportement.TailleDecimal + "},D", -TempDebCred);
                    break;
                case "2":
                    if (TempDebCred >= 0)
                        Sb.AppendFormat(_Format, "{0:n" + _Data.UserParam.Comportement.TailleDecimal + "},D", TempDebCred);
                    else
                        Sb.AppendFormat(_Format, "{0:n" + _Data.UserParam.Comportement.TailleDecimal + "},C", -TempDebCred);
                    break;
            }
            Sb.Append(",");

            // Date Echeance
            Sb.Append(",");

            // No Devise
            Sb.Append(_Data.CronArgsCompta.Monnaies);
            Sb.Append(",");

            // Identification n_bl
            Sb.Append(Reader.GetString(8));
            Sb.Append(",");

            // Identification n_fact
            Sb.Append(Reader.GetString(9));
            Sb.Append(",");

            // Identification Ref Reg
            Sb.Append(Reader.GetString(10));
            // Unlike the semicolon line, this line ends with a trailing separator.
            Sb.Append(",");

            LstSt.Add(Sb.ToString());

            if (!_Data.DicEnt.ContainsKey("v-" + Reader.GetString(7)))
                _Data.DicEnt.Add("v-" + Reader.GetString(7), true);

            return LstSt;
        }
        /// <summary>
        /// Writes one fixed-width QuadraCOMPTA record starting with "M". Field widths come from the
        /// padding calls; the journal code must have at least three characters or Substring throws.
        /// </summary>
        protected override List<string> SQLWriteQuadraCOMPTA(IDataReader Reader, string Journal, ref int CptLine)
        {
            List<string> LstSt = new List<string>();
            StringBuilder Sb = new StringBuilder();
            String Type = Reader.GetString(0);
            if (Type.CompareTo(this.MaxType) < 0)
                CptLine = 1;
            MaxType = Type;
            string LibTemp = "";
            if (!_Data.CronArgsCompta.EntVte)
                LibTemp = GetLibelleVteLong(Reader.GetInt32(2), Reader.GetInt16(3), Reader.GetInt64(4), Reader.GetString(8), Reader.GetString(9));
            else
                LibTemp = GetLibelleVteCourt(Reader.GetInt32(2), Reader.GetInt16(3), Reader.GetString(8), Reader.GetString(9));

            if (Reader.IsDBNull(5) || Reader.GetString(5).Trim() == "")
            {
                switch (Type)
                {
                    case "1":
                        throw new logger.UEG_Exception(150995031, LoadPack.StringFormat("Erreur sur le compte client du {0} à la date du {1:d}", LibTemp, Reader.GetDateTime(1)));
                    case "2":
                        throw new logger.UEG_Exception(150995031, LoadPack.Translate("Erreur sur le compte règlement du ") + LibTemp);
                }
            }

            string[] TempSplit = Reader.GetString(5).Split('|');
            string TempNumCpt = TempSplit[0].Trim().ToUpper();
            string TempLib = "";
            if (TempSplit.Length > 1)
                TempLib = TempSplit[1].Trim();
            // Label and account label are joined up front because this layout has a single
            // 30-character label field.
            if (LibTemp != "")
                LibTemp += ", ";
            LibTemp += FormatString.Style(TempLib);

            // Type de ligne (Ecritures comptables : M)
            Sb.Append("M");

            // N° de compte comptable
            Sb.Append(string.Format("{0}", TempNumCpt.PadRight(8)));

            // 2 premières lettres du code journal
            Sb.Append(Journal.ToUpper().Substring(0, 2));

            // Centralisateur
            Sb.Append("000");

            // Date (Jour Mois (Sans le siècle))
            Sb.AppendFormat("{0:00}{1:00}{2:00}", Reader.GetDateTime(1).Day, Reader.GetDateTime(1).Month, Reader.GetDateTime(1).Year % 100);

            // Number of spaces (1)
            Sb.Append(" ");

            // Number of spaces (20)
            Sb.Append("".PadLeft(20));

            // Debit / Credit
            decimal TempDebCred = Reader.GetDecimal(6);
            // The sense letter is fixed by type, C for customer and D for payment, whatever the
            // sign. The amount is in cents on 13 characters: 12.34 becomes 1234 and is written as
            // C0000000001234, while a negative amount keeps 13 characters with a minus and 12
            // digits.
            switch (Type)
            {
                case "1":
                        Sb.AppendFormat(_Format, "C{0:0000000000000;-000000000000;0000000000000}", TempDebCred * 100);
                    break;
                case "2":
                        Sb.AppendFormat(_Format, "D{0:0000000000000;-000000000000;0000000000000}", TempDebCred * 100);
                    break;
            }

            // Number of spaces (8)
            Sb.Append("".PadLeft(8));

            // Number of spaces (6)
            Sb.Append("".PadLeft(6));

            // Number of spaces (2)
            Sb.Append("".PadLeft(2));

            // Number of spaces (3)
            Sb.Append("".PadLeft(3));

            // Number of spaces (5)
            Sb.Append("".PadLeft(5));

            // Number of spaces (10)
            Sb.Append("".PadLeft(10));

            // Number of spaces (10)
            Sb.Append("".PadLeft(10));

            // Number of spaces (8)
            Sb.Append("".PadLeft(8));

            // Monnaie « EUR »
            Sb.Append("EUR");

            // 3 premières lettres du code journal
            Sb.Append(Journal.ToUpper().Substring(0, 3));

            // Number of spaces (1)
            Sb.Append(" ");

            // Type de rapprochement indifférencié
            Sb.Append(" ");

            // Rapprochement en attente (1)
            Sb.Append(" ");

            // Libellé
            Sb.Append(LibTemp.PadRight(30).Substring(0, 30));

            // 2 Blancs
            Sb.Append("".PadLeft(2));

            // Date Echéance (10)
            Sb.Append("".PadLeft(10));

            // Nouvelle date d'échéance (10)
            Sb.Append("".PadLeft(10));

            // Number of spaces (13)
            Sb.Append("".PadLeft(13));

            // Number of spaces (12)
            Sb.Append("".PadLeft(12));

            // Number of spaces (10)
            Sb.Append("".PadLeft(10));

            // Number of spaces (10)
            Sb.Append("".PadLeft(10));

            // Number of spaces (4)
            Sb.Append("".PadLeft(4));

            // Number of spaces (14)
            Sb.Append("".PadLeft(14));

            LstSt.Add(Sb.ToString());

            // Same exported-sale marker as the other writers, so any layout feeds the same
            // dictionary.
            if (!_Data.DicEnt.ContainsKey("v-" + Reader.GetString(7)))
                _Data.DicEnt.Add("v-" + Reader.GetString(7), true);

            return LstSt;
        }
    }
}
