using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using LienSGBDM;
using NetworkLayer.Utilitaires;
using Npgsql;
using RepClient;
using SQL = global::RepGestionSQL;
using TemplateObjet;
using TemplateObjet.ParamsControl;

namespace Magasin.Tests.Ventes
{
    /// <summary>
    /// Session d'un poste de vente comme l'ouvre le front end : le service de réplication démarré sur
    /// MAGASIN_DB (port libre de 127.0.0.1), SGBDM.Replicateur connecté en « caisse » (droits Rights),
    /// SGBDM.ListeConnexions sur la même base, l'utilisateur posé dans Parametre.CurrentUser.
    /// </summary>
    public sealed class SessionDeVente : IDisposable
    {
        private readonly string _Dossier = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly global::RepDaemon.RepDaemon _Service;
        private readonly SQL.ISqlConnectionsPool _Pool;
        public readonly string Base = Environment.GetEnvironmentVariable("MAGASIN_DB");
        /// <summary>Instructions SQL qui retirent à la fin les lignes que le test a posées (la base est partagée).</summary>
        public string Nettoyage = "";

        /// <summary>Le service de la session (sa licence : Service.Daemon.Licence).</summary>
        public global::RepDaemon.RepDaemon Service { get { return _Service; } }

        /// <param name="Licence">La licence que le test donne au service (lue comme de son serveur de licences), sinon aucune.</param>
        public SessionDeVente(string Rights = "", string Licence = null)
        {
            Directory.CreateDirectory(_Dossier);
            Openssl("req -x509 -newkey rsa:2048 -nodes -keyout k.pem -out c.pem -days 2 -subj /CN=localhost");
            Openssl("pkcs12 -export -in c.pem -inkey k.pem -out s.pfx -passout pass: -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
            NpgsqlConnectionStringBuilder Db = new NpgsqlConnectionStringBuilder(Base);
            RepConfig Config = new RepConfig { ListenAddress = "127.0.0.1", ListenPort = 0, CertificateFile = "s.pfx", NoMagasin = "1", NUR = 1 };
            Config.SQLServerURL = new VNWURL { Host = Db.Host, Port = (ushort)Db.Port, User = Db.Username, Password = Db.Password ?? "", Path = Db.Database };
            if (Licence != null)
            {
                File.WriteAllText(Path.Combine(_Dossier, "licence.xml"), Licence);
                Config.LicenceServerURL = new Uri(Path.Combine(_Dossier, "licence.xml")).AbsoluteUri;
            }
            Config.Users = new[] { new RepConfig.Utilisateur { Login = "caisse", PasswordMD5 = "5ebe2294ecd0e0f08eab7690d2a6ee69", No_Profil = 1, ProfilToken = TokenKind.Supervision, Rights = Rights } };
            _Service = new global::RepDaemon.RepDaemon(Path.Combine(_Dossier, "repdconf.xml"), Config);
            if (!_Service.Start()) throw new InvalidOperationException(Convert.ToString(_Service.LastStartError));
            _Pool = SGBDM.ListeConnexions;
            SGBDM.ListeConnexions = new SQL.SqlConnectionsPool(Base);
            ProgressTraitment Connexion = new ProgressTraitment(null, "Connexion");
            for (int i = 0; i < 5; i++) Connexion.Stats.AddStep(new ProgressStep());
            SGBDM.Replicateur.Open(Connexion, "127.0.0.1", "caisse", "secret", new OpenConfig(), _Service.LocalPort);
            Parametre.CurrentUser.Connect(new ParamsValues { Username = "caisse", No_Profil = "1", No_Magasin = SGBDM.Replicateur.CurrentService.NoMagasin });
        }

        private readonly System.Collections.Specialized.NameValueCollection _Reglages = new System.Collections.Specialized.NameValueCollection();

        /// <summary>
        /// L'utilisateur connecté avec les réglages du poste (nom du paramètre, valeur, ...; ajoutés à ceux déjà donnés) comme
        /// le front end les prend (frontend.exe.config) : ConnexionPoste garde ceux que les plug-ins déclarent.
        /// </summary>
        public void Poste(params string[] Reglages)
        {
            PlugIns.PluginManager.DefaultManager.SetParamsList(ParamsSet.Global);
            for (int i = 0; i < Reglages.Length; i += 2) _Reglages[Reglages[i]] = Reglages[i + 1];
            using (var Lien = new global::FrontEnd.ConnexionPoste(_Reglages))
            {
                Lien.Poste.Username = "caisse";
                Lien.Poste.No_Profil = "1";
                Lien.Poste.No_Magasin = SGBDM.Replicateur.CurrentService.NoMagasin;
                Parametre.CurrentUser.Connect(Lien.Poste);
            }
        }

        private void Openssl(string Args)
        {
            ProcessStartInfo Psi = new ProcessStartInfo("openssl", Args) { WorkingDirectory = _Dossier, UseShellExecute = false, RedirectStandardError = true };
            using (Process P = Process.Start(Psi)) { P.StandardError.ReadToEnd(); P.WaitForExit(); }
        }

        /// <summary>Exécute des instructions SQL sur la base de la session.</summary>
        public void Sql(string Instructions)
        {
            using (NpgsqlConnection C = new NpgsqlConnection(Base))
            using (NpgsqlCommand Cmd = new NpgsqlCommand(Instructions, C))
            {
                C.Open();
                Cmd.ExecuteNonQuery();
            }
        }

        /// <summary>La première valeur que rend la requête, en texte ("" sans ligne).</summary>
        public string Valeur(string Requete)
        {
            using (NpgsqlConnection C = new NpgsqlConnection(Base))
            using (NpgsqlCommand Cmd = new NpgsqlCommand(Requete, C))
            {
                C.Open();
                return Convert.ToString(Cmd.ExecuteScalar());
            }
        }

        private static readonly System.Reflection.MethodInfo _TabChamp = typeof(MelnoBex.VTextBox).GetMethod("ProcessCmdKey", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        private static readonly System.Reflection.MethodInfo _ToucheFenetre = typeof(Form).GetMethod("ProcessCmdKey", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

        /// <summary>Tab frappé dans un champ d'un écran de vente.</summary>
        public static void Tab(MelnoBex.VTextBox Champ)
        {
            _TabChamp.Invoke(Champ, new object[] { Message.Create(IntPtr.Zero, 0x100, (IntPtr)Keys.Tab, IntPtr.Zero), Keys.Tab });
        }

        private static readonly System.Reflection.MethodInfo _Poster = typeof(Control).Assembly.GetType("System.Windows.Forms.XplatUI")
            .GetMethods(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)
            .First(m => m.Name == "PostMessage" && m.GetParameters().Length == 4 && m.GetParameters()[0].ParameterType == typeof(IntPtr));

        /// <summary>
        /// Touches frappées au contrôle de la fenêtre qui a le focus, comme la boucle des fenêtres (Application.Run) les mène :
        /// PreProcessControlMessage (PreviewKeyDown, touches de commande des parents, touches de dialogue), puis le message
        /// WM_KEYDOWN posté à sa fenêtre (KeyDown, caractère) s'il reste à traiter.
        /// </summary>
        public static void Frappe(Control Fenetre, params Keys[] Touches)
        {
            Func<Control, Control> Focus = null;
            Focus = c => c.Focused ? c : c.Controls.Cast<Control>().Select(Focus).FirstOrDefault(f => f != null);
            foreach (Keys Touche in Touches)
            {
                Control Cible = Focus(Fenetre);
                Message m = Message.Create(Cible.Handle, 0x100, (IntPtr)Touche, IntPtr.Zero);
                if (Cible.PreProcessControlMessage(ref m) != PreProcessControlState.MessageProcessed)
                    _Poster.Invoke(null, new object[] { Cible.Handle, Enum.ToObject(_Poster.GetParameters()[1].ParameterType, 0x100), (IntPtr)Touche, IntPtr.Zero });
                Application.DoEvents();
            }
        }

        /// <summary>Texte (chiffres, lettres capitales, point décimal) tapé au contrôle qui a le focus, puis Fin (Tab par défaut).</summary>
        public static void Tape(Control Fenetre, string Texte, Keys Fin = Keys.Tab)
        {
            Frappe(Fenetre, Texte.Select(c => c == '.' ? Keys.OemPeriod : (Keys)c).Concat(new[] { Fin }).ToArray());
        }

        /// <summary>Clic gauche au point P du contrôle : ses messages sont postés au contrôle visible qui est sous ce point.</summary>
        public static void Clic(Control Controle, System.Drawing.Point P)
        {
            for (Control Enfant; (Enfant = Controle.GetChildAtPoint(P, GetChildAtPointSkip.Invisible)) != null; Controle = Enfant)
                P = Enfant.PointToClient(Controle.PointToScreen(P));
            foreach (int Msg in new[] { 0x201, 0x202 })
                _Poster.Invoke(null, new object[] { Controle.Handle, Enum.ToObject(_Poster.GetParameters()[1].ParameterType, Msg), (IntPtr)(Msg == 0x201 ? 1 : 0), (IntPtr)((P.Y << 16) | P.X) });
            Application.DoEvents();
        }

        /// <summary>
        /// Touche de commande frappée dans la fenêtre ; tant que le minuteur rendu vit, « Oui » (ou Choix) répond aux
        /// questions (MessageBox) qu'elle pose.
        /// </summary>
        public static IDisposable ToucheAvecOui(Form Fenetre, Keys Touche, DialogResult Choix = DialogResult.Yes)
        {
            IDisposable Reponse = Reponses(Choix);
            _ToucheFenetre.Invoke(Fenetre, new object[] { Message.Create(Fenetre.Handle, 0x100, (IntPtr)Touche, IntPtr.Zero), Touche });
            return Reponse;
        }

        /// <summary>Tant que le minuteur rendu vit, chaque message (MessageBox) montré est lu (Lu) puis répondu par Choix.</summary>
        public static IDisposable Reponses(DialogResult Choix, Action<string> Lu = null)
        {
            var Reponse = new Timer { Interval = 50 };
            Reponse.Tick += (o, e) =>
            {
                foreach (Form f in Application.OpenForms.OfType<Form>().Where(f => f.GetType().Name.Contains("MessageBox")).ToList())
                {
                    if (Lu != null) Lu(Convert.ToString(f.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(f)));
                    f.DialogResult = Choix;
                }
            };
            Reponse.Start();
            return Reponse;
        }

        /// <summary>Fait tourner la boucle des fenêtres jusqu'à Condition (30 s au plus).</summary>
        public static bool Attendre(Func<bool> Condition)
        {
            for (int i = 0; i < 1200 && !Condition(); i++) { Application.DoEvents(); System.Threading.Thread.Sleep(25); }
            return Condition();
        }

        public void Dispose()
        {
            if (Nettoyage != "") Sql(Nettoyage);
            SGBDM.Replicateur.Close();
            SGBDM.ListeConnexions = (SQL.SqlConnectionsPool)_Pool;
            _Service.Stop();
            Directory.Delete(_Dossier, true);
        }
    }

    /// <summary>
    /// Le ticket du poste sort sur l'imprimante ESC/POS simulée jusqu'au Dispose, qui rend le port d'origine et fait oublier au
    /// module du ticket l'en-tête du magasin qu'il garde pour le poste (les autres tests impriment leur magasin).
    /// </summary>
    internal sealed class TicketSur : IDisposable
    {
        private readonly global::Port.TOptionPort _Port = ImpressionDirect.ParamIDirect.OptionIDirect.PortTicket;

        public TicketSur(Magasin.Tests.Ports.Peripherique<Stubs.Devices.ImprimanteEscPos> Imprimante)
        {
            ImpressionDirect.ParamIDirect.OptionIDirect.PortTicket = new global::Port.TOptionFichier { Chemin = Imprimante.Paire.CotePoste };
        }

        public void Dispose()
        {
            ImpressionDirect.ParamIDirect.OptionIDirect.PortTicket = _Port;
            object Entete = typeof(ImpressionDirect.Ticket.TicketEpson).GetField("_InfoTicket", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            Entete.GetType().GetField("Lecture").SetValue(Entete, false);
        }
    }
}
