/*
 * Builds up to three export files from the database for a scheduled task, mails them as
 * attachments, then deletes them. Run reads the configuration, loads the store mapping into
 * _DicMapp and, for each enabled export, runs a SQL query through an SQLDirectReader. That
 * reader's DatasTraitment handler streams the rows into a fresh temporary file and hands its path
 * back through ContextReturnData. Article and store exports produce semicolon-separated lines. The
 * sales export produces one fixed-width ticket file per configured store, built by
 * readVente_DatasTraitment, with _fin closing each ticket and _ReturnTypeRef and _ReturnLibelle
 * turning payment types into codes and labels. Run must set _Daemon before any handler runs,
 * because the handlers take their temporary file names from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

using TemplateObjet.API;
using TemplateObjet;

using RepGestionBase;
using RepGestionSQL;
using NetworkLayer;
using RepCommon;
using TypeBon = RepCommon.TType_Bon;
using GestionBase;

using norroZo;

using LoadResources;
using logger;
using NetworkLayer.Utilitaires;
using norroZo.Utilitaire;

namespace obraVel
{
    /// <summary>
    /// Scheduled task typed by its CronArgsPririfen configuration, which it reads through
    /// base._Configuration.
    /// </summary>
    public class TachePririfen : CronTacheWithArgs<CronArgsPririfen>
    {
        /// <summary>
        /// Maps a store number to its mapping entry and is rebuilt at each Run. Row handlers skip
        /// stores missing from it, and the sales export needs an entry for each listed store.
        /// </summary>
        private Dictionary<string, CronArgsPririfen.MapMagasin> _DicMapp = new Dictionary<string, CronArgsPririfen.MapMagasin>();
        /// <summary>
        /// Maps the one-character payment codes returned by _ReturnTypeRef to the label written
        /// into sales lines; key "0" is the fallback used by _ReturnLibelle.
        /// </summary>
        private Dictionary<string, string> _DicLibelle = new Dictionary<string, string>();

        public TachePririfen()
        {
            this._DicLibelle.Add("W", "FRAIS DE PORTS");
            this._DicLibelle.Add("1", "ESPECE");
            this._DicLibelle.Add("2", "CHEQUE BANCAIRE");
            this._DicLibelle.Add("3", "CARTE DINERS ET AURORE");
            this._DicLibelle.Add("4", "CARTE BANCAIRE");
            this._DicLibelle.Add("5", "AMERICAN EXPRESS");
            this._DicLibelle.Add("6", "TRAVELLER");
            this._DicLibelle.Add("7", "AVOIR");
            this._DicLibelle.Add("8", "PAIEMENT DIFFERE");
            this._DicLibelle.Add("9", "DEVISE");
            this._DicLibelle.Add("A", "CHEQUE CADEAU");
            this._DicLibelle.Add("B", "DETAXE, RETOUR TVA");
            this._DicLibelle.Add("E", "C. FIDELITE");
            this._DicLibelle.Add("F", "REMISE F");
            this._DicLibelle.Add("P", "REMISE %");
            this._DicLibelle.Add("C", "TIR GROUPE");
            this._DicLibelle.Add("I", "ECART DE CONVERSION");
            this._DicLibelle.Add("D", "BON DE R");
            this._DicLibelle.Add("0", "Non reference");
            this._DicLibelle.Add("O", "CHEQUE DIFFERE");
            this._DicLibelle.Add("M", "BANCAIRE");
            this._DicLibelle.Add("N", "BON D'ACHAT");
            this._DicLibelle.Add("R", "Non reference");
            this._DicLibelle.Add("Z", "CHEQUES OP. SPECIALES");
            this._DicLibelle.Add("G", "ACOMPTE");
            this._DicLibelle.Add("H", "DIFFERE");
            this._DicLibelle.Add("J", "ESPECES FRANCS");
            this._DicLibelle.Add("K", "CHEQUES FRANCS");
            this._DicLibelle.Add("L", "C. BLEUES FRANCS");
            this._DicLibelle.Add("Q", "CHEQ FID TEMP");
            this._DicLibelle.Add("X", "Non reference sans pts");
        }
        /// <summary>
        /// Daemon of the current run, kept so the row handlers, which receive only the reader, can
        /// ask it for temporary file names.
        /// </summary>
        private ReplicationDaemon _Daemon;
        protected override void Run(ContexteReplicateur ctx, CronTache.CronTacheRunOutArgs OutArgs)
        {
            this._Daemon = ctx.Daemon;
            OutArgs.IsError = false;
            // Paths of the temporary files produced so far, filled in the same order as LstName so
            // each attachment keeps its name; the finally block deletes them whether sending
            // succeeds or not.
            List<string> lstFile = new List<string>();
            try
            {
                List<string> LstName = new List<string>();
                // Cleared first because the same instance can run again, and Add would otherwise
                // meet keys left from the previous run.
                this._DicMapp.Clear();

                foreach (var map in base._Configuration.MappingMagasin)
                {
                    // Add throws on a repeated store number and the catch ignores it, so the first
                    // mapping listed for a store wins.
                    try { this._DicMapp.Add(map.No_Magasin, map); }catch{}
                }

                ///////////////////////////////////////////////////////////////////////////////////
                if (base._Configuration.ExportArticle)
                {
                    // Returns one row per model, description, size and price combination for the
                    // configured stores, limited to brands linked to the configured supplier.
                    StringBuilder sqlArticle = new StringBuilder();
                    // COALESCE turns a missing code into thirteen nines so MIN prefers any real
                    // code, and readArticle_DatasTraitment reads that value as "no code". Column 0
                    // is the EAN13 and column 1 the other code type, tried in that order.
                    sqlArticle.Append("SELECT MIN(COALESCE(c2.code, '9999999999999')), MIN(COALESCE(c1.code, '9999999999999')), m.code_modele, m.libelle, c.libelle, sf.libelle, lt.libelle, n1.libelle, n2.libelle, n3.libelle, a.pa, a.pva, ma.nom ");
                    sqlArticle.Append("FROM article AS a ");
                    sqlArticle.Append("LEFT JOIN critmod AS c ON(c.no_critmod = a.no_critmod) ");
                    sqlArticle.Append("LEFT JOIN niveau1 AS n1 ON(c.no_niveau1 = n1.no_niveau1) ");
                    sqlArticle.Append("LEFT JOIN niveau2 AS n2 ON(c.no_niveau2 = n2.no_niveau2) ");
                    sqlArticle.Append("LEFT JOIN niveau3 AS n3 ON(c.no_niveau3 = n3.no_niveau3) ");
                    sqlArticle.Append("LEFT JOIN modele AS m ON(m.no_modele = c.no_modele) ");
                    sqlArticle.Append("LEFT JOIN sous_famille AS sf ON(sf.no_sous_famille = m.no_sous_famille) ");
                    sqlArticle.Append("LEFT JOIN marque AS ma ON(ma.no_marque = m.no_marque) ");
                    sqlArticle.Append("LEFT JOIN libtaille AS lt ON(lt.no_libtaille = a.no_libtaille) ");
                    sqlArticle.Append("LEFT JOIN critcode AS cc ON(a.no_critmod = cc.no_critmod AND a.no_libtaille = cc.no_libtaille) ");
                    sqlArticle.AppendFormat("LEFT JOIN code AS c1 ON(cc.no_code = c1.no_code AND c1.type = '{0}') ", (byte)TypeGencode.EAN8DorvoRix);
                    sqlArticle.AppendFormat("LEFT JOIN code AS c2 ON(cc.no_code = c2.no_code AND c2.type = '{0}') ", (byte)TypeGencode.EAN13);
                    sqlArticle.AppendFormat("WHERE a.no_magasin IN({0}) AND m.no_marque IN(SELECT no_marque FROM lienfourmarque WHERE no_fournisseur = '{1}') ", StringSQL.GenerationIN(base._Configuration.ListeMagasin), EchapperSQL(base._Configuration.No_Fournisseur));
                    // lt.ordre is grouped on so it can drive the size order in ORDER BY.
                    sqlArticle.Append("GROUP BY m.code_modele, m.libelle, c.libelle, sf.libelle, lt.libelle, n1.libelle, n2.libelle, n3.libelle, a.pa, a.pva, ma.nom, lt.ordre ");
                    sqlArticle.Append("ORDER BY m.code_modele, n1.libelle, n2.libelle, n3.libelle, lt.ordre");

                    SQLDirectReader reader = new SQLDirectReader(ctx.SqlConnection, sqlArticle.ToString());

                    reader.DatasTraitment += new SQLDirectReader.DataTraitmentEventHandler(this.readArticle_DatasTraitment);

                    // Execute raises DatasTraitment with the result set; the handler writes the
                    // temporary file and leaves its path in ContextReturnData, which is read right
                    // after.
                    reader.Execute(ctx.ProgressTraitment);

                    lstFile.Add((string)reader.ContextReturnData);
                    // File names use today's date as yyyyMMdd, whatever export date is configured.
                    LstName.Add(String.Format("Article{0:yyyyMMdd}.Txt", DateTime.Now));
                }

                ///////////////////////////////////////////////////////////////////////////////////
                if (base._Configuration.ExportMagasin)
                {
                    StringBuilder sqlMagasin = new StringBuilder();
                    // Only returned stores that are also present in the mapping are written by
                    // readMagasin_DatasTraitment.
                    sqlMagasin.AppendFormat("SELECT m.nom, m.no_magasin FROM magasin AS m WHERE m.no_magasin IN({0})", StringSQL.GenerationIN(base._Configuration.ListeMagasin));

                    SQLDirectReader reader = new SQLDirectReader(ctx.SqlConnection, sqlMagasin.ToString());

                    reader.DatasTraitment += new SQLDirectReader.DataTraitmentEventHandler(readMagasin_DatasTraitment);

                    reader.Execute(ctx.ProgressTraitment);

                    lstFile.Add((string)reader.ContextReturnData);
                    LstName.Add(String.Format("Magasin{0:yyyyMMdd}.Txt", DateTime.Now));
                }

                ///////////////////////////////////////////////////////////////////////////////////
                if (base._Configuration.ExportVente)
                {
                    // Sales are exported up to the configured date; an empty value, or "<today>"
                    // in any letter case, keeps the current date.
                    DateTime currDate = DateTime.Now;
                    if(base._Configuration.Date.ToLower() != "<today>" && base._Configuration.Date != "")
                    {
                        currDate = base._Configuration.Date.GetDate();
                    }

                    // One query and one output file per configured store.
                    foreach (String Magasin in base._Configuration.ListeMagasin)
                    {
                        // The mapping must be five characters long: the ticket header takes its
                        // last two with Substring(3, 2) and the file name embeds it whole. A
                        // listed store with no mapping entry makes the indexer throw before this
                        // check.
                        if (this._DicMapp[Magasin].Mapping.Length != 5)
                            throw new UEG_Exception(16777343, new Object[] { LoadPack.Translate("Le mappage des magasins est incorrecte") });

                        StringBuilder sqlVente = new StringBuilder();
                        // Two SELECTs with matching column positions are joined by UNION ALL:
                        // article lines tagged 'a' and payment lines tagged 'b'.
                        sqlVente.Append("(");
                        ///////////////////////////////////////////////////////////////////////////
                        // ARTICLE
                        sqlVente.Append( "SELECT 'a' As typ, e.no_magasin, e.date_vte, e.caisse, l.n_debit AS n_debit, v.code_vendeur, ");
                        // Client code: the smallest card code of the line's member that begins
                        // with _DebutCodeClient, or an empty string when there is none.
                        sqlVente.AppendFormat("COALESCE((SELECT MIN(co.code) FROM code AS co LEFT JOIN codecarte AS cca ON(co.no_code = cca.no_code) LEFT JOIN carte AS ct ON(ct.no_carte = cca.no_carte) WHERE SUBSTRING(co.code FROM 1 FOR 4) = '{0}' AND ct.no_membre = ca.no_membre), ''), ", _DebutCodeClient);
                        sqlVente.Append( "COALESCE(");
                        // Product code: the largest type-1 code of the article's size that begins
                        // with _DebutCodeJL, falling back to one beginning with _DebutCodeGVV; it
                        // is NULL if neither exists, and the handler then uses the sub-family
                        // code.
                        sqlVente.AppendFormat("(SELECT MAX(co.code) FROM code AS co LEFT JOIN critcode AS cc ON(cc.no_code = co.no_code) WHERE co.type = 1 AND SUBSTRING(co.code FROM 1 FOR 6) = '{0}' AND cc.no_critmod = a.no_critmod AND cc.no_libtaille = a.no_libtaille) ", _DebutCodeJL);
                        sqlVente.Append(", ");
                        sqlVente.AppendFormat("(SELECT MAX(co.code) FROM code AS co LEFT JOIN critcode AS cc ON(cc.no_code = co.no_code) WHERE co.type = 1 AND SUBSTRING(co.code FROM 1 FOR 2) = '{0}' AND cc.no_critmod = a.no_critmod AND cc.no_libtaille = a.no_libtaille) ", _DebutCodeGVV);
                        sqlVente.Append("),");
                        // Columns 8 to 15 of article rows hold the paid total, sub-family code,
                        // time, quantity, unit price, an empty placeholder, the detail number used
                        // to drop repeats, and id. id is n_debit's low 14 bits, or 0 when they
                        // equal the header number's low 14 bits; n_debit 49194 (3 × 16384 + 42)
                        // gives 42.
                        sqlVente.Append("d.pvt, rf.code_rfs,  d.heure, d.qt_vte, d.pv, '', d.no_detvte AS no, (CASE WHEN (n_debit & 16383) = (e.no_entvte & 16383) THEN 0 ELSE n_debit & 16383 END) AS id ");
                        sqlVente.Append("FROM detvte AS d ");
                        sqlVente.Append("LEFT JOIN ligvte AS l ON(l.no_ligvte = d.no_ligvte) ");
                        sqlVente.Append("LEFT JOIN entvte AS e ON(e.no_entvte = l.no_entvte) ");
                        sqlVente.Append("LEFT JOIN article AS a ON(d.no_article = a.no_article) ");
                        sqlVente.Append("LEFT JOIN critmod AS c ON(c.no_critmod = a.no_critmod) ");
                        sqlVente.AppendFormat("LEFT JOIN modele AS m ON(m.no_modele = c.no_modele AND m.no_marque IN(SELECT no_marque FROM lienfourmarque WHERE no_fournisseur = '{0}')) ", EchapperSQL(base._Configuration.No_Fournisseur));
                        sqlVente.Append("LEFT JOIN vendeur AS v  ON(v.no_vendeur = l.no_vendeur) ");
                        sqlVente.Append("LEFT JOIN carte AS ca ON(ca.no_carte = l.no_carte) ");
                        sqlVente.Append("LEFT JOIN sous_famille AS rf ON(rf.no_sous_famille = d.no_sous_famille) ");
                        // Keeps rows from currDate back NbJours days, both ends included, and
                        // leaves out quarantined details.
                        sqlVente.AppendFormat("WHERE e.no_magasin = '{0}' AND e.date_vte <= '{1}' AND e.date_vte >= date '{1}' - interval '{2} day' AND d.quarantaine = 0 ", EchapperSQL(Magasin), currDate.FormatSQLDate(), EchapperSQL(base._Configuration.NbJours));
                        sqlVente.Append("UNION ALL ");

                        ///////////////////////////////////////////////////////////////////////////
                        // REGLEMENT
                        sqlVente.Append("SELECT 'b' As typ, e.no_magasin, e.date_vte, e.caisse, l.n_debit AS n_debit, v.code_vendeur, ");
                        sqlVente.AppendFormat("COALESCE((SELECT MIN(co.code) FROM code AS co LEFT JOIN codecarte AS cca ON(co.no_code = cca.no_code) LEFT JOIN carte AS ct ON(ct.no_carte = cca.no_carte) WHERE SUBSTRING(co.code FROM 1 FOR 4) = '{0}' AND ct.no_membre = ca.no_membre), ''), ", _DebutCodeClient);
                        // Payment rows fill the same positions: short label in 7, amount in 8,
                        // payment type in 9, a fixed timestamp and two zeros as placeholders, the
                        // voucher code in 13 and the payment number in 14.
                        sqlVente.Append( "r.libellecourt, m.rg, r.type_reg, '1900-01-01 00:00:00', 0 , 0, bc.code, m.no_modreg AS no, (CASE WHEN (n_debit & 16383) = (e.no_entvte & 16383) THEN 0 ELSE n_debit & 16383 END) AS id  ");
                        sqlVente.Append("FROM modreg AS m ");
                        sqlVente.Append("LEFT JOIN ligvte AS l ON(l.no_ligvte = m.no_ligvte) ");
                        sqlVente.Append("LEFT JOIN entvte AS e ON(e.no_entvte = l.no_entvte) ");
                        sqlVente.Append("LEFT JOIN reglement AS r ON(r.no_reglement = m.no_reglement) ");
                        sqlVente.Append("LEFT JOIN vendeur AS v  ON(v.no_vendeur = l.no_vendeur) ");
                        sqlVente.Append("LEFT JOIN carte AS ca ON(ca.no_carte = l.no_carte) ");
                        // The voucher code is joined only for vouchers of type DemiBon; other
                        // payments leave column 13 NULL and the handler writes zeros.
                        sqlVente.AppendFormat("LEFT JOIN bon AS b ON(b.no_bon = m.no_bon AND b.type_bon = {0}) ", (Int32)TypeBon.DemiBon);
                        sqlVente.AppendFormat("LEFT JOIN code AS bc ON(bc.no_code = b.no_code) ");
                        sqlVente.AppendFormat("WHERE e.no_magasin = '{0}' AND e.date_vte <= '{1}' AND e.date_vte >= date '{1}' - interval '{2} day' AND m.quarantaine = 0 ", EchapperSQL(Magasin), currDate.FormatSQLDate(), EchapperSQL(base._Configuration.NbJours));
                        sqlVente.Append(") ");
                        // Groups rows by store, day, till and ticket, and puts 'a' rows before 'b'
                        // rows within a ticket. The handler relies on this to write all of a
                        // ticket's lines and balance before it moves on.
                        sqlVente.AppendFormat("ORDER BY  no_magasin, date_vte, caisse, id, n_debit, typ, no ", 0x3FFF, 14);

                        SQLDirectReader reader = new SQLDirectReader(ctx.SqlConnection, sqlVente.ToString());

                        reader.DatasTraitment += new SQLDirectReader.DataTraitmentEventHandler(this.readVente_DatasTraitment);

                        reader.Execute(ctx.ProgressTraitment);

                        lstFile.Add((string)reader.ContextReturnData);
                        // The name is VTEFID, the store's full mapping, today's date and .Txt;
                        // mapping 00107 gives VTEFID00107 followed by yyyyMMdd.
                        LstName.Add(String.Format("VTEFID{1}{0:yyyyMMdd}.Txt", DateTime.Now, this._DicMapp[Magasin].Mapping));
                    }
                }

                ///////////////////////////////////////////////////////////////////////////////////////
                StringBuilder sb = new StringBuilder();
                // HTML mail body made of translated paragraphs; it speaks of a CSV attachment
                // whichever exports were enabled.
                sb.AppendLine("<p class=\"hello\">");
                sb.AppendLine(LoadPack.Translate("Bonjour,"));
                sb.AppendLine("</p>");
                sb.AppendLine("<p>");
                sb.AppendLine(LoadPack.StringFormat("Vous recevez ce message car vous êtes marqué comme étant le destinataire d'une tâche automatisée {0} consistant à produire un export de données.", LoadPack.ProductName));
                sb.AppendLine("</p>");
                sb.AppendLine("<p>");
                sb.AppendLine(LoadPack.Translate("Cette exportation étant terminée, vous en trouverez, jointe à ce message électronique, une copie au format CSV."));
                sb.AppendLine("</p>");
                sb.AppendLine("<p class=\"sign\">");
                sb.AppendLine(LoadPack.Translate("Le robot de tâches automatisées."));
                sb.AppendLine("</p>");

                string Subject = base._Configuration.EmailSubject;
                // An empty configured subject falls back to a translated default.
                if (Subject == String.Empty)
                    Subject = LoadPack.Translate("Exportation de données Polaris terminée");

                // Attachment paths and names are passed as two parallel arrays.
                base.SendFiles(ctx, base._Configuration.URL, base._Configuration.EmailAddress, NoProfil, "", Subject, sb.ToString(), lstFile.ToArray(), LstName.ToArray(), true, true);
            }
            finally
            {
                // Deletes every temporary file produced, including those of earlier exports, even
                // when a later query, the mapping check or the sending throws.
                foreach (string strFile in lstFile)
                    File.Delete(strFile);
            }
        }

        /// <summary>
        /// Doubles single quotes so a value can sit inside a quoted SQL literal; Convert.ToString
        /// turns null into an empty string.
        /// </summary>
        private static string EchapperSQL(object valeur)
        {
            return Convert.ToString(valeur).Replace("'", "''");
        }

        /// <summary>
        /// Code prefixes compared with SUBSTRING in the sales query: 4 characters for client cards,
        /// then 6 and 2 characters for product codes.
        /// </summary>
        private string _DebutCodeClient = "9999";
        private string _DebutCodeGVV = "88";
        private string _DebutCodeJL = "325111";
        /// <summary>
        /// Turns the ordered sales rows into fixed-width lines that each start and end with Z.
        /// Consecutive rows sharing n_debit form a ticket, and every line of a ticket starts with
        /// the same header. _fin writes a closing line whenever the ticket changes and once more
        /// after the last row.
        /// </summary>
        private void readVente_DatasTraitment(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
        {
            string tmpFile = _Daemon.GetNewTmpFilename();
            // ASCII encoding writes any non-ASCII character as '?'.
            StreamWriter flux = new StreamWriter(tmpFile, false, UTF8Encoding.ASCII);
            try
            {
                // Running state across rows: current day, till and store, the ticket being filled
                // (LastDebit), the ticket whose time was last read (Debit), that time, the
                // balance, the shared header and whether a payment row was seen.
                Int32 Index = 0;
                DateTime CurrDate = DateTime.MinValue;
                Int32 Caisse = -1;
                String CurrMag = "";
                Int64 Debit = 0;
                Int64 LastDebit = 0;
                DateTime LastDateArticle = DateTime.MinValue;
                decimal solde = 0;
                String debutChaine = "";
                bool test = false;
                Int32 nbLigne = 0;
                // Last detail and payment numbers written, so consecutive rows carrying the same
                // number produce only one line.
                String LastCodeClient = "";
                String LastCodeAvoir = "";
                while (SqlDataResult.DataReader.Read())
                {
                    // Lets a requested cancellation stop the loop.
                    Reader.CancelCheck();

                    string mag = SqlDataResult.DataReader.GetString(1);
                    // Rows of stores without a mapping are ignored entirely and leave the ticket
                    // state untouched.
                    if (this._DicMapp.ContainsKey(mag))
                    {
                        string type = SqlDataResult.DataReader.GetString(0);
                        DateTime date = SqlDataResult.DataReader.GetDateTime(2);
                        Int32 caisse = SqlDataResult.DataReader.GetInt32(3);
                        Int64 debit = SqlDataResult.DataReader.GetInt64(4);
                        Int32 noVendeur = SqlDataResult.DataReader.GetInt32(5);
                        String codeActif = SqlDataResult.DataReader.GetString(6);
                        String noDetVteOrNoModeRegOrigine = SqlDataResult.DataReader.GetString(14);

                        // A new day, till or store starts a new group. The pending ticket is
                        // closed, the counters reset, and the default time becomes 09:00 that day
                        // for tickets whose first row is a payment.
                        if ((CurrDate != date) || (Caisse != caisse) || (CurrMag != mag))
                        {
                            CurrDate = date;
                            Caisse = caisse;
                            CurrMag = mag;
                            // Closing needs a different ticket number and a started header; an
                            // empty debutChaine means no ticket is pending.
                            if (LastDebit != debit && debutChaine != "")
                            {
                                _fin(solde, test, debutChaine, flux, LastDebit);
                            }
                            Index = 0;
                            LastDebit = 0;
                            Debit = 0;
                            solde = 0;
                            debutChaine = "";
                            test = false;
                            LastDateArticle = new DateTime(date.Year, date.Month, date.Day, 0x09, 0, 0);
                        }
                        else if (LastDebit != debit && debutChaine != "")
                        {
                            _fin(solde, test, debutChaine, flux, LastDebit);
                            solde = 0;
                            debutChaine = "";
                            test = false;
                        }
                        LastDebit = debit;

                        // The first article row of a ticket sets its time from column 10. Payment
                        // rows never change it, so a ticket with only payments reuses the previous
                        // ticket's time in the group, or 09:00.
                        if (type == "a" && Debit != debit)
                        {
                            DateTime date2 = SqlDataResult.DataReader.GetDateTime(10);
                            LastDateArticle = date2;
                            Debit = debit;
                        }
                        var Sb = new StringBuilder();
                        // The header is built once per ticket and reused for its other lines.
                        // Mapping 00107, till 12, vendor 305, 5 March at 14:30 give Z, space, 07,
                        // 2, space, 0000, two spaces, 0305, 1430, 05, then the client code.
                        if (debutChaine == "")
                        {
                            Sb.Append("Z");
                            Sb.Append(" ");
                            Sb.Append(this._DicMapp[mag].Mapping.Substring(3, 2));
                            Sb.AppendFormat("{0:0}", caisse % 10);
                            Sb.Append(" ");
                            Sb.AppendFormat("{0:0000}", Index % 10000);
                            Sb.Append("  ");
                            Sb.AppendFormat("{0:00}{1:00}", date.Month, date.Day);
                            Sb.AppendFormat("{0:00}{1:00}", LastDateArticle.Hour, LastDateArticle.Minute);
                            Sb.AppendFormat("{0:00}", noVendeur % 100);
                            // Padding and then cutting keeps the field at exactly 13 characters; a
                            // longer code keeps its first 13.
                            Sb.Append(codeActif.PadLeft(13, '0').Substring(0, 13));
                            debutChaine = Sb.ToString();
                        }
                        else
                        {
                            Sb.Append(debutChaine);
                        }
                        switch (type)
                        {
                            case "a":
                                if (LastCodeClient != noDetVteOrNoModeRegOrigine)
                                {
                                    LastCodeClient = noDetVteOrNoModeRegOrigine; 
                                    string code = "0".PadLeft(13, '0');
                                    // The product code is padded left with zeros. Without one, $
                                    // plus the sub-family code is used, left-aligned by the
                                    // PadRight below.
                                    if (!SqlDataResult.DataReader.IsDBNull(7))
                                    {
                                        code = SqlDataResult.DataReader.GetString(7).PadLeft(13, '0');
                                    }
                                    else
                                    {
                                        if (!SqlDataResult.DataReader.IsDBNull(9))
                                        {
                                            code = "$" + SqlDataResult.DataReader.GetString(9);
                                        }
                                    }
                                    decimal pvt = SqlDataResult.DataReader.GetDecimal(8);
                                    Int32 qty = SqlDataResult.DataReader.GetInt32(11);
                                    decimal pv = SqlDataResult.DataReader.GetDecimal(12);

                                    Sb.Append(code.PadRight(13).Substring(0, 13));
                                    // Quantity takes five characters after reducing modulo 10000:
                                    // 3 becomes 00003, -2 becomes -0002, zero 00000.
                                    Sb.AppendFormat("{0:00000;-0000;00000}", qty % 10000);  //Int32
                                    // Unit price in cents without sign, eight digits: 12.50
                                    // becomes 00001250.
                                    Sb.AppendFormat("{0:00000000}", Math.Abs(pv * 100) % 100000000);                         // Int64 : decimal 8,2
                                    // Thirteen blanks and two spaces stand where payment lines put
                                    // the voucher code, a space and the type, so both kinds of
                                    // line have the same width.
                                    Sb.Append("".PadLeft(13));
                                    Sb.Append(" ");
                                    Sb.Append(" ");
                                    // The balance adds list value minus paid total: 2 at 10.00
                                    // paid 18.00 adds 2.00, which _fin writes later.
                                    solde = solde + (decimal)qty * pv - pvt;
                                }
                                else
                                    continue;
                                break;
                            // A payment row marks the ticket as paid even when its zero amount
                            // gets it skipped, so _fin then writes no ES line for a zero balance.
                            case "b":
                                if(LastCodeAvoir != noDetVteOrNoModeRegOrigine)
                                {
                                    LastCodeAvoir = noDetVteOrNoModeRegOrigine;
                                    test = true;
                                    String typeReg = SqlDataResult.DataReader.GetString(9);
                                    // The payment type goes through _ReturnTypeRef to a
                                    // one-character code, then to its label.
                                    String libelle = _ReturnLibelle(_ReturnTypeRef(typeReg));
                                    decimal pv = SqlDataResult.DataReader.GetDecimal(8);
                                    if (pv == 0)
                                        continue;
                                    String codeAvoir = "0";
                                    if (!SqlDataResult.DataReader.IsDBNull(13))
                                    {
                                        codeAvoir = SqlDataResult.DataReader.GetString(13).Trim();
                                    }
                                    Sb.Append(libelle.Substring(0, Math.Min(libelle.Length, 13)).PadRight(13));
                                    Sb.Append("00000");
                                    // Signed amount in cents, eight characters, after reducing
                                    // modulo 10000000: 25.00 becomes 00002500 and -5.00 becomes
                                    // -0000500.
                                    Sb.AppendFormat("{0:00000000;-0000000;00000000}", (pv * 100) % 10000000);
                                    // Voucher code padded left with zeros to 13, or thirteen zeros
                                    // without a voucher; a longer code is not cut.
                                    Sb.Append(codeAvoir.PadLeft(13, '0'));
                                    Sb.Append(" ");
                                    Sb.Append(_ReturnTypeRef(typeReg));
                                }
                                else
                                    continue;
                                break;
                        }
                        // Common tail: five blanks, then the ticket number split into its low 14
                        // bits (four digits) and its remaining bits (six digits), then Z; 49194
                        // gives 0042 then 000003.
                        Sb.Append("".PadLeft(5));
                        Sb.AppendFormat("{0:0000}", (debit & 0x3FFF) % 10000);
                        Sb.AppendFormat("{0:000000}", (debit >> 14) % 1000000);
                        Sb.Append("Z");
                        // Only written lines count; skipped repeats and zero payments do not.
                        nbLigne++;
                        flux.WriteLine(Sb.ToString());
                    }
                }
                // Closes the last ticket, which no later row triggered.
                if (nbLigne != 0)
                    _fin(solde, test, debutChaine, flux, LastDebit);
            }
            finally
            {
                // Closed before the path is handed back, so the file is complete when Run attaches
                // it.
                flux.Close();
            }

            Reader.ContextReturnData = tmpFile;
        }

        /// <summary>
        /// Writes the closing line of a ticket from its header and number. A nonzero balance
        /// becomes a line labelled and typed as RE (code F). A zero balance with no payment row
        /// becomes an ES line (code 1) with a zero amount. Otherwise nothing is written.
        /// </summary>
        void _fin(decimal solde, bool test, String debutChaine, StreamWriter flux, Int64 Debit)
        {
            if (solde != 0)
            {
                StringBuilder Sb = new StringBuilder();
                Sb.Append(debutChaine);
                Sb.Append(_ReturnLibelle(_ReturnTypeRef("RE")).PadRight(13).Substring(0, 13));
                Sb.Append("00000");
                // Same signed eight-character cents format as payment lines: a balance of 2.00
                // gives 00000200.
                Sb.AppendFormat("{0:00000000;-0000000;00000000}", (solde * 100) % 10000000);
                Sb.Append("0".PadLeft(13, '0'));
                Sb.Append(" ");
                Sb.Append(_ReturnTypeRef("RE"));
                Sb.Append("".PadLeft(5));
                Sb.AppendFormat("{0:0000}", (Debit & 0x3FFF) % 10000);
                Sb.AppendFormat("{0:000000}", (Debit >> 14) % 1000000);
                Sb.Append("Z");
                flux.WriteLine(Sb.ToString());
            }
            else
            {
                if (!test)
                {
                    StringBuilder Sb = new StringBuilder();
                    Sb.Append(debutChaine);
                    Sb.Append(_ReturnLibelle(_ReturnTypeRef("ES")).PadRight(13).Substring(0, 13));
                    Sb.Append("00000");
                    Sb.Append("00000000");
                    Sb.Append("0".PadLeft(13, '0'));
                    Sb.Append(" ");
                    Sb.Append(_ReturnTypeRef("ES"));
                    Sb.Append("".PadLeft(5));
                    Sb.AppendFormat("{0:0000}", (Debit & 0x3FFF) % 10000);
                    Sb.AppendFormat("{0:000000}", (Debit >> 14) % 1000000);
                    Sb.Append("Z");
                    flux.WriteLine(Sb.ToString());
                }
            }
        }

        /// <summary>
        /// Maps a two-letter payment type, in any letter case, to the one-character code used in
        /// the lines and as the key of _DicLibelle; E3 gives 9, D0 to D9 and DE give B, RE gives F,
        /// and unknown types give 0.
        /// </summary>
        private string _ReturnTypeRef(string Reg)
        {
            switch (Reg.ToUpper())
            {
                case "ES":
                    return "1";
                case "CH":
                    return "2";
                case "CC":
                    return "4";
                case "EA":
                case "RA":
                    return "7";
                case "E0":
                case "E1":
                case "E2":
                case "E3":
                case "E4":
                case "E5":
                case "E6":
                case "E7":
                case "E8":
                case "E9":
                    return "9";
                case "DE":
                case "D0":
                case "D1":
                case "D2":
                case "D3":
                case "D4":
                case "D5":
                case "D6":
                case "D7":
                case "D8":
                case "D9":
                    return "B";
                case "RB":
                    return "E";
                case "EB":
                    return "A";
                case "RF":
                case "RE":
                    return "F";
                case "CD":
                    return "O";
                case "EC":
                case "RC":
                    return "G";
                default:
                    return "0";
            }
        }

        /// <summary>
        /// Looks up a code's label in any letter case; unknown codes get the label stored under 0.
        /// </summary>
        private string _ReturnLibelle(string code)
        {
            if (this._DicLibelle.ContainsKey(code.ToUpper()))
            {
                return this._DicLibelle[code.ToUpper()];
            }
            return this._DicLibelle["0"];
        }

        /// <summary>
        /// Writes "mapping;name" for each returned store that is present in the mapping, such as
        /// 00107 followed by the store name.
        /// </summary>
        private void readMagasin_DatasTraitment(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
        {
            string tmpFile = _Daemon.GetNewTmpFilename();
            StreamWriter flux = new StreamWriter(tmpFile, false, UTF8Encoding.ASCII);
            try
            {
                while (SqlDataResult.DataReader.Read())
                {
                    Reader.CancelCheck();
                    string mag = SqlDataResult.DataReader.GetString(1);
                    if(this._DicMapp.ContainsKey(mag))
                        flux.WriteLine(String.Format("{0};{1}", this._DicMapp[mag].Mapping, SqlDataResult.DataReader.GetString(0)));
                }
            }
            finally
            {
                flux.Close();
            }

            Reader.ContextReturnData = tmpFile;
        }

        /// <summary>
        /// Writes one semicolon-separated line per row: the code, nine text columns, the two prices
        /// in cents, then column 12 twice.
        /// </summary>
        private void readArticle_DatasTraitment(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
        {
            string tmpFile = _Daemon.GetNewTmpFilename();
            StreamWriter flux = new StreamWriter(tmpFile, false, UTF8Encoding.ASCII);
            try
            {
                while (SqlDataResult.DataReader.Read())
                {
                    Reader.CancelCheck();

                    // Thirteen nines means the query found no EAN13, so the other code type is
                    // tried; if that is missing too, the field is left empty.
                    string ean13 = SqlDataResult.DataReader.GetString(0);
                    if (ean13 == "9999999999999")
                    {
                        ean13 = SqlDataResult.DataReader.GetString(1);
                        if (ean13 == "9999999999999")
                            ean13 = "";
                    }
                    StringBuilder Sb = new StringBuilder();

                    Sb.Append(ean13.Trim()); // bleu
                    Sb.Append(";"); 
                    Sb.Append(SqlDataResult.DataReader.GetString(2)); //mat
                    Sb.Append(";");
                    Sb.Append(SqlDataResult.DataReader.GetString(3)); //lib par
                    Sb.Append(";");
                    Sb.Append(SqlDataResult.DataReader.GetString(4)); //lib
                    Sb.Append(";");
                    Sb.Append(SqlDataResult.DataReader.GetString(5)); //cla
                    Sb.Append(";");
                    Sb.Append(SqlDataResult.DataReader.GetString(6)); //ta
                    Sb.Append(";");
                    Sb.Append(SqlDataResult.DataReader.GetString(7)); //f1
                    Sb.Append(";");
                    Sb.Append(SqlDataResult.DataReader.GetString(8)); //f2
                    Sb.Append(";");
                    Sb.Append(SqlDataResult.DataReader.GetString(9)); //f3
                    Sb.Append(";");
                    // Prices become whole cents through Convert.ToInt32, which rounds half to even
                    // (12.345 gives 1234) and throws OverflowException beyond the Int32 range.
                    Sb.Append(Convert.ToInt32(SqlDataResult.DataReader.GetDecimal(10) * 100).ToString()); //p
                    Sb.Append(";");
                    Sb.Append(Convert.ToInt32(SqlDataResult.DataReader.GetDecimal(11) * 100).ToString()); //pc
                    Sb.Append(";");
                    Sb.Append(SqlDataResult.DataReader.GetString(12)); //fo
                    Sb.Append(";");
                    Sb.Append(SqlDataResult.DataReader.GetString(12)); //fo
                    flux.WriteLine(Sb.ToString());
                }
            }
            finally
            {
                flux.Close();
            }

            Reader.ContextReturnData = tmpFile;
        }
    }
}
