/*
 * Exports data for the logistics provider as fixed-width ASCII files. Run picks from the
 * configuration which of the article, transfer, supplier order and web customer order files to
 * produce, sends them all together and deletes the temporary copies. Each file goes through
 * _Fichier, which writes it to a temp path and derives its sent name from an advancing counter;
 * document files write their EOE, EOL and F records through _Documents. Every query runs through
 * _Lire, which binds the same store, site, start date and carrier parameters and checks for
 * cancellation on each row. _Zone shapes every text field. Fichiers and Noms grow in step, and
 * entry i of one is sent under entry i of the other.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using norroZo.Utilitaire;
using RepGestionBase;
using RepGestionSQL;
using TemplateObjet.ParamsControl;

namespace evleNex
{
    /// <summary>
    /// Exportation SED vers le logisticien : fichiers à largeur fixe, numérotés par les compteurs du plug-in
    /// (ralvemexcptarticle, ralvemexcptcde, ralvemexcpttra). Les documents (transferts ART/CDE/TRA) ont la
    /// disposition que relit TacheRalvemexImport sur les fichiers dx* de retour :
    /// EOE + société (5) + clé (20) + magasin (4) + destinataire ou transporteur (22) + date aaaammjj ;
    /// EOL + société (5) + clé (20) + n° de ligne (7) + code-barres (16) + quantité (9) ;
    /// F + nombre de lignes du fichier, celle-ci comprise (9).
    /// Les articles : ART + société (5) + code-barres (20) + modèle (20) + libellé (30) + taille (10) + prix en centimes (9).
    /// </summary>
    public class TacheRalvemex : CronTacheWithArgs<CronArgsRalvemex>
    {
        /// <summary>
        /// Barcode subquery: {0} is the table alias that carries no_critmod. It takes the lowest
        /// code of type 1 or 2 for the article's model and size, and yields NULL when there is
        /// none.
        /// </summary>
        private const string CodeBarre = "(SELECT MIN(co.code) FROM critcode AS cc JOIN code AS co ON(co.no_code = cc.no_code) WHERE cc.no_critmod = {0}.no_critmod AND cc.no_libtaille = a.no_libtaille AND co.type IN(1, 2))";

        protected override void Run(ContexteReplicateur ctx, CronTacheRunOutArgs OutArgs)
        {
            List<string> Fichiers = new List<string>();
            List<string> Noms = new List<string>();
            // Start of the export window, at midnight: NJour 7 run on the 10th gives the 3rd.
            DateTime Debut = DateTime.Today.AddDays(-_Configuration.NJour);
            // Temp files are deleted in finally, so they are removed whether the export and the
            // sending succeed or throw.
            try
            {
                if (_Configuration.ExportArticle)
                    _Fichier(ctx, Fichiers, Noms, "ART", "ralvemexcptarticle", delegate(StreamWriter Flux)
                    {
                        int N = 0;
                        _Lire(ctx, "SELECT " + string.Format(CodeBarre, "a") + ", mo.code_modele, mo.libelle, lt.libelle, COALESCE(a.pva, 0) FROM article AS a JOIN critmod AS c ON(c.no_critmod = a.no_critmod) JOIN modele AS mo ON(mo.no_modele = c.no_modele) LEFT JOIN libtaille AS lt ON(lt.no_libtaille = a.no_libtaille) WHERE a.no_magasin = :mag AND a.quarantaine = 0 ORDER BY 1",
                            Debut, delegate(IDataReader R)
                            {
                                // Articles without a barcode are left out of both the file and the
                                // count.
                                if (R.IsDBNull(0)) return;
                                // The price is pva in cents, rounded, on nine digits: 19.90 gives
                                // 000001990.
                                Flux.WriteLine("ART" + _Zone(_Configuration.CodeSociete, 5) + _Zone(R.GetString(0), 20) + _Zone(R.GetString(1), 20) + _Zone(R.GetString(2), 30) + _Zone(R.GetString(3), 10) + ((long)Math.Round(R.GetDecimal(4) * 100)).ToString("000000000"));
                                N++;
                            });
                        // The trailer counts every line including itself: three articles give
                        // F000000004.
                        Flux.WriteLine("F" + (N + 1).ToString("000000000"));
                    });
                // Outgoing transfers (sens -1) since Debut that carry a tag. The tag is the
                // document key, and the receiving store's code on four digits fills the recipient
                // zone.
                if (_Configuration.ExportTranfert)
                    _Documents(ctx, Fichiers, Noms, "TRA", "ralvemexcpttra", Debut,
                        "SELECT m.tag, lpad(COALESCE(md.code_magasin, 0)::text, 4, '0'), m.datevaleur, " + string.Format(CodeBarre, "l") + ", d.qt_mvt FROM mvtmagasin AS m JOIN mvtlig AS l ON(l.no_mvtmagasin = m.no_mvtmagasin) JOIN mvtdet AS d ON(d.no_mvtlig = l.no_mvtlig) JOIN article AS a ON(a.no_article = d.no_article) LEFT JOIN magasin AS md ON(md.no_magasin = m.no_magasinlien) " +
                        "WHERE m.no_magasin = :mag AND m.typeent = " + (int)norteRo.Metier.Mouvement.MetierMvt.TypeRealMvt.Transfert + " AND m.sens = -1 AND m.datevaleur >= :debut AND COALESCE(m.tag, '') <> '' AND d.qt_mvt <> 0 ORDER BY m.tag, l.code_ligne, d.no_mvtdet");
                // Supplier orders since Debut, keyed by 'CDE' plus the order code, with the
                // supplier number as recipient.
                if (_Configuration.ExportCde)
                    _Documents(ctx, Fichiers, Noms, "CDE", "ralvemexcptcde", Debut,
                        "SELECT 'CDE' || e.code_ent, COALESCE(e.no_fournisseur, 0)::text, e.date_ent, " + string.Format(CodeBarre, "l") + ", d.qt_cde FROM entcde AS e JOIN ligcde AS l ON(l.no_entcde = e.no_entcde) JOIN detcde AS d ON(d.no_ligcde = l.no_ligcde) JOIN article AS a ON(a.no_article = d.no_article) " +
                        "WHERE e.no_magasin = :mag AND e.date_ent >= :debut AND d.qt_cde <> 0 ORDER BY e.code_ent, l.code_ligne, d.no_detcde");
                // Web customer orders of the configured site, keyed by 'WEB' plus their number,
                // with the configured carrier code in the recipient zone. This uses the same
                // counter as CDE, so when both run, their files take consecutive numbers.
                if (_Configuration.ExportCdeClient)
                    _Documents(ctx, Fichiers, Noms, "CDC", "ralvemexcptcde", Debut,
                        "SELECT 'WEB' || e.no_si_entcdecli, :transport, e.date_cde, (SELECT MIN(co.code) FROM critcode AS cc JOIN code AS co ON(co.no_code = cc.no_code) WHERE cc.no_critmod = l.no_critmod AND cc.no_libtaille = d.no_libtaille AND co.type IN(1, 2)), d.qte FROM si_entcdecli AS e JOIN si_ligcdecli AS l ON(l.no_si_entcdecli = e.no_si_entcdecli) JOIN si_detcdecli AS d ON(d.no_si_ligcdecli = l.no_si_ligcdecli) " +
                        "WHERE e.no_si_site = :site AND e.date_cde >= :debut AND e.quarantaine = 0 AND d.qte <> 0 ORDER BY e.no_si_entcdecli, d.no_si_detcdecli");

                // All produced files are sent in one call, each under its matching name; the
                // default subject applies when none is set.
                SendFiles(ctx, _Configuration.URL, _Configuration.EmailAddress, CronTacheBase.NoProfil, "", Sujet(_Configuration.EmailSubject), CorpsMessage(), Fichiers.ToArray(), Noms.ToArray(), _Configuration.Compression, false);
            }
            finally
            {
                foreach (string f in Fichiers)
                    File.Delete(f);
            }
        }

        /// <summary>
        /// Un fichier de documents : en-tête EOE à chaque nouvelle clé, une ligne EOL par article, F à la fin.
        /// </summary>
        private void _Documents(ContexteReplicateur ctx, List<string> Fichiers, List<string> Noms, string Prefixe, string Compteur, DateTime Debut, string Sql)
        {
            _Fichier(ctx, Fichiers, Noms, Prefixe, Compteur, delegate(StreamWriter Flux)
            {
                string Cle = null;
                int Lignes = 0, NoLigne = 0;
                string Societe = _Zone(_Configuration.CodeSociete, 5);
                // The store code is looked up once per file and shared by every header.
                string Magasin = _Zone(_CodeMagasin(ctx), 4);
                _Lire(ctx, Sql, Debut, delegate(IDataReader R)
                {
                    string Doc = R.GetString(0);
                    // Rows must arrive sorted by key, as each query's ORDER BY does: a header is
                    // written whenever the key differs from the previous row, so an interleaved
                    // key would get a second header.
                    if (Doc != Cle)
                    {
                        Cle = Doc;
                        NoLigne = 0;
                        Flux.WriteLine("EOE" + Societe + _Zone(Doc, 20) + Magasin + _Zone(R.GetString(1), 22) + R.GetDateTime(2).ToString("yyyyMMdd"));
                        Lignes++;
                    }
                    // Line numbers restart at 1 for each document; a missing barcode leaves a
                    // blank 16-character zone.
                    Flux.WriteLine("EOL" + Societe + _Zone(Doc, 20) + (++NoLigne).ToString("0000000") + _Zone(R.IsDBNull(3) ? "" : R.GetString(3), 16) + R.GetInt32(4).ToString("000000000"));
                    Lignes++;
                });
                // Lignes counts headers and detail lines: two documents of three and one lines
                // give 6, so the trailer is F000000007.
                Flux.WriteLine("F" + (Lignes + 1).ToString("000000000"));
            });
        }

        /// <summary>
        /// Ecrit un fichier temporaire et le nomme Préfixe + société + numéro du compteur (avancé d'un cran).
        /// </summary>
        private void _Fichier(ContexteReplicateur ctx, List<string> Fichiers, List<string> Noms, string Prefixe, string Compteur, Action<StreamWriter> Ecriture)
        {
            // The path is registered before writing, so the cleanup in Run also deletes a file
            // whose writing failed.
            string Temp = ctx.Daemon.GetNewTmpFilename();
            Fichiers.Add(Temp);
            // ASCII encoding writes any character outside that range as '?'.
            using (StreamWriter Flux = new StreamWriter(Temp, false, Encoding.ASCII))
                Ecriture(Flux);
            // An unset counter, or one below 1, starts at 1. The next value is stored only when
            // the user parameters are a ParamsValues. It advances once the file is written, before
            // anything is sent.
            int Numero = Math.Max(1, ctx.UserParam.GetInt(Compteur));
            if (ctx.UserParam is ParamsValues)
                ((ParamsValues)ctx.UserParam).SetValue(Compteur, Numero + 1);
            // Sent name: prefix, trimmed company code and the counter on five digits; TRA, company
            // AB and counter 42 give TRAAB00042.txt.
            Noms.Add(string.Format("{0}{1}{2:00000}.txt", Prefixe, _Configuration.CodeSociete.Trim(), Numero));
        }

        private string _CodeMagasin(ContexteReplicateur ctx)
        {
            string Code = "";
            // Store code as four digits, or empty when the store is not found; the start date
            // plays no part in this query.
            _Lire(ctx, "SELECT code_magasin FROM magasin WHERE no_magasin = :mag", DateTime.MinValue, delegate(IDataReader R) { Code = R.GetInt32(0).ToString("0000"); });
            return Code;
        }

        private void _Lire(ContexteReplicateur ctx, string Sql, DateTime Debut, Action<IDataReader> Ligne)
        {
            using (IDbCommand Cmd = ctx.SqlConnection.CreateCommand())
            {
                Cmd.CommandText = Sql;
                // Every query gets all four parameters whether or not it uses them; an empty store
                // or site setting binds 0.
                _Parametre(Cmd, "mag", string.IsNullOrEmpty(_Configuration.No_Magasin) ? 0L : Convert.ToInt64(_Configuration.No_Magasin));
                _Parametre(Cmd, "site", string.IsNullOrEmpty(_Configuration.No_Si_Site) ? 0L : Convert.ToInt64(_Configuration.No_Si_Site));
                _Parametre(Cmd, "debut", Debut);
                _Parametre(Cmd, "transport", _Configuration.CodeTransport ?? "");
                using (IDataReader R = new SQLDataReader(Cmd.ExecuteReader()))
                    while (R.Read())
                    {
                        // Checked on each row so that a cancelled task stops during a long read.
                        ctx.ProgressTraitment.CancelCheck();
                        Ligne(R);
                    }
            }
        }

        private static void _Parametre(IDbCommand Cmd, string Nom, object Valeur)
        {
            IDbDataParameter P = Cmd.CreateParameter();
            P.ParameterName = Nom;
            P.Value = Valeur;
            Cmd.Parameters.Add(P);
        }

        /// <summary>
        /// Zone de largeur fixe : texte coupé ou complété d'espaces à droite.
        /// </summary>
        private static string _Zone(string Texte, int Largeur)
        {
            // Line breaks become spaces so a value cannot split a record across lines, and null
            // becomes empty.
            Texte = (Texte ?? "").Replace('\r', ' ').Replace('\n', ' ');
            // "ABC" in width 5 gives "ABC  ", and "ABCDEFG" gives "ABCDE".
            return Texte.Length > Largeur ? Texte.Substring(0, Largeur) : Texte.PadRight(Largeur);
        }

        /// <summary>Corps HTML du courriel qui accompagne les fichiers exportés.</summary>
        internal static string CorpsMessage()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<p class=\"hello\">");
            sb.AppendLine(LoadResources.LoadPack.Translate("Bonjour,"));
            sb.AppendLine("</p>");
            sb.AppendLine("<p>");
            // The product name fills the placeholder of the translated sentence.
            sb.AppendLine(LoadResources.LoadPack.StringFormat("Vous recevez ce message car vous êtes marqué comme étant le destinataire d'une tâche automatisée {0} consistant à produire un export de données.", LoadResources.LoadPack.ProductName));
            sb.AppendLine("</p>");
            return sb.ToString();
        }

        /// <summary>Le sujet réglé, sinon celui par défaut.</summary>
        internal static string Sujet(string Configure)
        {
            // Only the empty string falls back to the default subject; null is returned unchanged.
            return Configure == string.Empty ? LoadResources.LoadPack.Translate("Exportation de données Polaris terminée") : Configure;
        }
    }
}
