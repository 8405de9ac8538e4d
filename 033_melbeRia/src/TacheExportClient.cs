/*
 * Runs as a scheduled job that first merges duplicate member records and then exports recently
 * changed, card-holding members to a semicolon-separated file sent by mail. Run calls FusionIci
 * twice, once with members grouped by mail and once grouped by tel1. Each group is merged pair by
 * pair through the replicator, LogClient writes every pair to a daily log, and failures are
 * gathered in the erreur buffer. Run then builds one large query that uses ReadDate for the
 * last-change timestamp, streams its rows into a temporary file, sends that file with SendFiles
 * and deletes it. The _build helpers flatten the per-card arrays into comma-joined fields, and
 * erreur decides whether the run ends in error.
 */
namespace melbeRia
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using LoadResources;
    using NetworkLayer.Comm;
    using NetworkLayer.Utilitaires;
    using Npgsql;
    using norteRo.Metier;
    using norroZo.Utilitaire;
    using RepCommon;
    using RepGestionBase;
    using RepGestionSQL;
    using TemplateObjet;

    /// <summary>
    /// Job settings serialized as XML: where and to whom the export is sent, the mail subject, and
    /// the card code prefixes that select which cards are exported.
    /// </summary>
    public class CronArgsExportClient : SerializableXml<CronArgsExportClient>
    {
        /// <summary>
        /// Destination handed unchanged to SendFiles together with EmailAddress.
        /// </summary>
        public VNWURL URL = new VNWURL();
        public string EmailAddress = "";
        public string EmailSubject = "";
        /// <summary>
        /// Semicolon-separated list of prefixes compared with the start of c.code. Blanks around
        /// each entry are trimmed and empty entries are ignored, so "AB; 12 ;" gives two prefixes;
        /// the default holds a single prefix.
        /// </summary>
        public string EncodageSupport = "9999";
    }

    /// <summary>
    /// Scheduled task whose settings reach it as _Configuration; the base class supplies
    /// LastExecution, NoProfil and SendFiles, which Run relies on.
    /// </summary>
    public class TacheExportClient : CronTacheWithArgs<CronArgsExportClient>
    {
        /// <summary>
        /// Collects the text of every exception raised while merging a pair in FusionIci; Run turns
        /// a non-empty buffer into an error result, and the export has still been sent by then.
        /// </summary>
        private StringBuilder erreur = new StringBuilder();

        public TacheExportClient()
        {

        }

        /// <summary>
        /// Builds a correlated scalar subquery giving the latest t_lastmaj among the member row,
        /// its addresses, its cards and its family row, keyed on the outer alias m, so it only
        /// works inside a query that names membre as m. Run and LogClient insert it as a selected
        /// column, and Run also uses it as a date filter and repeats it in GROUP BY. Each call
        /// returns a fresh builder, so appending to one copy never changes another caller's query.
        /// </summary>
        public static StringBuilder ReadDate()
        {
            StringBuilder SQLBuilder = new StringBuilder();

            SQLBuilder.Append("(SELECT MAX(datemodif.t_lastmaj) ");
            SQLBuilder.Append("FROM ");
            SQLBuilder.Append("(");
            SQLBuilder.Append("SELECT t_lastmaj FROM membre WHERE no_membre = m.no_membre ");
            // UNION merges the four t_lastmaj lists into one set before MAX picks the newest
            // value.
            SQLBuilder.Append("UNION ");
            SQLBuilder.Append("SELECT t_lastmaj FROM adresses WHERE no_membre = m.no_membre ");
            SQLBuilder.Append("UNION ");
            SQLBuilder.Append("SELECT t_lastmaj FROM carte WHERE no_membre = m.no_membre ");
            SQLBuilder.Append("UNION ");
            SQLBuilder.Append("SELECT t_lastmaj FROM familleclient WHERE no_familleclient  = m.no_familleclient ");
            SQLBuilder.Append(") As datemodif ) ");

            return SQLBuilder;
        }

        protected override void Run(ContexteReplicateur ctx, CronTacheRunOutArgs OutArgs)
        {            
            // Window start: on the first run every member qualifies; afterwards the window reopens
            // three days before the previous execution, so a run following one on the 10th picks
            // up changes since the 7th and rows near the boundary are sent again rather than
            // missed.
            DateTime DepartDate = this.LastExecution == DateTime.MinValue ? DateTime.MinValue : this.LastExecution.AddDays(-3); // premier passage : tout
            OutArgs.IsError = false;
            // Temporary files created by this run; the finally block below deletes each one,
            // whether sending succeeds or fails.
            List<string> files = new List<string>();

            try
            {
                // Attachment names shown to the recipient, kept at the same index as the matching
                // temporary path in files.
                List<string> TrueFileName = new List<string>();
                #region Fusion sur lastname
                // Groups members by mail, keeping only mails that contain '@' followed later by
                // '.', differ from one excluded literal and belong to members not in quarantine;
                // HAVING count(*) > 1 keeps only mails shared by two or more members, and
                // array_accum gathers their no_membre values.
                StringBuilder build = new StringBuilder();
                build.Append("SELECT array_accum(no_membre), mail ");
                build.Append("FROM (");
                build.Append("SELECT no_membre, mail ");
                build.Append("FROM membre As m ");
                build.Append("LEFT JOIN familleclient As fc USING(no_familleclient) ");
                build.Append("WHERE mail like '%@%.%' and mail <> 'non@non.fr' AND m.quarantaine = 0 ");
                // The inner ORDER BY sorts by date_create descending before aggregation; FusionIci
                // pairs neighbouring elements of each array, labelling the later one "De" and the
                // earlier one "Vers", so this order decides which member is merged into which.
                build.Append("ORDER BY date_create desc");
                build.Append(") as private ");
                build.Append("GROUP BY mail ");
                build.Append("HAVING count(*) > 1");
                // Every merge for the mail groups is dispatched here, before the phone grouping is
                // queried.
                this.FusionIci(ctx, build.ToString());

                #endregion

                #region Fusion sur tel1
                // Same grouping on tel1, limited to numbers longer than nine characters so that
                // short or partial numbers do not join unrelated members.
                build = new StringBuilder();
                build.Append("SELECT array_accum(no_membre), tel1 ");
                build.Append("FROM (");
                build.Append("SELECT no_membre, tel1 ");
                build.Append("FROM membre As m ");
                build.Append("LEFT JOIN familleclient As fc USING(no_familleclient) ");
                build.Append("WHERE length(m.tel1) > 9 AND m.quarantaine = 0 ");
                build.Append("ORDER BY date_create desc");
                build.Append(") as private ");
                build.Append("GROUP BY tel1 ");
                build.Append("HAVING count(*) > 1");
                this.FusionIci(ctx, build.ToString());
                #endregion
         
                // Shared subquery text, inserted three times below: as the last selected column
                // (index 38), in the date filter and in GROUP BY.
                StringBuilder SQLDate = TacheExportClient.ReadDate();       
                StringBuilder SQLRequest = new StringBuilder();

                #region Requaetes SQL
                // Column order matters: the row callback reads indexes 0 to 38 by position (0 to
                // 20 member, 21 to 28 address, 29 family date, 33 to 37 card arrays, 38 last
                // change), so any added or moved column must be mirrored there and in LogClient.
                SQLRequest.Append("SELECT m.ident, m.nom, m.prenom, m.tel1, m.tel2, m.sexe, ");
                SQLRequest.Append("m.jj1, m.jj2, m.jj3, m.mm1, m.mm2, m.mm3, m.aa1, m.aa2, m.aa3, ");
                SQLRequest.Append("m.crit1, m.crit2, m.crit3, m.mail, m.motdepasse, m.flag & 1, ");
                SQLRequest.Append("ad.adresse1, ad.adresse2, ad.adresse3, ad.code_postal, ad.ville, ad.tel1, ad.fax, ad.no_pays, ");
                // The three constant columns hold places 30 to 32; the callback never reads them
                // and writes three empty fields in their place.
                SQLRequest.Append("fc.date_create, '', 0, '', ");
                // A null validity date is replaced by the Npgsql epoch date so the array always
                // carries a date; _builddate later writes %nil% for any value equal to that epoch.
                SQLRequest.AppendFormat("array_accum(COALESCE(ca.date_validite, '{0}' :: date)), array_accum(ca.date_emit), array_accum(ca.p_rem), array_accum(c.code), array_accum(no_carte), ", NpgsqlTypes.NpgsqlDate.Epoch.ToString());
                SQLRequest.Append(SQLDate);
                SQLRequest.Append("FROM membre As m ");
                SQLRequest.Append("LEFT JOIN carte AS ca USING(no_membre) ");
                SQLRequest.Append("LEFT JOIN familleclient AS fc USING(no_familleclient) ");
                SQLRequest.Append("LEFT JOIN adresses AS ad USING(no_adresses) ");
                SQLRequest.Append("LEFT JOIN codecarte AS cc USING(no_carte) ");
                SQLRequest.Append("LEFT JOIN code AS c USING(no_code) ");
                // The test ca.no_carte is not null drops members without a card despite the LEFT
                // JOIN, and both the member and the card must be out of quarantine; the
                // parenthesis opened here is closed after the prefix loop.
                SQLRequest.Append("WHERE m.no_membre is not null and ca.no_carte is not null and m.quarantaine = 0 AND ca.quarantaine = 0 AND ( ");

                // cpt counts the prefixes written so far, so OR is placed only between two
                // conditions.
                int cpt = 0;
                foreach (string code in this._Configuration.EncodageSupport.Split(';'))
                {
                    string temp = code.Trim();

                    if (temp.Length > 0)
                    {
                        if(cpt > 0)
                        {
                            SQLRequest.AppendFormat(" OR ");
                        }

                        // Each prefix becomes a test on the first characters of c.code, using its
                        // own length as the substring length: "AB" gives SUBSTRING(c.code FROM 1
                        // FOR 2) = 'AB'. Single quotes are doubled so a quote in the setting stays
                        // inside the literal.
                        SQLRequest.AppendFormat("SUBSTRING(c.code FROM 1 FOR {1}) = '{0}'", temp.Replace("'", "''"), temp.Length);
                        cpt++;
                    }
                }

                SQLRequest.Append(") ");
                SQLRequest.Append("AND ");
                SQLRequest.Append(SQLDate);
                // Keeps only members whose latest change across the four tables is on or after
                // DepartDate.
                SQLRequest.AppendFormat(">= '{0}'", StringSQL.FormatSQLDate(DepartDate));
                // Every non-aggregated column plus the subquery is grouped on, so the card rows of
                // one member collapse into a single row with card data gathered in arrays.
                SQLRequest.Append("GROUP BY m.ident, m.nom, m.prenom, m.tel1, m.tel2, m.sexe, ");
                SQLRequest.Append("m.jj1, m.jj2, m.jj3, m.mm1, m.mm2, m.mm3, m.aa1, m.aa2, m.aa3, m.mail, m.motdepasse,");
                SQLRequest.Append("m.flag & 1, m.crit1, m.crit2, m.crit3, m.mail, m.motdepasse, ad.adresse1, ad.adresse2, ad.adresse3, ad.code_postal, ad.ville, ad.tel1, ad.fax, ad.no_pays, fc.date_create, ");
                SQLRequest.Append(SQLDate);
                // Drops a member when the largest p_rem among its selected cards is zero or below.
                SQLRequest.Append("HAVING max(ca.p_rem) > 0 ");
                #endregion                

                // Temporary path from the daemon; the name the recipient sees is set separately in
                // TrueFileName.
                string tmpFilename = ctx.RepEnvironment.Daemon.GetNewTmpFilename();

                SQLDirectReader read = new SQLDirectReader(ctx.Pool, SQLRequest.ToString());
                read.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
                {
                    // The writer is opened inside the callback, overwriting any existing file, and
                    // closed in finally even if reading stops through CancelCheck or a failed
                    // read.
                    StreamWriter file = new StreamWriter(tmpFilename, false, Encoding.UTF8);
                    try
                    {
                        
                        while (SqlDataResult.DataReader.Read())
                        {
                            // Checked once per row, so a cancelled job stops between two rows.
                            Reader.CancelCheck();
                            StringBuilder cvs = new StringBuilder();
                            // Free-text fields have ';' turned into ',' so the separator stays
                            // unambiguous; fields copied unchanged (indexes 5 to 17, 20 and 28)
                            // are written as the database returns them.
                            cvs.Append(SqlDataResult.DataReader.GetString(0).Replace(';', ','));
                            cvs.Append(";");
                            cvs.Append(SqlDataResult.DataReader.GetString(1).Replace(';', ','));
                            cvs.Append(";");
                            cvs.Append(SqlDataResult.DataReader.GetString(2).Replace(';', ','));
                            cvs.Append(";");
                            cvs.Append(SqlDataResult.DataReader.GetString(3).Replace(';', ','));
                            cvs.Append(";");
                            cvs.Append(SqlDataResult.DataReader.GetString(4).Replace(';', ','));
                            cvs.Append(";");
                            cvs.Append(SqlDataResult.DataReader.GetString(5));
                            cvs.Append(";");
                            cvs.Append(SqlDataResult.DataReader.GetString(6));
                            cvs.Append(";");
                            cvs.Append(SqlDataResult.DataReader.GetString(7));
                            cvs.Append(";");
                            cvs.Append(SqlDataResult.DataReader.GetString(8));
                            cvs.Append(";");
                            cvs.Append(SqlDataResult.DataReader.GetString(9));
                            cvs.Append(";");
                            cvs.Append(SqlDataResult.DataReader.GetString(10));
                            cvs.Append(";");
                            cvs.Append(SqlDataResult.DataReader.GetString(11)); 
                            cvs.Append(";");
                            cvs.Append(SqlDataResult.DataReader.GetString(12));
                            cvs.Append(";");
                            cvs.Append(SqlDataResult.DataReader.GetString(13));
                            cvs.Append(";");
                            cvs.Append(SqlDataResult.DataReader.GetString(14));
                            cvs.Append(";");
                            cvs.Append(SqlDataResult.DataReader.GetString(15));
                            cvs.Append(";");
                            cvs.Append(SqlDataResult.DataReader.GetString(16));
                            cvs.Append(";");
                            cvs.Append(SqlDataResult.DataReader.GetString(17));
                            cvs.Append(";");
                            cvs.Append(SqlDataResult.DataReader.GetString(18).Replace(';', ','));
                            cvs.Append(";");
                            cvs.Append(SqlDataResult.DataReader.GetString(19).Replace(';', ','));
                            cvs.Append(";");
                            cvs.Append(SqlDataResult.DataReader.GetString(20));
                            cvs.Append(";");
                            cvs.Append(SqlDataResult.DataReader.GetString(21).Replace(';', ','));
                            cvs.Append(";");
                            cvs.Append(SqlDataResult.DataReader.GetString(22).Replace(';', ','));
                            cvs.Append(";");
                            cvs.Append(SqlDataResult.DataReader.GetString(23).Replace(';', ','));
                            cvs.Append(";");
                            cvs.Append(SqlDataResult.DataReader.GetString(24).Replace(';', ','));
                            cvs.Append(";");
                            cvs.Append(SqlDataResult.DataReader.GetString(25).Replace(';', ','));
                            cvs.Append(";");
                            cvs.Append(SqlDataResult.DataReader.GetString(26).Replace(';', ','));
                            cvs.Append(";");
                            cvs.Append(SqlDataResult.DataReader.GetString(27).Replace(';', ','));
                            cvs.Append(";"); 
                            cvs.Append(SqlDataResult.DataReader.GetString(28));
                            cvs.Append(";");
                            // Index 29 is written as a date only; ";;;;" ends it and adds three
                            // empty fields for constant columns 30 to 32, so the card arrays start
                            // in the 34th field.
                            cvs.Append(StringSQL.FormatSQLDate(SqlDataResult.DataReader.GetDateTime(29)));
                            cvs.Append(";;;;");
                            // Each card array becomes one field whose items are joined by commas;
                            // a member with two cards gets two dates separated by a comma here.
                            cvs.Append(this._builddate((NpgsqlTypes.NpgsqlDate[])SqlDataResult.DataReader.GetValue(33)));
                            cvs.Append(";");
                            cvs.Append(this._builddate((NpgsqlTypes.NpgsqlDate[])SqlDataResult.DataReader.GetValue(34)));
                            cvs.Append(";");
                            cvs.Append(this._builddecimal((decimal[])SqlDataResult.DataReader.GetValue(35)));
                            cvs.Append(";");
                            cvs.Append(this._buildstring((string[])SqlDataResult.DataReader.GetValue(36)));
                            cvs.Append(";");
                            cvs.Append(this._buildlong((long[])SqlDataResult.DataReader.GetValue(37)));
                            cvs.Append(";");
                            // Index 38 is the latest change from ReadDate, written with its time
                            // of day.
                            cvs.Append(StringSQL.FormatSQLDateTime(SqlDataResult.DataReader.GetDateTime(38)));
                            file.WriteLine(cvs.ToString());
                        }
                        
                    }
                    finally
                    {
                        file.Close();
                    }
                };

                // Execute runs the query and invokes the callback; the temporary path is recorded
                // only after it returns.
                read.Execute(ctx.ProgressTraitment);
                files.Add(tmpFilename);
                // The attachment name carries the licence id, so licence 42 gives
                // ClientPrivate42.Txt.
                TrueFileName.Add(string.Format("ClientPrivate{0}.Txt", ctx.RepEnvironment.Daemon.Environment.LicenceID));

                #region Mail      

                // HTML body built from translated paragraphs; the classes hello and sign mark the
                // greeting and the signature.
                StringBuilder mail = new StringBuilder();
                mail.AppendLine("<p class=\"hello\">");
                mail.AppendLine(LoadPack.Translate("Bonjour,"));
                mail.AppendLine("</p>");
                mail.AppendLine("<p>");
                mail.AppendLine(LoadPack.StringFormat("Vous recevez ce message car vous êtes marqué comme étant le destinataire d'une tâche automatisée {0} consistant à produire un export de données.", LoadPack.ProductName));
                mail.AppendLine("</p>");
                mail.AppendLine("<p>");
                mail.AppendLine(LoadPack.Translate("Cette exportation étant terminée, vous en trouverez, jointe à ce message électronique, une copie au format CSV."));
                mail.AppendLine("</p>");
                mail.AppendLine("<p class=\"sign\">");
                mail.AppendLine(LoadPack.Translate("Le robot de tâches automatisées."));
                mail.AppendLine("</p>");

                string Sujet = this._Configuration.EmailSubject;

                // An empty subject setting falls back to a translated default subject.
                if (Sujet == String.Empty)
                    Sujet = LoadPack.Translate("Exportation de données Polaris terminée");

                // files and TrueFileName are passed as parallel arrays, pairing each temporary
                // path with its shown name.
                this.SendFiles(ctx, this._Configuration.URL, this._Configuration.EmailAddress, this.NoProfil, "", Sujet, mail.ToString(), files.ToArray(), TrueFileName.ToArray(), true, true);

                #endregion

            }
            finally
            {
                // Removes each recorded temporary file after sending or after a failure.
                foreach (string file in files)
                {
                    File.Delete(file);
                }
            }


            // Only merge failures collected by FusionIci are reported here; exceptions from the
            // export itself propagate out of Run.
            if (this.erreur.Length > 0)
            {
                OutArgs.IsError = true;
                OutArgs.Message = this.erreur.ToString();
            }
        }

        /// <summary>
        /// Runs a grouping query whose first column is an array of no_membre, then merges each
        /// group as a chain of pairs. For a group [A, B, C] it merges C with B, then B with A,
        /// logging both members before each call; a group of one element produces no pair.
        /// </summary>
        private void FusionIci(ContexteReplicateur contexte, string query)
        {
            // One FusionClient3 instance builds every merge requested by this query.
            FusionClient3 fusion = new FusionClient3();
            SQLDirectReader read = new SQLDirectReader(contexte.Pool, query);
            read.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
            {
                // Groups are read completely before merging begins, so the merges and the
                // LogClient queries they trigger run after the grouping result has been consumed.
                List<long[]> entry = new List<long[]>();
                while (SqlDataResult.DataReader.Read())
                {
                    Reader.CancelCheck();
                    long[] nomembres = (long[])SqlDataResult.DataReader.GetValue(0);                   
                    entry.Add(nomembres);
                }

                // The log lives in LogClient under ZonePath and is named client_ plus today's
                // date, opened in append mode, so all runs on the same day write to one file.
                Directory.CreateDirectory(Path.Combine(contexte.RepEnvironment.Daemon.Config.ZonePath, "LogClient"));
                StreamWriter Log = new StreamWriter(Path.Combine(Path.Combine(contexte.RepEnvironment.Daemon.Config.ZonePath, "LogClient"), "client_" + StringSQL.FormatSQLDate(DateTime.Now)), true, Encoding.UTF8);
                
                try
                {
                    foreach (long[] liste in entry.ToArray())
                    {
                        // Walks backwards so element i is paired with i-1; the loop stops at 1
                        // because element 0 has no predecessor.
                        for (int i = liste.Length - 1; i > 0; i--)
                        {
                            this.LogClient(contexte, Log, Convert.ToInt64(liste[i]), "De");
                            this.LogClient(contexte, Log, Convert.ToInt64(liste[i - 1]), "Vers");
                            // A failing pair is recorded in erreur and the loop goes on with the
                            // next pair, so one bad merge does not stop the others.
                            try
                            {
                                // The earlier array element is passed first and the later one
                                // second; the resulting job goes to the replicator at normal
                                // priority.
                                contexte.SendToReplicateur(fusion.FusionUnClient(contexte, Convert.ToInt64(liste[i - 1]), Convert.ToInt64(liste[i])), RepCommon.Constantes.RepPriorities.Normal, RepCommon.Constantes.JobTypes.TRANS_META, new string[0], false);
                            }
                            catch (Exception e)
                            {
                                this.erreur.AppendLine(e.ToString());
                            }
                        }
                    }
                }
                finally
                {
                    Log.Close();
                }                                
            };

            read.Execute(contexte.ProgressTraitment);
        }

        /// <summary>
        /// Writes one line per row describing member no_membre to flux, prefixed with info ("De" or
        /// "Vers"), using the export's column layout but without the quarantine, prefix, date and
        /// p_rem filters. A member with no card matches no row and produces no line.
        /// </summary>
        private void LogClient(ContexteReplicateur ctx, StreamWriter flux, long no_membre, string info)
        {
            StringBuilder SQLRequest = new StringBuilder();
            StringBuilder SQLDate = TacheExportClient.ReadDate();       

            #region Requaetes SQL

            SQLRequest.Append("SELECT m.ident, m.nom, m.prenom, m.tel1, m.tel2, m.sexe, ");
            SQLRequest.Append("m.jj1, m.jj2, m.jj3, m.mm1, m.mm2, m.mm3, m.aa1, m.aa2, m.aa3, ");
            SQLRequest.Append("m.crit1, m.crit2, m.crit3, m.mail, m.motdepasse, m.flag & 1, ");
            SQLRequest.Append("ad.adresse1, ad.adresse2, ad.adresse3, ad.code_postal, ad.ville, ad.tel1, ad.fax, ad.no_pays, ");
            // Three empty-string placeholders fill indexes 30 to 32 and are skipped again by
            // ";;;;".
            SQLRequest.Append("fc.date_create, '', '', '', ");
            SQLRequest.AppendFormat("array_accum(COALESCE(ca.date_validite, '{0}' :: date)), array_accum(ca.date_emit), array_accum(ca.p_rem), array_accum(c.code), array_accum(no_carte), ", NpgsqlTypes.NpgsqlDate.Epoch.ToString());
            SQLRequest.Append(SQLDate);
            SQLRequest.Append("FROM membre As m ");
            SQLRequest.Append("LEFT JOIN carte AS ca USING(no_membre) ");
            SQLRequest.Append("LEFT JOIN familleclient AS fc USING(no_familleclient) ");
            SQLRequest.Append("LEFT JOIN adresses AS ad USING(no_adresses) ");
            SQLRequest.Append("LEFT JOIN codecarte AS cc USING(no_carte) ");
            SQLRequest.Append("LEFT JOIN code AS c USING(no_code) ");
            // no_membre is a long, so formatting it into the text yields only digits.
            SQLRequest.AppendFormat("WHERE m.no_membre is not null and ca.no_carte is not null AND m.no_membre = {0}", no_membre);
            SQLRequest.Append("GROUP BY m.ident, m.nom, m.prenom, m.tel1, m.tel2, m.sexe, ");
            SQLRequest.Append("m.jj1, m.jj2, m.jj3, m.mm1, m.mm2, m.mm3, m.aa1, m.aa2, m.aa3, m.mail, m.motdepasse,");
            SQLRequest.Append("m.flag & 1, m.crit1, m.crit2, m.crit3, m.mail, m.motdepasse, ad.adresse1, ad.adresse2, ad.adresse3, ad.code_postal, ad.ville, ad.tel1, ad.fax, ad.no_pays, fc.date_create, ");
            SQLRequest.Append(SQLDate);

            Directory.CreateDirectory(Path.Combine(ctx.RepEnvironment.Daemon.Config.ZonePath, "LogClient"));

            #endregion

            SQLDirectReader read = new SQLDirectReader(ctx.Pool, SQLRequest.ToString());
            read.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
            {
                while (SqlDataResult.DataReader.Read())
                {
                    Reader.CancelCheck();
                    StringBuilder cvs = new StringBuilder();
                    // The tag comes first, shifting every column one field to the right compared
                    // with the export file.
                    cvs.Append(info);
                    cvs.Append(";");
                    cvs.Append(SqlDataResult.DataReader.GetString(0).Replace(';', ','));
                    cvs.Append(";");
                    cvs.Append(SqlDataResult.DataReader.GetString(1).Replace(';', ','));
                    cvs.Append(";");
                    cvs.Append(SqlDataResult.DataReader.GetString(2).Replace(';', ','));
                    cvs.Append(";");
                    cvs.Append(SqlDataResult.DataReader.GetString(3).Replace(';', ','));
                    cvs.Append(";");
                    cvs.Append(SqlDataResult.DataReader.GetString(4).Replace(';', ','));
                    cvs.Append(";");
                    cvs.Append(SqlDataResult.DataReader.GetString(5));
                    cvs.Append(";");
                    cvs.Append(SqlDataResult.DataReader.GetString(6));
                    cvs.Append(";");
                    cvs.Append(SqlDataResult.DataReader.GetString(7));
                    cvs.Append(";");
                    cvs.Append(SqlDataResult.DataReader.GetString(8));
                    cvs.Append(";");
                    cvs.Append(SqlDataResult.DataReader.GetString(9));
                    cvs.Append(";");
                    cvs.Append(SqlDataResult.DataReader.GetString(10));
                    cvs.Append(";");
                    cvs.Append(SqlDataResult.DataReader.GetString(11));
                    cvs.Append(";");
                    cvs.Append(SqlDataResult.DataReader.GetString(12));
                    cvs.Append(";");
                    cvs.Append(SqlDataResult.DataReader.GetString(13));
                    cvs.Append(";");
                    cvs.Append(SqlDataResult.DataReader.GetString(14));
                    cvs.Append(";");
                    cvs.Append(SqlDataResult.DataReader.GetString(15));
                    cvs.Append(";");
                    cvs.Append(SqlDataResult.DataReader.GetString(16));
                    cvs.Append(";");
                    cvs.Append(SqlDataResult.DataReader.GetString(17));
                    cvs.Append(";");
                    cvs.Append(SqlDataResult.DataReader.GetString(18).Replace(';', ','));
                    cvs.Append(";");
                    cvs.Append(SqlDataResult.DataReader.GetString(19).Replace(';', ','));
                    cvs.Append(";");
                    cvs.Append(SqlDataResult.DataReader.GetString(20));
                    cvs.Append(";");
                    cvs.Append(SqlDataResult.DataReader.GetString(21).Replace(';', ','));
                    cvs.Append(";");
                    cvs.Append(SqlDataResult.DataReader.GetString(22).Replace(';', ','));
                    cvs.Append(";");
                    cvs.Append(SqlDataResult.DataReader.GetString(23).Replace(';', ','));
                    cvs.Append(";");
                    cvs.Append(SqlDataResult.DataReader.GetString(24).Replace(';', ','));
                    cvs.Append(";");
                    cvs.Append(SqlDataResult.DataReader.GetString(25).Replace(';', ','));
                    cvs.Append(";");
                    cvs.Append(SqlDataResult.DataReader.GetString(26).Replace(';', ','));
                    cvs.Append(";");
                    cvs.Append(SqlDataResult.DataReader.GetString(27).Replace(';', ','));
                    cvs.Append(";");
                    cvs.Append(SqlDataResult.DataReader.GetString(28));
                    cvs.Append(";");
                    cvs.Append(StringSQL.FormatSQLDate(SqlDataResult.DataReader.GetDateTime(29)));
                    cvs.Append(";;;;");
                    cvs.Append(this._builddate((NpgsqlTypes.NpgsqlDate[])SqlDataResult.DataReader.GetValue(33)));
                    cvs.Append(";");
                    cvs.Append(this._builddate((NpgsqlTypes.NpgsqlDate[])SqlDataResult.DataReader.GetValue(34)));
                    cvs.Append(";");
                    cvs.Append(this._builddecimal((decimal[])SqlDataResult.DataReader.GetValue(35)));
                    cvs.Append(";");
                    cvs.Append(this._buildstring((string[])SqlDataResult.DataReader.GetValue(36)));
                    cvs.Append(";");
                    cvs.Append(this._buildlong((long[])SqlDataResult.DataReader.GetValue(37)));
                    cvs.Append(";");
                    cvs.Append(StringSQL.FormatSQLDateTime(SqlDataResult.DataReader.GetDateTime(38)));
                    // flux belongs to FusionIci, which opened it and closes it after all pairs are
                    // handled.
                    flux.WriteLine(cvs.ToString());
                }
            };

            read.Execute(ctx.ProgressTraitment);
        }

        /// <summary>
        /// Joins dates with commas in array order, writing %nil% for any date whose text equals
        /// that of the Npgsql epoch, the value the queries substitute for a missing validity date.
        /// An empty array gives an empty builder.
        /// </summary>
        private StringBuilder _builddate(NpgsqlTypes.NpgsqlDate[] TDate)
        {
            StringBuilder build = new StringBuilder();
            int cpt = 0;
            foreach (NpgsqlTypes.NpgsqlDate date in TDate)
            {
                if (cpt > 0)
                {
                    build.Append(',');
                }

                string chaine = date.ToString();

                if (!chaine.Equals(NpgsqlTypes.NpgsqlDate.Epoch.ToString()))
                {
                    build.Append(StringSQL.FormatSQLDate((DateTime)date));
                }
                else
                {
                    build.Append("%nil%");
                }

                cpt++;
            }

            return build;
        }

        /// <summary>
        /// Joins amounts formatted by FormatSQLDecimal with commas; an empty array gives empty
        /// text, and two amounts give two formatted values around one comma.
        /// </summary>
        private StringBuilder _builddecimal(Decimal[] TDecimal)
        {
            StringBuilder build = new StringBuilder();
            int cpt = 0;
            foreach (Decimal dec in TDecimal)
            {
                if (cpt > 0)
                {
                    build.Append(',');
                }
                build.Append(StringSQL.FormatSQLDecimal(Convert.ToDecimal(dec)));
                cpt++;
            }

            return build;
        }

        /// <summary>
        /// Joins card numbers in decimal with commas, so [12, 7] gives "12,7".
        /// </summary>
        private StringBuilder _buildlong(long[] TLong)
        {
            StringBuilder build = new StringBuilder();
            int cpt = 0;
            foreach (long lg in TLong)
            {
                if (cpt > 0)
                {
                    build.Append(',');
                }
                build.Append(Convert.ToInt64(lg).ToString());
                cpt++;
            }

            return build;
        }

        /// <summary>
        /// Joins the codes with commas exactly as they arrive; an empty array gives empty text.
        /// </summary>
        private StringBuilder _buildstring(string[] TString)
        {
            StringBuilder build = new StringBuilder();
            int cpt = 0;
            foreach (string str in TString)
            {
                if (cpt > 0)
                {
                    build.Append(',');
                }
                build.Append(str);
                cpt++;
            }

            return build;
        }
    }
}
