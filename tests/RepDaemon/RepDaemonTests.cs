/*
 * Runs the replication service in-process on a free loopback port against the PostgreSQL database
 * named by MAGASIN_DB. It drives the service through a RepStream client, plain HTTP clients and
 * direct SQL to check login, batches and transactions, file transfer, rights on commands and
 * utilities, scheduled tasks, logs and attachment copying. The constructor builds a throwaway
 * certificate with openssl in a temporary folder, starts the service and prepares the progress
 * object every client call needs. Dispose closes the client, stops the service and deletes the
 * folder. Tests share one database, so inserted rows use random labels or numbers to stay apart.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using logger;
using NetworkLayer.Comm;
using NetworkLayer.Utilitaires;
using Npgsql;
using RepClient;
using RepCommon.Constantes;
using RepGestionBase.Replication;
using TemplateObjet;
using Xunit;

namespace Magasin.Tests.RepDaemon
{
    /// <summary>
    /// Le service démarré sur un port libre de 127.0.0.1, avec la base MAGASIN_DB, un certificat fait par openssl
    /// et un utilisateur « caisse » (mot de passe « secret ») ; le client est RepStream.
    /// </summary>
    public class RepDaemonTests : IDisposable
    {
        /// <summary>
        /// Temporary folder unique to each test instance. It is openssl's working directory, holds
        /// the service's config file and is deleted recursively in Dispose.
        /// </summary>
        private readonly string _Dossier = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly global::RepDaemon.RepDaemon _Service;
        private readonly RepStream _Client = new RepStream();
        /// <summary>
        /// Progress object passed to every client call. The constructor adds five steps to its
        /// stats before any connection is made.
        /// </summary>
        private readonly ProgressTraitment _Pt = new ProgressTraitment(null, "Essai");

        public RepDaemonTests()
        {
            Directory.CreateDirectory(_Dossier);
            // Makes a self-signed certificate for localhost, valid two days, with an unencrypted
            // key (-nodes), in the temporary folder.
            Openssl("req -x509 -newkey rsa:2048 -nodes -keyout k.pem -out c.pem -days 2 -subj /CN=localhost");
            // Packs the key and certificate into s.pfx with an empty export password and SHA1/3DES
            // algorithms. The service config names this file.
            Openssl("pkcs12 -export -in c.pem -inkey k.pem -out s.pfx -passout pass: -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
            // MAGASIN_DB is parsed as an Npgsql connection string. Its host, port, user, password
            // and database feed the service's SQL URL, and a null password becomes empty.
            NpgsqlConnectionStringBuilder Db = new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("MAGASIN_DB"));
            // Port 0 leaves the choice of port to the system; the tests read the actual port back
            // through LocalPort.
            RepConfig Config = new RepConfig { ListenAddress = "127.0.0.1", ListenPort = 0, CertificateFile = "s.pfx", NoMagasin = "1", NUR = 1 };
            Config.SQLServerURL = new VNWURL { Host = Db.Host, Port = (ushort)Db.Port, User = Db.Username, Password = Db.Password ?? "", Path = Db.Database };
            // All three users share the same password hash and Supervision token but have distinct
            // profiles. Only gerant has the Historique right and only stock has droitInvGescom,
            // which the command tests rely on.
            Config.Users = new[] { new RepConfig.Utilisateur { Login = "caisse", PasswordMD5 = "5eb65d433a752f20d1da4eb86c784c8a", No_Profil = 1, ProfilToken = TokenKind.Supervision },
                new RepConfig.Utilisateur { Login = "gerant", PasswordMD5 = "5eb65d433a752f20d1da4eb86c784c8a", No_Profil = 2, ProfilToken = TokenKind.Supervision, Rights = "Historique" },
                new RepConfig.Utilisateur { Login = "stock", PasswordMD5 = "5eb65d433a752f20d1da4eb86c784c8a", No_Profil = 3, ProfilToken = TokenKind.Supervision, Rights = "droitInvGescom" } };
            _Service = new global::RepDaemon.RepDaemon(Path.Combine(_Dossier, "repdconf.xml"), Config);
            // If Start fails, the assertion message is LastStartError.
            Assert.True(_Service.Start(), Convert.ToString(_Service.LastStartError));
            for (int i = 0; i < 5; i++) _Pt.Stats.AddStep(new ProgressStep()); // Les étapes de la connexion
        }

        public void Dispose()
        {
            // The client closes before the service stops. The folder holding the certificates and
            // config goes last.
            _Client.Close();
            _Service.Stop();
            Directory.Delete(_Dossier, true);
        }

        private void Openssl(string Args)
        {
            // Standard error is redirected and read to the end before WaitForExit, so openssl
            // cannot block on a full pipe while the test waits for it to exit.
            ProcessStartInfo Psi = new ProcessStartInfo("openssl", Args) { WorkingDirectory = _Dossier, UseShellExecute = false, RedirectStandardError = true };
            using (Process P = Process.Start(Psi)) { P.StandardError.ReadToEnd(); P.WaitForExit(); }
        }

        private void Connecter(string MotDePasse, string Login = "caisse")
        {
            // Connects to the service's actual port on loopback with a default OpenConfig. The
            // login defaults to caisse.
            _Client.Open(_Pt, "127.0.0.1", Login, MotDePasse, new OpenConfig(), _Service.LocalPort);
        }

        private RepMessage Envoyer(VNWPacket Requete)
        {
            return _Client.Send(_Pt, Requete);
        }

        private RepMessage Envoyer(string NomTransaction, params Instruction[] Instructions)
        {
            // Wraps the instructions in one standard, normal-way job and serialises it as a query
            // under the given transaction name. The single-batch test passes an empty name.
            return Envoyer(global::RepDaemon.RepJobSerialiseur.BuildQuery(NomTransaction, new RepJob(new Operation { Instructions = new Instructions(Instructions) }, JobTypes.Standard, RepJob.OperationWay.Normal)));
        }

        /// <summary>
        /// Counts categorie1 rows with the given label over a fresh connection, outside the
        /// service. Labels are random GUIDs, so a count of 1 means exactly this test's row exists.
        /// </summary>
        private static long Compter(string Libelle)
        {
            using (NpgsqlConnection C = new NpgsqlConnection(Environment.GetEnvironmentVariable("MAGASIN_DB")))
            using (NpgsqlCommand Cmd = new NpgsqlCommand("SELECT count(*) FROM categorie1 WHERE libelle = @l", C))
            {
                C.Open();
                Cmd.Parameters.AddWithValue("l", Libelle);
                return (long)Cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// Runs SQL on a new connection and returns the first column of the first row. The seeding
        /// code sends several statements in one string through it.
        /// </summary>
        private static object Scalaire(string Sql)
        {
            using (NpgsqlConnection C = new NpgsqlConnection(Environment.GetEnvironmentVariable("MAGASIN_DB")))
            using (NpgsqlCommand Cmd = new NpgsqlCommand(Sql, C))
            {
                C.Open();
                return Cmd.ExecuteScalar();
            }
        }

        [Fact]
        public void Connexion_MauvaisMotDePasse_Refusee()
        {
            Assert.Equal(33554464, Assert.Throws<UEG_Exception>(() => Connecter("faux")).UError.IdErr); // Réponse 530 à « pass »
            // A refused login leaves the client with no current user.
            Assert.Null(_Client.CurrentUser);
        }

        [Fact]
        public void Lot_AppliqueEnBase_Rend250EtLaCle()
        {
            Connecter("secret");
            Assert.Equal(TokenKind.Supervision, _Client.CurrentUser.ProfilToken);
            string Libelle = Guid.NewGuid().ToString("N");
            InstructionInsert Insert = new InstructionInsert("categorie1", new Field("libelle", Libelle));
            RepMessage Reponse = Envoyer("", Insert);
            // 250 is the success code. StrErr carries a NoReturns XML document, from which the key
            // given to this very insert is read and must not be empty.
            Assert.Equal(250, (int)Reponse.AnswerCode);
            Assert.NotEqual("", SerializableXml<NoReturns>.LoadFromXML(Reponse.StrErr).ReturnNo_Interne(Insert));
            Assert.Equal(1, Compter(Libelle));
        }

        [Fact]
        public void Lot_EnEchec_AnnuleDansSaTransaction()
        {
            Connecter("secret");
            // Asking for a TRANSACTION returns its name in StrErr, and the following batches are
            // sent under that name.
            string Nom = Envoyer(VNWPacket.BuildQuery("TRANSACTION", "")).StrErr;
            string Libelle = Guid.NewGuid().ToString("N");
            Assert.Equal(250, (int)Envoyer(Nom, new InstructionInsert("categorie1", new Field("libelle", Libelle))).AnswerCode);
            // The second batch names a column the table lacks, so the service answers 550 with
            // that column in the message. The later 501 on COMMIT and the zero count show that the
            // first, successful insert was undone with it.
            RepMessage Reponse = Envoyer(Nom, new InstructionInsert("categorie1", new Field("colonne_absente", 1)));
            Assert.Equal(550, (int)Reponse.AnswerCode);
            Assert.Contains("colonne_absente", Reponse.StrErr);
            Assert.Equal(501, (int)Envoyer(VNWPacket.BuildQuery("COMMIT", Nom)).AnswerCode); // La transaction a été annulée
            Assert.Equal(0, Compter(Libelle));
        }

        [Fact]
        public void Fichier_EnvoyeEtRelu_SurLePortDuService()
        {
            Connecter("secret");
            // Without a session id, the file API answers 403 Forbidden on the service's own port.
            HttpClient Anonyme = new HttpClient { BaseAddress = "http://127.0.0.1:" + _Service.LocalPort };
            WebException Refus = Assert.Throws<WebException>(() => Anonyme.DownloadString("/core/api/Files.GetTmpFilename"));
            Assert.Equal(HttpStatusCode.Forbidden, ((HttpWebResponse)Refus.Response).StatusCode);

            // Same port as the replication protocol, now carrying the web session id of the
            // logged-in user.
            HttpClient WC = new HttpClient { BaseAddress = "http://127.0.0.1:" + _Service.LocalPort, PolarisSessionID = _Client.CurrentUser.WebSessionId };
            string Nom = WC.DownloadString("/core/api/Files.GetTmpFilename");
            byte[] Contenu = Encoding.UTF8.GetBytes("contenu envoyé");
            // Upload returns the server's MD5 of the content. The expected value is computed
            // locally as lowercase hex with the dashes removed, so both must match exactly.
            string Md5 = WC.Upload(null, "/core/api/Files.Upload?file=" + Nom + "&startAt=0&expectedSize=" + Contenu.Length, new MemoryStream(Contenu), Contenu.Length);
            Assert.Equal(BitConverter.ToString(MD5.Create().ComputeHash(Contenu)).Replace("-", "").ToLower(), Md5);
            HttpClient.DownloadedFile F = WC.Download(null, "/core/api/Files.Download?file=" + Nom, Path.Combine(_Dossier, "relu"));
            Assert.Equal(Contenu, File.ReadAllBytes(F.LocalFilename));
            // A file name that climbs out of the temporary area towards the config file is refused
            // with 403.
            Assert.Equal(403, (int)((HttpWebResponse)Assert.Throws<WebException>(() => WC.DownloadString("/core/api/Files.FileSize?file=../repdconf.xml")).Response).StatusCode);
        }

        [Fact]
        public void Utilitaire_ReserveAuxAdministrateurs()
        {
            Connecter("secret");
            string Libelle = new TechUtils.Utilitaires.ExtentionPg_trgm().ToString();
            // Listing UTIL returns the utility names, including this one. Running it by name
            // answers 530 for caisse.
            Assert.Contains(Libelle, Envoyer(VNWPacket.BuildQuery("UTIL")).StringDatas);
            Assert.Equal(530, (int)Envoyer(VNWPacket.BuildQuery("UTIL " + Libelle)).AnswerCode);
        }

        /// <summary>
        /// Arguments of the test task, serialised to XML as the task's Args.
        /// </summary>
        public class ArgsEssai : SerializableXml<ArgsEssai>
        {
            public string Libelle = "";
        }

        /// <summary>Tâche d'essai : insère une catégorie du libellé de ses arguments</summary>
        public class TacheEssai : global::norroZo.Utilitaire.CronTacheWithArgs<ArgsEssai>
        {
            protected override void Run(global::RepGestionBase.ContexteReplicateur ctx, CronTacheRunOutArgs OutArgs)
            {
                // Sends one insert, with the configured label, to the replicator through the
                // context.
                ctx.SendToReplicateur(new Instructions(new Instruction[] { new InstructionInsert("categorie1", new Field("libelle", _Configuration.Libelle)) }));
            }
        }

        public class PluginEssai : PlugIns.Plugin
        {
            protected override string GetName() { return "Essai"; }
            /// <summary>
            /// One cron task entry, which the tests look up by its title among all registered
            /// entries.
            /// </summary>
            protected override PlugIns.PluginEntry[] GetEntries() { return new PlugIns.PluginEntry[] { new PlugIns.PluginCronTache("Tâche d'essai", typeof(TacheEssai), "") }; }
        }

        [Fact]
        public void Tache_RefuseeSansLicence_LanceeDerriereLeControle()
        {
            Connecter("secret");
            Assert.Equal(530, (int)Envoyer(VNWPacket.BuildQuery("CRON RUN Tâche d'essai")).AnswerCode); // Aucune licence ne couvre le plug-in

            string Libelle = Guid.NewGuid().ToString("N");
            // The entry is found by title among all plugin entries and run through the service's
            // ExecuterTache with XML arguments holding a random label. A single row with that
            // label shows the task ran.
            PlugIns.PluginCronTache Entree = (PlugIns.PluginCronTache)Array.Find(PlugIns.PluginManager.DefaultManager.GetAllEntries(), e => e.Title == "Tâche d'essai");
            Assert.True(_Service.ExecuterTache(Entree, new global::RepDaemon.TachePlanifiee { Nom = Entree.Title, Args = new ArgsEssai { Libelle = Libelle }.ToXml() }));
            Assert.Equal(1, Compter(Libelle));
        }

        /// <summary>Commande d'essai : insère une catégorie du libellé donné, pour qui a le droit Historique</summary>
        public class CmdEssai : global::RepGestionBase.ICmdPlugin
        {
            public string GetTraitmentName() { return "Essai"; }
            /// <summary>
            /// The right checked before the command runs: caisse lacks Historique and gets 530,
            /// gerant has it and gets 250.
            /// </summary>
            public global::IOLicence.CSTRights NeedRights() { return global::IOLicence.CSTRights.Historique; }
            public NoReturns Run(ProgressTraitment OperationTraitment, global::RepGestionBase.RepEnvironment Environment, System.Data.IDbConnection SqlConnection, System.Globalization.CultureInfo SlotCulture, params string[] Arg)
            {
                Operation Op = new Operation();
                Op.Instructions.Add(new InstructionInsert("categorie1", new Field("libelle", Arg[0])));
                // Runs the insert on the connection the service supplies and returns its
                // NoReturns, which comes back in the answer's StrErr.
                return Op.TraitementOperation(OperationTraitment, Environment, SqlConnection);
            }
        }

        [Fact]
        public void Commande_SelonLesDroitsDeLUtilisateur()
        {
            string Libelle = Guid.NewGuid().ToString("N");
            // The command names the class by its full type name, followed by one argument that Run
            // receives as Arg[0].
            VNWPacket Cmd = VNWPacket.BuildQuery("CMD " + typeof(CmdEssai).FullName + " " + Libelle);
            Connecter("secret");
            Assert.Equal(530, (int)Envoyer(Cmd).AnswerCode);
            // Closes the client before logging in again on it as another user.
            _Client.Close();
            Connecter("secret", "gerant");
            RepMessage Reponse = Envoyer(Cmd);
            Assert.Equal(250, (int)Reponse.AnswerCode);
            // The key is looked up here by table name rather than by instruction object.
            Assert.NotEqual("", SerializableXml<NoReturns>.LoadFromXML(Reponse.StrErr).ReturnNo_Interne("categorie1"));
            Assert.Equal(1, Compter(Libelle));
        }

        [Fact]
        public void Journal_PageDuService_LuesParLaSessionWeb()
        {
            Connecter("secret");
            // Journal.ViewJournal (020) ouvre cette page sur le service, dans la session web de l'utilisateur.
            string Page = _Client.CreateWebClient().DownloadString("/ijournaux?journalid=" + Uri.EscapeDataString(_Service.Logs.CtxID));
            Assert.Contains("coute sur 127.0.0.1:" + _Service.LocalPort, Page);
            // Les lignes d'un traitement du poste, recopiées au service (StartReplicateLogs, requête logs), s'y lisent sous
            // leur journal et leur processus, marquées du poste.
            _Client.StartReplicateLogs();
            // A new progress object gives a fresh log whose CtxID and CtxLogId select it by
            // journal and by process on the pages read below.
            ULog Tache = new ProgressTraitment(null, "Tâche du poste").Logs;
            string Ligne = Guid.NewGuid().ToString("N");
            Tache.Info(Ligne);
            _Client.Disconnect();
            Connecter("secret");
            Assert.Contains("] " + Ligne, _Client.CreateWebClient().DownloadString("/ijournaux?journalid=" + Tache.CtxID));
            Assert.Contains("] " + Ligne, _Client.CreateWebClient().DownloadString("/ijournaux?processid=" + Tache.CtxLogId));
            // The same log page without a session is refused with 403.
            HttpClient Anonyme = new HttpClient { BaseAddress = "http://127.0.0.1:" + _Service.LocalPort };
            Assert.Equal(HttpStatusCode.Forbidden, ((HttpWebResponse)Assert.Throws<WebException>(() => Anonyme.DownloadString("/ijournaux?journalid=" + _Service.Logs.CtxID)).Response).StatusCode);
        }

        [Fact]
        public void PieceJointe_Rapatriement_AvancementPuisEffacement()
        {
            Connecter("secret");
            // An attachment of two blocks is declared with only block 0 stored, so copying can
            // reach at most 1 of 2.
            long No = (long)Scalaire("INSERT INTO piece_jointe (total_block) VALUES (2) RETURNING no_piece_jointe");
            Scalaire("INSERT INTO piece_jointe_data (no_piece_jointe, ordre, data) VALUES (" + No + ", 0, '\\x01')");
            // Les requêtes et la lecture des réponses de ListePJ et d'AttachmentStatusPoller (017).
            Func<global::IMailer.PJProgression> Etat = () => SerializableXml<global::IMailer.PJProgression>.LoadFromXMLWithError(Envoyer(VNWPacket.BuildQuery("CTRLCOPY", "PJ STATUS 1")).StrErr);
            Assert.Equal(250, (int)Envoyer(VNWPacket.BuildQuery("CTRLCOPY", "PJ COPY 1 " + No)).AnswerCode);
            global::IMailer.PJAvancement PJ = Assert.Single(Etat().Progressions).PieceJointe;
            Assert.Equal(new[] { 1, 2 }, new[] { PJ.NbBlockDone, PJ.NbBlockTotal });
            Assert.Equal(250, (int)Envoyer(VNWPacket.BuildQuery("CTRLCOPY", "PJ PAUSE 1 " + No)).AnswerCode);
            Assert.True(Assert.Single(Etat().Progressions).Pause);
            // CLEAR keeps an attachment that is still incomplete. Once block 1 is stored the
            // status shows 2 done, and the next CLEAR leaves the list empty.
            Assert.Equal(250, (int)Envoyer(VNWPacket.BuildQuery("CTRLCOPY", "PJ CLEAR 1")).AnswerCode);
            Assert.Single(Etat().Progressions); // En cours : gardé
            Scalaire("INSERT INTO piece_jointe_data (no_piece_jointe, ordre, data) VALUES (" + No + ", 1, '\\x02')");
            Assert.Equal(2, Assert.Single(Etat().Progressions).PieceJointe.NbBlockDone);
            Assert.Equal(250, (int)Envoyer(VNWPacket.BuildQuery("CTRLCOPY", "PJ CLEAR 1")).AnswerCode);
            Assert.Empty(Etat().Progressions);
        }

        [Fact]
        public void MiseAJourParticuliere_ParSonTypeEtSesArguments_SelonLesDroits()
        {
            // Un fichier d'inventaire scanné (entinvbar/invcode) : 3 codes de l'article, déjà 1 à l'inventaire.
            long N = new Random().Next(100000, 999999) * 10L;
            string Code = "9" + N.ToString("D12");
            Scalaire(string.Format("INSERT INTO magasin (no_magasin, code_magasin) VALUES ({0}, 7);" +
                "INSERT INTO invent (no_invent, libelle, newformat) VALUES ({0}, 'inv', true);" +
                "INSERT INTO invmagasin (no_invmagasin, no_invent, no_magasin) VALUES ({1}, {0}, {0});" +
                "INSERT INTO invnewcritmod (no_critmod, no_invent) VALUES ({2}, {0});" +
                "INSERT INTO code (no_code, code, type) VALUES ({3}, '{6}', 0);" +
                "INSERT INTO critcode (no_code, no_critmod, no_libtaille) VALUES ({3}, {2}, {4});" +
                "INSERT INTO article (no_article, no_critmod, no_libtaille, no_magasin) VALUES ({5}, {2}, {4}, {0});" +
                "INSERT INTO invnewarticle (no_article, no_invmagasin, qsi) VALUES ({5}, {1}, 1);" +
                "INSERT INTO entinvbar (no_entinvbar, libelle, no_invent, no_magasin) VALUES ({0}, 'scan', {0}, {0});" +
                "INSERT INTO invcode (no_entinvbar, code, qte_d, qte_m, quarantaine, maj) VALUES ({0}, '{6}', 3, 0, 0, 0);",
                N, N + 1, N + 2, N + 3, N + 4, N + 5, Code));
            // MAJInvBar runs on scan file N with off. gerant lacks droitInvGescom and gets 530;
            // stock has it and gets 250.
            VNWPacket Cmd = VNWPacket.BuildQuery("CMD RepGestionBase.Utilitaire.MAJInvBar " + N + " off");
            Connecter("secret", "gerant");
            Assert.Equal(530, (int)Envoyer(Cmd).AnswerCode); // Sans droitInvGescom
            _Client.Close();
            Connecter("secret", "stock");
            Assert.Equal(250, (int)Envoyer(Cmd).AnswerCode);
            // Expected "4|3": qsi goes from the seeded 1 to 4 with the three scanned units, and
            // qte_m records the 3 applied.
            Assert.Equal("4|3", Convert.ToString(Scalaire(string.Format("SELECT (SELECT qsi FROM invnewarticle WHERE no_article = {0}) || '|' || (SELECT qte_m FROM invcode WHERE no_entinvbar = {1})", N + 5, N))));
        }

        /// <summary>
        /// Lance la tâche « Gestion des cartes sur mobiles » du service avec le service Fidelisa donné dans les paramètres
        /// de la base, puis retire ces paramètres.
        /// </summary>
        private bool LancerFidelisa(Stubs.Fidelisa.ServeurFidelisa Fidelisa, global::torbeZo.CronArgsFidelisa Args, out string Resultat)
        {
            // Replaces any settings keyed 'Fidelisa…' with an active flag, the stub's URL with a
            // trailing slash and the key the stub was built with. finally deletes them even when
            // the task throws.
            Scalaire(string.Format("DELETE FROM params_base WHERE params_key LIKE 'Fidelisa%'; INSERT INTO params_base (params_key, params_value) VALUES " +
                "('FidelisaActif', 'true'), ('FidelisaURL', '{0}/'), ('FidelisaCle', 'cle-essai')", Fidelisa.Url));
            try
            {
                PlugIns.PluginCronTache Entree = (PlugIns.PluginCronTache)Array.Find(PlugIns.PluginManager.DefaultManager.GetAllEntries(), e => e.Title == "Gestion des cartes sur mobiles");
                var Tache = new global::RepDaemon.TachePlanifiee { Nom = Entree.Title, Args = Args.ToXml() };
                bool Reussi = _Service.ExecuterTache(Entree, Tache);
                // DernierResultat is copied out for assertion messages. The return value is
                // ExecuterTache's success flag.
                Resultat = Tache.DernierResultat;
                return Reussi;
            }
            finally
            {
                Scalaire("DELETE FROM params_base WHERE params_key LIKE 'Fidelisa%'");
            }
        }

        [Fact]
        public void TacheJamaisLancee_ParametresDeLaBase_AtteintFidelisa_CarteImporteeEnvoyee()
        {
            // Stub card server on a free port, built with the same key written to the settings.
            using (var Fidelisa = new Stubs.Fidelisa.ServeurFidelisa(Magasin.Tests.PortLibre.Donner(), "cle-essai"))
            {
                string Nom = "Fidelisa" + Guid.NewGuid().ToString("N").Substring(0, 8);
                // Un client d'une autre licence importé (033) : sa carte porte un code de type 3.
                string Code = "9999" + new Random().Next(100000000, 999999999), Dossier = Path.Combine(Path.GetTempPath(), "clients-" + Nom);
                Directory.CreateDirectory(Dossier);
                // One semicolon-separated client row carrying the random name after IMP, the
                // e-mail checked at the end and the card code.
                File.WriteAllText(Path.Combine(Dossier, "ClientPrivateL2.Txt"), "ident1;IMP" + Nom + ";Marie;0601020304;;2;1;2;3;4;5;6;1980;1981;1982;0;0;0;imp@exemple.fr;1234567890123;1;" +
                    "1 rue Haute;;;75001;Paris;;;1;2020-01-02;;;;%nil%;2020-01-02;10.00;" + Code + ";77;2026-05-04 10:00:00\n");
                Scalaire("INSERT INTO typecarte (libelle, paramobject, quarantaine) VALUES ('club', '" + new global::torbeZo.SerialiseurOption(new global::torbeZo.TRemise { ActionCarte = global::torbeZo.TypeCarte.TCarteClient, FormatCode = "9999" }).ToXml().Replace("'", "''") + "', 0)");
                PlugIns.PluginCronTache Import = (PlugIns.PluginCronTache)Array.Find(PlugIns.PluginManager.DefaultManager.GetAllEntries(), e => e.Title == "Importation des clients");
                var TacheImport = new global::RepDaemon.TachePlanifiee { Nom = Import.Title, Args = new global::melbeRia.CronArgsImportClient { URL = new VNWURL { Path = Dossier } }.ToXml() };
                // The import task runs first on that folder, so the imported client and card exist
                // locally before the card task runs.
                Assert.True(_Service.ExecuterTache(Import, TacheImport), TacheImport.DernierResultat);
                // The stub already holds a remote customer with the random name, plus a card for
                // it. After the sync, exactly one local member has that name, upper-cased or not.
                Fidelisa.Clients["c-" + Nom] = new System.Collections.Generic.Dictionary<string, object> { { "uuid", "c-" + Nom }, { "last_name", Nom }, { "first_name", "Ana" }, { "updated_at", "2026-12-13 10:00:00" } };
                Fidelisa.AjouterCarte("29" + new Random().Next(10000000, 99999999), "Fidélité", 5, "c-" + Nom);
                // Deux membres de même portable : l'ancien est fondu dans le récent (son bon passe au récent).
                long N = new Random().Next(100000, 999999) * 10L;
                // Two families and members share the phone number 060 followed by N, and the older
                // member N owns bon N.
                Scalaire(string.Format("INSERT INTO familleclient (no_familleclient, date_create) VALUES ({0}, '2020-01-01'), ({1}, '2024-01-01');" +
                    "INSERT INTO membre (no_membre, no_familleclient, nom, tel1, quarantaine) VALUES ({0}, {0}, 'ANCIEN', '060{0}', 0), ({1}, {1}, 'RECENT', '060{0}', 0);" +
                    "INSERT INTO bon (no_bon, no_membre) VALUES ({0}, {0})", N, N + 1));
                string Resultat;
                Assert.True(LancerFidelisa(Fidelisa, new global::torbeZo.CronArgsFidelisa(), out Resultat), Resultat);
                Assert.Equal(1L, Scalaire("SELECT count(*) FROM membre WHERE nom = '" + Nom.ToUpper() + "' OR nom = '" + Nom + "'"));
                // After the sync, the older member is in quarantaine 1 and bon N points to member
                // N+1, the more recent one.
                Assert.Equal("1|" + (N + 1), Scalaire(string.Format("SELECT (SELECT quarantaine FROM membre WHERE no_membre = {0}) || '|' || (SELECT no_membre FROM bon WHERE no_bon = {0})", N)));
                // Le client importé et sa carte sont envoyés à Fidelisa.
                Assert.Equal("imp@exemple.fr", Fidelisa.Clients[(string)Fidelisa.Cartes[Code]["customer_uuid"]]["email"] + "");
            }
        }

        [Fact]
        public void TacheFidelisa_PointsRefusesPourUneCarte_LigneNonMarqueeLesAutresEnvoyees()
        {
            using (var Fidelisa = new Stubs.Fidelisa.ServeurFidelisa(Magasin.Tests.PortLibre.Donner(), "cle-essai"))
            {
                // Deux ventes avec carte d'un magasin : la carte de la première est inconnue du service, qui refuse ses points.
                long N = new Random().Next(100000, 999999) * 10L;
                // The stub knows only the 7778 card. The 7777 card is the one whose points it
                // refuses.
                string Inconnue = "7777" + N, Connue = "7778" + N;
                Fidelisa.AjouterCarte(Connue, "Fidélité", 5, "c-" + N);
                Scalaire(string.Format("INSERT INTO magasin (no_magasin, code_magasin) VALUES ({0}, 7);" +
                    "INSERT INTO membre (no_membre, nom, quarantaine) VALUES ({0}, 'A', 0), ({1}, 'B', 0);" +
                    "INSERT INTO carte (no_carte, no_membre) VALUES ({0}, {0}), ({1}, {1});" +
                    "INSERT INTO code (no_code, code, type) VALUES ({0}, '{2}', 3), ({1}, '{3}', 3);" +
                    "INSERT INTO codecarte (no_carte, no_code) VALUES ({0}, {0}), ({1}, {1});" +
                    "INSERT INTO entvte (no_entvte, no_magasin, caisse, date_vte, quarantaine) VALUES ({0}, {0}, 1, '2026-03-10', 0);" +
                    "INSERT INTO ligvte (no_ligvte, no_entvte, no_carte, n_point, n_debit, fidelite) VALUES ({0}, {0}, {0}, 10, 1, 0), ({1}, {0}, {1}, 20, 2, 0);",
                    N, N + 1, Inconnue, Connue));
                // The reference date and the single store restrict the task to the seeded sale.
                var Args = new global::torbeZo.CronArgsFidelisa { DateRef = new DateTime(2026, 3, 1) };
                Args.Magasins.Add(N.ToString());
                try
                {
                    // The task reports failure because of the refused card. Expected "0|1|25": the
                    // refused line keeps fidelite 0, the other is marked 1, and the known card
                    // goes from 5 to 25 with its 20 points.
                    Assert.False(LancerFidelisa(Fidelisa, Args, out _));
                    // La ligne refusée reste à exporter ; l'autre est envoyée et marquée.
                    Assert.Equal("0|1|25", Scalaire(string.Format("SELECT (SELECT fidelite FROM ligvte WHERE no_ligvte = {0}) || '|' || (SELECT fidelite FROM ligvte WHERE no_ligvte = {1})", N, N + 1)) + "|" + Fidelisa.Cartes[Connue]["points"]);
                }
                finally
                {
                    // Les ventes de la journée partagent la base des autres tests (liste des ventes) : elles sont retirées.
                    Scalaire("DELETE FROM ligvte WHERE no_entvte = " + N + "; DELETE FROM entvte WHERE no_entvte = " + N);
                }
            }
        }

        [Fact]
        public void InstructionDExtension_AppeleePendantLOperation()
        {
            Connecter("secret");
            long Fournisseur = new Random().Next(100000, 999999) * 10L;
            // An entmvt row for a random supplier number gives the extension instruction data to
            // compute from. The instruction passes that supplier, a date range and an amount.
            Scalaire("INSERT INTO entmvt (no_fournisseur, date_ent, flag_type, pa) VALUES (" + Fournisseur + ", '2026-03-10', 0, 1000)");
            // La remise arrière (quaveZa.RemiseArriere.InsRemise) calculée par le réplicateur, sur sa connexion.
            RepMessage Reponse = Envoyer("", new InstructionPlugin(new global::quaveZa.RemiseArriere.InsRemise(), Fournisseur.ToString(), new DateTime(2026, 3, 1), new DateTime(2026, 3, 31), 100m));
            Assert.Equal(250, (int)Reponse.AnswerCode);
            // The run is detected by exactly one application log line tagged with this supplier
            // number.
            Assert.Equal(1L, Scalaire("SELECT count(*) FROM lignelogapplicatif WHERE message LIKE '%(FOURN " + Fournisseur + ")%'"));
        }
    }
}
