/*
 * Starts repservice.exe under mono with a freshly made certificate, a rewritten configuration copy
 * and a local mail server stub. It then connects a RepStream client, retrying until the service
 * answers. xUnit creates the class per test, so each test gets its own folder, process and client,
 * and Dispose tears them down in reverse. One test queues a mail and waits for the stub to store
 * it. The other checks the service version, URI building and file upload.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using norroZo.IMail;
using Npgsql;
using RepClient;
using Stubs.Mail;
using TemplateObjet;
using Xunit;

namespace Magasin.Tests.Programs
{
    /// <summary>
    /// repservice.exe lancé sous mono comme le dit le README (conf= une copie de repdconf.xml), avec un serveur de
    /// courriel (stubs/Mail) pour MailServerURL ; le client est RepStream.
    /// </summary>
    public class RepServiceTests : IDisposable
    {
        /// <summary>
        /// Each instance works in its own temporary folder, which holds the certificate,
        /// configuration, mails and uploads, and is deleted in Dispose.
        /// </summary>
        private readonly string _Dossier = Path.Combine(Path.GetTempPath(), "repservice-" + Guid.NewGuid().ToString("N"));
        private readonly ServeurMail _Courriel;
        private readonly Process _Service;
        private readonly RepStream _Client = new RepStream();
        private readonly ProgressTraitment _Pt = new ProgressTraitment(null, "Essai");
        private readonly System.Text.StringBuilder _Sortie = new System.Text.StringBuilder();

        private void Openssl(string Args)
        {
            // Standard error is read to the end before waiting, so openssl cannot stall on a full
            // pipe. Its exit code is not checked.
            ProcessStartInfo Psi = new ProcessStartInfo("openssl", Args) { WorkingDirectory = _Dossier, UseShellExecute = false, RedirectStandardError = true };
            using (Process P = Process.Start(Psi)) { P.StandardError.ReadToEnd(); P.WaitForExit(); }
        }

        public RepServiceTests()
        {
            Directory.CreateDirectory(Path.Combine(_Dossier, "courriel"));
            // A self-signed key and certificate for localhost, written into the test folder.
            Openssl("req -x509 -newkey rsa:2048 -nodes -keyout k.pem -out c.pem -days 2 -subj /CN=localhost");
            // Packs the key and certificate into repservice.pfx with an empty export password.
            Openssl("pkcs12 -export -in c.pem -inkey k.pem -out repservice.pfx -passout pass: -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
            int PortCourriel = 3252, PortService = 3251; // ListenPort est un short : un port au-dessous de 32768
            _Courriel = new ServeurMail(PortCourriel, Path.Combine(_Dossier, "courriel"));
            NpgsqlConnectionStringBuilder Db = new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("MAGASIN_DB"));
            // The configuration found by Racine is rewritten by exact text matches. This sets the
            // service and mail ports, the database port and name taken from MAGASIN_DB, a fixed
            // password hash, and an empty licence URL. A default that does not match its text
            // exactly stays unchanged.
            string Conf = File.ReadAllText(Path.Combine(Racine(), "build", "repservice", "repdconf.xml"))
                .Replace("<ListenPort>3000</ListenPort>", "<ListenPort>" + PortService + "</ListenPort>")
                .Replace("<Port>5432</Port>", "<Port>" + Db.Port + "</Port>").Replace("<Path>magasin</Path>", "<Path>" + Db.Database + "</Path>")
                .Replace("<PasswordMD5></PasswordMD5>", "<PasswordMD5>5ebe2294ecd0e0f08eab7690d2a6ee69</PasswordMD5>")
                .Replace("<Port>2525</Port>", "<Port>" + PortCourriel + "</Port>")
                .Replace("<LicenceServerURL>http://127.0.0.1:3001/licence</LicenceServerURL>", "<LicenceServerURL></LicenceServerURL>");
            File.WriteAllText(Path.Combine(_Dossier, "repdconf.xml"), Conf);
            ProcessStartInfo Psi = new ProcessStartInfo("mono", string.Format("\"{0}\" conf=\"{1}\"", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "repservice.exe"), Path.Combine(_Dossier, "repdconf.xml")))
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            _Service = Process.Start(Psi);
            // Output events arrive on other threads, so lines are appended under a lock. The
            // collected text becomes the exception message if the service never answers.
            _Service.OutputDataReceived += delegate (object o, DataReceivedEventArgs e) { lock (_Sortie) _Sortie.AppendLine(e.Data); };
            _Service.ErrorDataReceived += delegate (object o, DataReceivedEventArgs e) { lock (_Sortie) _Sortie.AppendLine(e.Data); };
            _Service.BeginOutputReadLine();
            _Service.BeginErrorReadLine();
            // The shared progress object gets five steps before any client call reports through
            // it.
            for (int i = 0; i < 5; i++) _Pt.Stats.AddStep(new ProgressStep());
            // Failures are retried every 500 ms while the process is alive and Essai is below 60,
            // so about 30 s. After that, or once the process exits, the second catch takes over.
            for (int Essai = 0; ; Essai++)
            {
                try
                {
                    _Client.Open(_Pt, "127.0.0.1", "admin", "secret", new OpenConfig(), PortService);
                    break;
                }
                catch (Exception) when (Essai < 60 && !_Service.HasExited)
                {
                    Thread.Sleep(500);
                }
                catch (Exception Except)
                {
                    // A constructor that throws never reaches the test or xUnit's Dispose, so the
                    // process, stub and folder are released here before rethrowing.
                    Dispose();
                    throw new Exception(_Sortie.ToString(), Except);
                }
            }
        }

        private static string Racine()
        {
            string Dir = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up parent folders. If none holds the file, GetDirectoryName finally returns
            // null and Path.Combine throws ArgumentNullException.
            while (!File.Exists(Path.Combine(Dir, "build", "repservice", "repdconf.xml")))
                Dir = Path.GetDirectoryName(Dir.TrimEnd(Path.DirectorySeparatorChar));
            return Dir;
        }

        public void Dispose()
        {
            // A failing Close is ignored so the service and the mail stub are still stopped.
            try { _Client.Close(); } catch { }
            if (!_Service.HasExited) _Service.Kill();
            _Service.WaitForExit(10000);
            _Service.Dispose();
            _Courriel.Dispose();
            try { Directory.Delete(_Dossier, true); } catch { }
        }

        [Fact]
        public void ServiceDemarre_CourrielEnFileRemisSansAutreCommande()
        {
            PlugIns.PluginManager Plugins = PlugIns.PluginManager.DefaultManager; // Comme le frontal à son démarrage (le type du message est connu)
            UMessage Message = new UMessage { Subject = "Compte rendu", BigBody = "<p>Bonjour</p>" };
            Message.AddRecipient("gerant@exemple.fr");
            _Client.EnqueueWork(_Pt, Message);
            // Polls up to 40 times every 250 ms, about 10 s, for the stub to write a file.
            for (int i = 0; i < 40 && Directory.GetFiles(Path.Combine(_Dossier, "courriel")).Length == 0; i++) Thread.Sleep(250);
            // Single also fails if more than one message was stored.
            Assert.Contains("Subject: Compte rendu", File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(_Dossier, "courriel")))));
        }

        [Fact]
        public void ServiceDemarre_CoteWebEmployeParLeClient()
        {
            Assert.True(new Version(_Client.CurrentService.ProductRevision).Major >= 5);
            // The client builds plain http URIs even though a pfx exists in the test folder.
            Assert.Equal("http", _Client.CreateURI("/core/api/ACL.SSL").Scheme);
            string Fichier = Path.Combine(_Dossier, "envoi.txt");
            File.WriteAllText(Fichier, "contenu envoyé");
            _Client.UploadFile(_Pt, Fichier, "essai/envoi.txt");
            // The upload lands under zone in the test folder, next to the configuration copy.
            Assert.True(File.Exists(Path.Combine(_Dossier, "zone", "essai", "envoi.txt")));
        }
    }
}
