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
        private readonly string _Dossier = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly global::RepDaemon.RepDaemon _Service;
        private readonly RepStream _Client = new RepStream();
        private readonly ProgressTraitment _Pt = new ProgressTraitment(null, "Essai");

        public RepDaemonTests()
        {
            Directory.CreateDirectory(_Dossier);
            Openssl("req -x509 -newkey rsa:2048 -nodes -keyout k.pem -out c.pem -days 2 -subj /CN=localhost");
            Openssl("pkcs12 -export -in c.pem -inkey k.pem -out s.pfx -passout pass: -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
            NpgsqlConnectionStringBuilder Db = new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("MAGASIN_DB"));
            RepConfig Config = new RepConfig { ListenAddress = "127.0.0.1", ListenPort = 0, CertificateFile = "s.pfx", NoMagasin = "1", NUR = 1 };
            Config.SQLServerURL = new VNWURL { Host = Db.Host, Port = (ushort)Db.Port, User = Db.Username, Password = Db.Password ?? "", Path = Db.Database };
            Config.Users = new[] { new RepConfig.Utilisateur { Login = "caisse", PasswordMD5 = "5ebe2294ecd0e0f08eab7690d2a6ee69", No_Profil = 1, ProfilToken = TokenKind.Supervision },
                new RepConfig.Utilisateur { Login = "gerant", PasswordMD5 = "5ebe2294ecd0e0f08eab7690d2a6ee69", No_Profil = 2, ProfilToken = TokenKind.Supervision, Rights = "Historique" } };
            _Service = new global::RepDaemon.RepDaemon(Path.Combine(_Dossier, "repdconf.xml"), Config);
            Assert.True(_Service.Start(), Convert.ToString(_Service.LastStartError));
            for (int i = 0; i < 5; i++) _Pt.Stats.AddStep(new ProgressStep()); // Les étapes de la connexion
        }

        public void Dispose()
        {
            _Client.Close();
            _Service.Stop();
            Directory.Delete(_Dossier, true);
        }

        private void Openssl(string Args)
        {
            ProcessStartInfo Psi = new ProcessStartInfo("openssl", Args) { WorkingDirectory = _Dossier, UseShellExecute = false, RedirectStandardError = true };
            using (Process P = Process.Start(Psi)) { P.StandardError.ReadToEnd(); P.WaitForExit(); }
        }

        private void Connecter(string MotDePasse, string Login = "caisse")
        {
            _Client.Open(_Pt, "127.0.0.1", Login, MotDePasse, new OpenConfig(), _Service.LocalPort);
        }

        private RepMessage Envoyer(VNWPacket Requete)
        {
            return _Client.Send(_Pt, Requete);
        }

        private RepMessage Envoyer(string NomTransaction, params Instruction[] Instructions)
        {
            return Envoyer(global::RepDaemon.RepJobSerialiseur.BuildQuery(NomTransaction, new RepJob(new Operation { Instructions = new Instructions(Instructions) }, JobTypes.Standard, RepJob.OperationWay.Normal)));
        }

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

        [Fact]
        public void Connexion_MauvaisMotDePasse_Refusee()
        {
            Assert.Equal(33554464, Assert.Throws<UEG_Exception>(() => Connecter("faux")).UError.IdErr); // Réponse 530 à « pass »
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
            Assert.Equal(250, (int)Reponse.AnswerCode);
            Assert.NotEqual("", SerializableXml<NoReturns>.LoadFromXML(Reponse.StrErr).ReturnNo_Interne(Insert));
            Assert.Equal(1, Compter(Libelle));
        }

        [Fact]
        public void Lot_EnEchec_AnnuleDansSaTransaction()
        {
            Connecter("secret");
            string Nom = Envoyer(VNWPacket.BuildQuery("TRANSACTION", "")).StrErr;
            string Libelle = Guid.NewGuid().ToString("N");
            Assert.Equal(250, (int)Envoyer(Nom, new InstructionInsert("categorie1", new Field("libelle", Libelle))).AnswerCode);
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
            HttpClient Anonyme = new HttpClient { BaseAddress = "http://127.0.0.1:" + _Service.LocalPort };
            WebException Refus = Assert.Throws<WebException>(() => Anonyme.DownloadString("/core/api/Files.GetTmpFilename"));
            Assert.Equal(HttpStatusCode.Forbidden, ((HttpWebResponse)Refus.Response).StatusCode);

            HttpClient WC = new HttpClient { BaseAddress = "http://127.0.0.1:" + _Service.LocalPort, PolarisSessionID = _Client.CurrentUser.WebSessionId };
            string Nom = WC.DownloadString("/core/api/Files.GetTmpFilename");
            byte[] Contenu = Encoding.UTF8.GetBytes("contenu envoyé");
            string Md5 = WC.Upload(null, "/core/api/Files.Upload?file=" + Nom + "&startAt=0&expectedSize=" + Contenu.Length, new MemoryStream(Contenu), Contenu.Length);
            Assert.Equal(BitConverter.ToString(MD5.Create().ComputeHash(Contenu)).Replace("-", "").ToLower(), Md5);
            HttpClient.DownloadedFile F = WC.Download(null, "/core/api/Files.Download?file=" + Nom, Path.Combine(_Dossier, "relu"));
            Assert.Equal(Contenu, File.ReadAllBytes(F.LocalFilename));
            Assert.Equal(403, (int)((HttpWebResponse)Assert.Throws<WebException>(() => WC.DownloadString("/core/api/Files.FileSize?file=../repdconf.xml")).Response).StatusCode);
        }

        [Fact]
        public void Utilitaire_ReserveAuxAdministrateurs()
        {
            Connecter("secret");
            string Libelle = new TechUtils.Utilitaires.ExtentionPg_trgm().ToString();
            Assert.Contains(Libelle, Envoyer(VNWPacket.BuildQuery("UTIL")).StringDatas);
            Assert.Equal(530, (int)Envoyer(VNWPacket.BuildQuery("UTIL " + Libelle)).AnswerCode);
        }

        public class ArgsEssai : SerializableXml<ArgsEssai>
        {
            public string Libelle = "";
        }

        /// <summary>Tâche d'essai : insère une catégorie du libellé de ses arguments</summary>
        public class TacheEssai : global::norroZo.Utilitaire.CronTacheWithArgs<ArgsEssai>
        {
            protected override void Run(global::RepGestionBase.ContexteReplicateur ctx, CronTacheRunOutArgs OutArgs)
            {
                ctx.SendToReplicateur(new Instructions(new Instruction[] { new InstructionInsert("categorie1", new Field("libelle", _Configuration.Libelle)) }));
            }
        }

        public class PluginEssai : PlugIns.Plugin
        {
            protected override string GetName() { return "Essai"; }
            protected override PlugIns.PluginEntry[] GetEntries() { return new PlugIns.PluginEntry[] { new PlugIns.PluginCronTache("Tâche d'essai", typeof(TacheEssai), "") }; }
        }

        [Fact]
        public void Tache_RefuseeSansLicence_LanceeDerriereLeControle()
        {
            Connecter("secret");
            Assert.Equal(530, (int)Envoyer(VNWPacket.BuildQuery("CRON RUN Tâche d'essai")).AnswerCode); // Aucune licence ne couvre le plug-in

            string Libelle = Guid.NewGuid().ToString("N");
            PlugIns.PluginCronTache Entree = (PlugIns.PluginCronTache)Array.Find(PlugIns.PluginManager.DefaultManager.GetAllEntries(), e => e.Title == "Tâche d'essai");
            Assert.True(_Service.ExecuterTache(Entree, new global::RepDaemon.TachePlanifiee { Nom = Entree.Title, Args = new ArgsEssai { Libelle = Libelle }.ToXml() }));
            Assert.Equal(1, Compter(Libelle));
        }

        /// <summary>Commande d'essai : insère une catégorie du libellé donné, pour qui a le droit Historique</summary>
        public class CmdEssai : global::RepGestionBase.ICmdPlugin
        {
            public string GetTraitmentName() { return "Essai"; }
            public global::IOLicence.CSTRights NeedRights() { return global::IOLicence.CSTRights.Historique; }
            public NoReturns Run(ProgressTraitment OperationTraitment, global::RepGestionBase.RepEnvironment Environment, System.Data.IDbConnection SqlConnection, System.Globalization.CultureInfo SlotCulture, params string[] Arg)
            {
                Operation Op = new Operation();
                Op.Instructions.Add(new InstructionInsert("categorie1", new Field("libelle", Arg[0])));
                return Op.TraitementOperation(OperationTraitment, Environment, SqlConnection);
            }
        }

        [Fact]
        public void Commande_SelonLesDroitsDeLUtilisateur()
        {
            string Libelle = Guid.NewGuid().ToString("N");
            VNWPacket Cmd = VNWPacket.BuildQuery("CMD " + typeof(CmdEssai).FullName + " " + Libelle);
            Connecter("secret");
            Assert.Equal(530, (int)Envoyer(Cmd).AnswerCode);
            _Client.Close();
            Connecter("secret", "gerant");
            RepMessage Reponse = Envoyer(Cmd);
            Assert.Equal(250, (int)Reponse.AnswerCode);
            Assert.NotEqual("", SerializableXml<NoReturns>.LoadFromXML(Reponse.StrErr).ReturnNo_Interne("categorie1"));
            Assert.Equal(1, Compter(Libelle));
        }
    }
}
