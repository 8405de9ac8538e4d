using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using NetworkLayer.Comm;
using NetworkLayer.Utilitaires;
using Npgsql;
using RepClient;
using RepCommon.Constantes;
using RepGestionBase.Replication;
using Xunit;

namespace Magasin.Tests.RepDaemon
{
    /// <summary>
    /// Le service démarré sur un port libre de 127.0.0.1, avec la base MAGASIN_DB, un certificat fait par openssl
    /// et un utilisateur « caisse » (mot de passe « secret »). Le client parle comme RepStream.
    /// </summary>
    public class RepDaemonTests : IDisposable
    {
        private readonly string _Dossier = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly global::RepDaemon.RepDaemon _Service;
        private readonly VNWClient _Client = new VNWClient();

        public RepDaemonTests()
        {
            Directory.CreateDirectory(_Dossier);
            Openssl("req -x509 -newkey rsa:2048 -nodes -keyout k.pem -out c.pem -days 2 -subj /CN=localhost");
            Openssl("pkcs12 -export -in c.pem -inkey k.pem -out s.pfx -passout pass: -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
            NpgsqlConnectionStringBuilder Db = new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("MAGASIN_DB"));
            RepConfig Config = new RepConfig { ListenAddress = "127.0.0.1", ListenPort = 0, CertificateFile = "s.pfx", NoMagasin = "1", NUR = 1 };
            Config.SQLServerURL = new VNWURL { Host = Db.Host, Port = (ushort)Db.Port, User = Db.Username, Password = Db.Password ?? "", Path = Db.Database };
            Config.Users = new[] { new RepConfig.Utilisateur { Login = "caisse", PasswordMD5 = "5ebe2294ecd0e0f08eab7690d2a6ee69", No_Profil = 1, ProfilToken = TokenKind.Supervision } };
            _Service = new global::RepDaemon.RepDaemon(Path.Combine(_Dossier, "repdconf.xml"), Config);
            Assert.True(_Service.Start(), Convert.ToString(_Service.LastStartError));
            _Client.Open("127.0.0.1", _Service.LocalPort);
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

        /// <summary>
        /// Envoie la requête ; rend les paquets de la réponse jusqu'au code final (le dernier).
        /// </summary>
        private List<VNWPacket> Envoyer(VNWPacket Requete)
        {
            _Client.SendMsg(Requete);
            List<VNWPacket> R = new List<VNWPacket>();
            do R.Add(_Client.WaitNewMsg(20000)); while (R[R.Count - 1].iResponse <= 200);
            return R;
        }

        /// <summary>
        /// La connexion de RepStream : service identifié par son certificat, clef de session, défi du mot de passe.
        /// Rend le code de réponse à « pass ».
        /// </summary>
        private int Connecter(string Login, string MotDePasse)
        {
            Assert.Equal(250, Envoyer(VNWPacket.BuildQuery("hello", "3"))[1].iResponse);
            RepServerInfos Infos = RepServerInfos.LoadFromXML(Envoyer(VNWPacket.BuildQuery("serverinfos"))[0].Data);
            RSA Cle = (RSA)X509Utils.LoadFromPEM(Infos.PEMCertificate).PublicKey.Key;
            string Defi = "", Attendu = "";
            VNWAuthChallengeResponse.GenerateChallenge(Cle, ref Defi, ref Attendu);
            Assert.Equal(Attendu, Envoyer(VNWPacket.BuildQuery("checkkey", Defi))[0].Data);
            _Client.EndPointCaps.GenerateKey();
            Assert.Equal(250, Envoyer(VNWPacket.BuildQuery("deskey", "#(DES) " + Convert.ToBase64String(Cle.Encrypt(_Client.EndPointCaps.CryptProvider.Key, RSAEncryptionPadding.Pkcs1))))[0].iResponse);
            VNWPacket Pkt = VNWPacket.BuildQuery("user", Login + " *PC:TEST*");
            Pkt.SetEncryption(VNWCrypting.CryptData);
            string DefiMdp = Regex.Match(Envoyer(Pkt)[0].Data, "<(.*)>").Groups[1].Value;
            string Md5 = BitConverter.ToString(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(MotDePasse))).Replace("-", "").ToLower();
            Pkt = VNWPacket.BuildQuery("pass", "challenge " + VNWAuthChallengeResponse.GetResponse("_" + Md5, DefiMdp));
            Pkt.SetEncryption(VNWCrypting.CryptData);
            return Envoyer(Pkt)[0].iResponse;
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

        private static RepJob Lot(params Instruction[] Instructions)
        {
            return new RepJob(new Operation { Instructions = new Instructions(Instructions) }, JobTypes.Standard, RepJob.OperationWay.Normal);
        }

        [Fact]
        public void Connexion_MauvaisMotDePasse_Refusee()
        {
            Assert.Equal(530, Connecter("caisse", "faux"));
            Assert.Equal(530, Envoyer(VNWPacket.BuildQuery("userinfos"))[0].iResponse);
        }

        [Fact]
        public void Lot_EnvoyeParRepStream_AppliqueEnBase_Rend250EtLaCle()
        {
            RepStream R = new RepStream();
            TemplateObjet.ProgressTraitment Pt = new TemplateObjet.ProgressTraitment(null, "Essai");
            for (int i = 0; i < 5; i++) Pt.Stats.AddStep(new TemplateObjet.ProgressStep()); // Les étapes de la connexion
            R.Open(Pt, "127.0.0.1", "caisse", "secret", new OpenConfig(), _Service.LocalPort);
            try
            {
                Assert.Equal(TokenKind.Supervision, R.CurrentUser.ProfilToken);
                string Libelle = Guid.NewGuid().ToString("N");
                InstructionInsert Insert = new InstructionInsert("categorie1", new Field("libelle", Libelle));
                RepMessage Reponse = R.Send(Pt, global::RepDaemon.RepJobSerialiseur.BuildQuery("", Lot(Insert)));
                Assert.Equal(250, (int)Reponse.AnswerCode);
                NoReturns Retours = TemplateObjet.SerializableXml<NoReturns>.LoadFromXML(Reponse.StrErr);
                Assert.NotEqual("", Retours.ReturnNo_Interne(Insert));
                Assert.Equal(1, Compter(Libelle));
            }
            finally
            {
                R.Close();
            }
        }

        [Fact]
        public void Lot_EnEchec_AnnuleDansSaTransaction()
        {
            Assert.Equal(250, Connecter("caisse", "secret"));
            string Nom = Envoyer(VNWPacket.BuildQuery("TRANSACTION", ""))[0].Data;
            string Libelle = Guid.NewGuid().ToString("N");
            Assert.Equal(250, Envoyer(global::RepDaemon.RepJobSerialiseur.BuildQuery(Nom, Lot(new InstructionInsert("categorie1", new Field("libelle", Libelle)))))[0].iResponse);
            VNWPacket Reponse = Envoyer(global::RepDaemon.RepJobSerialiseur.BuildQuery(Nom, Lot(new InstructionInsert("categorie1", new Field("colonne_absente", 1)))))[0];
            Assert.Equal(550, Reponse.iResponse);
            Assert.Contains("colonne_absente", Reponse.Data);
            Assert.Equal(501, Envoyer(VNWPacket.BuildQuery("COMMIT", Nom))[0].iResponse); // La transaction a été annulée
            Assert.Equal(0, Compter(Libelle));
        }

        [Fact]
        public void Fichier_EnvoyeEtRelu_SurLePortDuService()
        {
            Assert.Equal(250, Connecter("caisse", "secret"));
            RepConnectedUser U = RepConnectedUser.LoadFromXML(Envoyer(VNWPacket.BuildQuery("userinfos"))[0].Data);
            HttpClient Anonyme = new HttpClient { BaseAddress = "http://127.0.0.1:" + _Service.LocalPort };
            WebException Refus = Assert.Throws<WebException>(() => Anonyme.DownloadString("/core/api/Files.GetTmpFilename"));
            Assert.Equal(HttpStatusCode.Forbidden, ((HttpWebResponse)Refus.Response).StatusCode);

            HttpClient WC = new HttpClient { BaseAddress = "http://127.0.0.1:" + _Service.LocalPort, PolarisSessionID = U.WebSessionId };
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
            Assert.Equal(250, Connecter("caisse", "secret"));
            List<VNWPacket> Liste = Envoyer(VNWPacket.BuildQuery("UTIL"));
            string Libelle = new TechUtils.Utilitaires.ExtentionPg_trgm().ToString();
            Assert.Contains(Liste, p => p.Data == Libelle);
            Assert.Equal(530, Envoyer(VNWPacket.BuildQuery("UTIL " + Libelle))[0].iResponse);
        }

        public class ArgsEssai : TemplateObjet.SerializableXml<ArgsEssai>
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
            Assert.Equal(250, Connecter("caisse", "secret"));
            Assert.Equal(530, Envoyer(VNWPacket.BuildQuery("CRON RUN Tâche d'essai"))[0].iResponse); // Aucune licence ne couvre le plug-in

            string Libelle = Guid.NewGuid().ToString("N");
            PlugIns.PluginCronTache Entree = (PlugIns.PluginCronTache)Array.Find(PlugIns.PluginManager.DefaultManager.GetAllEntries(), e => e.Title == "Tâche d'essai");
            Assert.True(_Service.ExecuterTache(Entree, new global::RepDaemon.TachePlanifiee { Nom = Entree.Title, Args = new ArgsEssai { Libelle = Libelle }.ToXml() }));
            Assert.Equal(1, Compter(Libelle));
        }
    }
}
