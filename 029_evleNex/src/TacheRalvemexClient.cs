/*
 * Turns loyalty card points into fixed 50-unit vouchers, then exports members and vouchers into
 * one semicolon-separated CSV file and sends it. Run first reads cards that carry a qualifying
 * code and have at least 50 points. For each 50 points it builds a voucher write with a matching
 * card debit, then submits the writes in chunks. Next it writes one member row per member (type
 * '1'), gives members with no email an address derived from a card code, and writes those
 * addresses back. Voucher rows (type '2') follow. The file is closed, sent with the settings in
 * _Configuration and deleted in the outer finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using NetworkLayer.Utilitaires;
using RepCommon;
using RepGestionBase;
using norroZo.Utilitaire;
using TemplateObjet;

namespace evleNex
{
    /// <summary>
    /// Exportation des clients et de leurs compte de fidélitée
    /// </summary>

    public class TacheRalvemexClient : CronTacheWithArgs<CronArgsRalvemexClient>

    {
        /// <summary>
        /// Dictionnaire des libelles
        /// </summary>
        Dictionary<string, string> _DicLibelle = new Dictionary<string, string>();

        public TacheRalvemexClient()
        {
        }


        /// <summary>
        /// Process :
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="OutArgs"></param>
        protected override void Run(ContexteReplicateur ctx, CronTacheRunOutArgs OutArgs)
        {
            // Nothing here catches exceptions; a failure propagates out of Run after the outer
            // finally deletes any temp file already registered.
            OutArgs.IsError = false;
            // Declared before the try so the finally can reach every temp file that was registered
            // for deletion.
            List<string> listFileTemp = new List<string>();
            try
            {
                List<string> listFileName = new List<string>();
                // The temp path is where the CSV is written; the attachment is sent under filename
                // plus ".Csv", not under this path.
                string fileTemp = ctx.GetTempFilename();
                string filename = "Clients";
                StringBuilder requet;

                #region Conversion Carte en bon d'achat

                requet = new StringBuilder();
                // Picks cards whose linked code, trimmed, is "99" followed by ten characters and
                // whose balance is at least 50. Because the filter tests c.code, cards with no
                // linked code drop out despite the left joins.
                requet.Append("SELECT ca.no_carte, ca.n_point, ca.no_membre ");
                requet.Append("FROM carte AS ca ");
                requet.Append("LEFT JOIN codecarte AS cc ON(cc.no_carte = ca.no_carte) ");
                requet.Append("LEFT JOIN code AS c ON(c.no_code = cc.no_code) ");
                requet.Append("WHERE trim(both from c.code) like '99__________' AND ca.n_point >= 50");

                // Collects every voucher write from the read loop so they can be submitted after
                // the query ends.
                RepGestionBase.Replication.Instructions instructions = new RepGestionBase.Replication.Instructions();
                // The validity length in days is read once for the whole run; zero or less means
                // no computed validity date.
                int njour = ctx.UserParam.GetInt32("ParamsBonscadeauxJour");
                var qu = new RepGestionSQL.SQLDirectReader(ctx.Pool, requet.ToString());
                qu.DatasTraitment += delegate(RepGestionSQL.SQLDirectReader Reader, RepGestionSQL.SQLReaderResult SqlDataResult)
                {
                    while (SqlDataResult.DataReader.Read())
                    {
                        Reader.CancelCheck();
                        // Column indexes follow the SELECT order: 0 is the card, 1 the points, 2
                        // the member.
                        int point = SqlDataResult.DataReader.GetInt32(1);
                        string carte = SqlDataResult.DataReader.GetString(0);
                        // Each pass issues one voucher and removes 50 points. For example, a card
                        // holding 130 points gets two vouchers; the local count goes 130, 80, 30
                        // and stops, and the card is debited 100 in total.
                        while (point >= 50)
                        {
                            GestionBase.ClassWrite.TBon b = new GestionBase.ClassWrite.TBon();
                            // The issue date is today's UTC date with no time part, so the
                            // validity below is a whole number of days after it.
                            b.Date_Emis = DateTime.UtcNow.Date;
                            // With njour = 30, a voucher issued today is valid until today plus 30
                            // days; otherwise validity stays at the default DateTime value.
                            if (njour > 0)
                                b.Date_Validite = b.Date_Emis.AddDays(njour);
                            else
                                b.Date_Validite = new DateTime();

                            b.Libelle = LoadResources.LoadPack.Translate("Carte privilège");
                            b.Type_Bon = TType_Bon.ttbAvoir;
                            // A card without a member gets "%nil%", the same marker used for the
                            // other unset links below.
                            if (SqlDataResult.DataReader.IsDBNull(2))
                                b.No_Membre = "%nil%";
                            else
                                b.No_Membre = SqlDataResult.DataReader.GetString(2);
                            
                            b.No_Monnaies = "16384";
                            b.No_Si_EntCdeCli = "%nil%";
                            b.No_ModReg = "%nil%";
                            b.No_LigVte = "%nil%";
                            b.Flag = 0;
                            // The amount always equals the 50 points removed from the card in the
                            // same pass.
                            b.Montant = 50;
                            // The code mask starts with 98, the prefix the voucher export query
                            // below selects on.
                            b.Code.AutoCodeBarres.Masque = "98_________<key>";

                            // The voucher write is queued in the shared list; the card update
                            // below is attached to the voucher's own instruction rather than to
                            // that list.
                            instructions.Add(b.InstructionWrite());

                            RepGestionBase.Replication.InstMajCarte instCarte = new RepGestionBase.Replication.InstMajCarte(carte);
                            // A negative N_Point on the card update removes exactly the 50 points
                            // converted by this voucher.
                            instCarte.N_Point = -50;
                            b.Instruction.Instructions.Add(instCarte);

                            point -= 50;
                        }
                    }
                };
                // Execute drives the delegate above over the result set; writes are only queued
                // until the chunked submission below.
                qu.Execute(ctx.ProgressTraitment);   

                // Submission is skipped entirely when no card qualified.
                if (instructions.Count > 0)
                {
                    // l'insertion des instructions dans une seule opération semble bogué dans certain cas
                    // donc c'est fait en plusieurs bloc de 20
                    RepGestionBase.Replication.Instructions ins = new RepGestionBase.Replication.Instructions();
                    foreach (RepGestionBase.Replication.Instruction ii in instructions)
                    {
                        ins.Add(ii);
                        // A block is sent once it holds more than 20 instructions. For example, 45
                        // queued writes go out as 21, 21 and then 3 in the remainder step.
                        if (ins.Count > 20)
                        {
                            RepGestionBase.Replication.Operation op0 = new RepGestionBase.Replication.Operation();
                            op0.Instructions.Add(ins);
                            op0.TraitementOperation(ctx, null, RepGestionBase.Replication.RepJob.OperationWay.DefinedServices);
                            ins.Clear();
                        }
                    }
                    // Sends the final partial block, which holds between 1 and 21 instructions.
                    if (ins.Count > 0)
                    {                        
                        // il y reste quelque chose
                        RepGestionBase.Replication.Operation op0 = new RepGestionBase.Replication.Operation();
                        op0.Instructions.Add(ins);
                        op0.TraitementOperation(ctx, null, RepGestionBase.Replication.RepJob.OperationWay.DefinedServices);
                    }
                }
                #endregion

                
                // The file is UTF-8 and overwritten, not appended; it is closed in the inner
                // finally even if a query fails.
                StreamWriter flux = new StreamWriter(fileTemp, false, Encoding.UTF8);
                try
                {
                    // Maps member number to generated email, so each member is written back at
                    // most once even if it appears on several rows.
                    Dictionary<string, string> dicmail = new Dictionary<string, string>();
                    StringBuilder req = new StringBuilder();
                    // The last three columns (mail, motdepasse, no_membre) are handled apart from
                    // the rest. When every card of a member has a null validity, the 2100-01-01
                    // fallback from the subquery is output as 1800-01-01.
                    req.Append("SELECT '1', m.ident, m.nom, m.prenom, m.tel1, m.tel2, m.sexe, '', m.jj1, m.mm1, m.aa1, fc.date_create, a.adresse1, a.adresse2, a.adresse3, a.code_postal, a.ville, a.tel1, a.fax, p.pays, p.province, array_to_string(cd.codes, ',') as codes, cd.date_creations, CASE WHEN cd.date_validites = '2100-01-01' THEN '1800-01-01' ELSE  cd.date_validites END, cd.n_point, m.mail, m.motdepasse, m.no_membre ");
                    req.Append("FROM membre AS m ");
                    req.Append("LEFT JOIN familleclient AS fc ON(fc.no_familleclient = m.no_familleclient) ");
                    req.Append("LEFT JOIN adresses AS a ON(a.no_adresses = fc.no_adresses) ");
                    req.Append("LEFT JOIN ");
                    // Aggregates all cards of a member: the list of trimmed codes (missing codes
                    // become '0'), the earliest issue date, the earliest validity and the total
                    // points.
                    req.Append("(SELECT c.no_membre, array_accum(trim(both from COALESCE(co.code, '0'))) AS codes, Min(c.date_emit) AS date_creations,  Min(COALESCE(c.date_validite, '2100-01-01')) AS date_validites, SUM(c.n_point) AS n_point ");
                    req.Append("FROM carte AS c ");
                    req.Append("LEFT JOIN codecarte AS cc ON(c.no_carte = cc.no_carte) ");
                    req.Append("LEFT JOIN code AS co ON(cc.no_code = co.no_code) ");
                    req.Append("GROUP BY c.no_membre ");
                    req.Append(") AS cd ON(cd.no_membre = m.no_membre) ");
                    req.Append("LEFT JOIN pays AS p ON(p.no_pays = a.no_pays)");

                    var qry = new RepGestionSQL.SQLDirectReader(ctx.Pool, req.ToString());
                    qry.DatasTraitment += delegate(RepGestionSQL.SQLDirectReader Reader, RepGestionSQL.SQLReaderResult SqlDataResult)
                    {
                        while (SqlDataResult.DataReader.Read())
                        {
                            Reader.CancelCheck();
                            StringBuilder sValue = new StringBuilder();

                            object[] dr = new object[SqlDataResult.DataReader.FieldCount];
                            SqlDataResult.DataReader.GetValues(dr);
                            // Writes every column except the last three, each wrapped in double
                            // quotes and followed by ';'. A null column becomes "" so the column
                            // positions stay aligned.
                            for (int y = 0; y < SqlDataResult.DataReader.FieldCount - 3; y++)
                            {
                                sValue.Append("\"");
                                if (!SqlDataResult.DataReader.IsDBNull(y))
                                    sValue.Append(SqlDataResult.DataReader.GetString(y));
                                sValue.Append("\";");
                            }
                            // Vérification de l'email de l'utilisateur
                            string mail = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("mail"));
                            string mdp = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("motdepasse"));

                            // A member with an empty email gets an address built from a card code
                            // and the password "0000". The same values are written to the CSV row
                            // and queued for write-back.
                            if (mail == "")
                            {
                                string[] codescarte = SqlDataResult.DataReader.IsDBNull(SqlDataResult.DataReader.GetOrdinal("codes"))
                                    ? new string[0]
                                    : SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("codes")).Split(',');
                                string codecarte = "";
                                foreach (string cod in codescarte)
                                    if (cod.Trim().PadLeft(13, '0').Substring(0, TacheRalvemexImportClient._CodeDeb.Length) == TacheRalvemexImportClient._CodeDeb)
                                    {
                                        codecarte = cod;
                                        break;
                                    }
                                // The generated address uses the chosen card code as its local
                                // part.
                                mail = string.Format("{0}@fidelite.example", codecarte);
                                mdp = "0000";
                                string sNoMembre = SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("no_membre"));
                                // Duplicate rows for a member keep the address from the first row.
                                if (dicmail.ContainsKey(sNoMembre) == false)
                                    dicmail.Add(
                                        SqlDataResult.DataReader.GetString(SqlDataResult.DataReader.GetOrdinal("no_membre")), mail);
                            }

                            // Email and password always close the member row, after the other
                            // columns, whether they were read or generated.
                            sValue.Append("\"");
                            sValue.Append(mail);
                            sValue.Append("\";");

                            sValue.Append("\"");
                            sValue.Append(mdp);
                            sValue.Append("\";");
                            
                            flux.WriteLine(sValue.ToString());
                        }
                    };
                    qry.Execute(ctx.ProgressTraitment);

                    RepGestionBase.Replication.Operation op = new RepGestionBase.Replication.Operation();
                    // Each generated address becomes one update of the membre row keyed by member
                    // number, setting mail and the password "0000".
                    foreach (KeyValuePair<string, string> vp in dicmail)
                    {
                        RepGestionBase.Replication.InstructionUpdate u = new RepGestionBase.Replication.InstructionUpdate
                            ("membre",
                            new RepGestionBase.Replication.Field[] {
                                new RepGestionBase.Replication.Field("mail", vp.Value),
                                new RepGestionBase.Replication.Field("motdepasse", "0000") }, vp.Key);
                        op.Instructions.Add(u);
                    }
                    // These updates are sent in a single operation, unlike the chunked voucher
                    // writes above.
                    if (op.Instructions.Count > 0)
                        op.TraitementOperation(ctx, null, RepGestionBase.Replication.RepJob.OperationWay.DefinedServices);

                    StringBuilder req2 = new StringBuilder();
                    // Voucher rows start with the literal '2' so they can be told apart from
                    // member rows in the same file. The last column holds the member's card codes
                    // joined by commas.
                    req2.Append("SELECT '2', b.date_emis, b.date_retour, b.montant, b.n_retour, b.libelle, date_validite, b.quarantaine, c.code, array_to_string(cd.codes, ',') ");
                    req2.Append("FROM bon AS b ");
                    req2.Append("LEFT JOIN code AS c ON(c.no_code = b.no_code) ");
                    req2.Append("LEFT JOIN membre AS m ON(m.no_membre = b.no_membre) ");
                    req2.Append("LEFT JOIN ");
                    req2.Append("(SELECT c.no_membre, array_accum(trim(both from COALESCE(co.code, '0'))) AS codes ");
                    req2.Append("FROM carte AS c ");
                    req2.Append("LEFT JOIN codecarte AS cc ON(c.no_carte = cc.no_carte) ");
                    req2.Append("LEFT JOIN code AS co ON(cc.no_code = co.no_code) ");
                    req2.Append("GROUP BY c.no_membre ");
                    req2.Append(") AS cd ON(cd.no_membre = m.no_membre) ");
                    // Only vouchers whose trimmed code is "98" followed by ten characters are
                    // exported.
                    req2.Append("WHERE trim(both from c.code) like '98__________'");
                    var qry2 = new RepGestionSQL.SQLDirectReader(ctx.Pool, req2.ToString());
                    qry2.DatasTraitment += delegate(RepGestionSQL.SQLDirectReader Reader, RepGestionSQL.SQLReaderResult SqlDataResult)
                    {
                        while (SqlDataResult.DataReader.Read())
                        {
                            Reader.CancelCheck();
                            StringBuilder sValue = new StringBuilder();

                            object[] dr = new object[SqlDataResult.DataReader.FieldCount];
                            SqlDataResult.DataReader.GetValues(dr);
                            // Unlike member rows, every column of a voucher row goes to the file
                            // in the same quoted, semicolon-terminated form.
                            for (int y = 0; y < SqlDataResult.DataReader.FieldCount; y++)
                            {
                                sValue.Append("\"");
                                if (!SqlDataResult.DataReader.IsDBNull(y))
                                    sValue.Append(SqlDataResult.DataReader.GetString(y));
                                sValue.Append("\";");
                            }
                            flux.WriteLine(sValue.ToString());
                        }
                    };
                    qry2.Execute(ctx.ProgressTraitment);
                }
                finally
                {
                     // Closing flushes the buffered rows before the file is attached.
                     flux.Close();
                }

                // The temp file is registered for deletion and attachment only after it has been
                // written and closed.
                listFileTemp.Add(fileTemp);
                listFileName.Add(filename + ".Csv");

                // HTML body of the notification: greeting, reason for receipt, notice that the CSV
                // is attached, and signature, with each text translated.
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("<p class=\"hello\">");
                    sb.AppendLine(LoadResources.LoadPack.Translate("Bonjour,"));
                    sb.AppendLine("</p>");
                    sb.AppendLine("<p>");
                    sb.AppendLine(LoadResources.LoadPack.StringFormat("Vous recevez ce message car vous êtes marqué comme étant le destinataire d'une tâche automatisée {0} consistant à produire un export de données.", LoadResources.LoadPack.ProductName));
                    sb.AppendLine("</p>");
                    sb.AppendLine("<p>");
                    sb.AppendLine(LoadResources.LoadPack.Translate("Cette exportation étant terminée, vous en trouverez, jointe à ce message électronique, une copie au format CSV."));
                    sb.AppendLine("</p>");
                    sb.AppendLine("<p class=\"sign\">");
                    sb.AppendLine(LoadResources.LoadPack.Translate("Le robot de tâches automatisées."));
                    sb.AppendLine("</p>");

                // An empty configured subject falls back to a translated default.
                string sujet = _Configuration.EmailSubject;
                if (sujet== string.Empty)
                    sujet = LoadResources.LoadPack.Translate("Exportation de données Polaris terminée");

                // Sends the single CSV to the configured URL and email address with the configured
                // compression flag; the file arrays keep path and attachment name paired by index.
                SendFiles(ctx, _Configuration.URL, _Configuration.EmailAddress, CronTacheBase.NoProfil, "", sujet, sb.ToString(), listFileTemp.ToArray(), listFileName.ToArray(), _Configuration.Compression, false);
            }
            finally
            {
                // Runs whether sending succeeded or not, so the temp file does not outlive the run
                // once it has been registered.
                foreach (string file in listFileTemp)
                    File.Delete(file);
            }
        }
    }

    /// <summary>
    /// Paramètres de l'exportation des clients
    /// </summary>
    public class CronArgsRalvemexClient : SerializableXml<CronArgsRalvemexClient>
    {
        /// <summary>
        /// Passed to SendFiles to choose whether the attachments are compressed; false by default.
        /// </summary>
        public bool Compression;

        /// <summary>
        /// Destination given to SendFiles together with EmailAddress; it is created with the
        /// object, so it is never null on a new instance.
        /// </summary>
        public VNWURL URL = new VNWURL();

        /// <summary>
        /// Email destinataire du compte rendu de traitement
        /// </summary>
        public string EmailAddress = "";

        /// <summary>
        /// Libellé du message à envoyer
        /// </summary>
        public string EmailSubject = "";
    }
}
