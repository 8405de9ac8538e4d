using System;
using System.Collections.Specialized;
using System.Threading;
using System.Windows.Forms;
using AvForm;
using LienSGBDM;
using LoadResources;
using RepClient;
using RepClient.Constantes;
using TemplateObjet;
using TemplateObjet.ParamsControl;

namespace FrontEnd
{
    /// <summary>
    /// Le lien du poste avec le service de réplication selon les réglages du poste (paramètres des plug-ins que le
    /// fichier de réglages ou les arguments donnent sous leur nom) : adresse ParamsRepLinkHost, port ParamsRepLinkPort,
    /// compression ParamsRepLinkActivateZip, connexion automatique ParamsAutoConnect avec ParamsAutoConnectProfil et
    /// ParamsAutoConnectPassword ; host, port, user et pass les remplacent ; sans profil, il est demandé avec son mot de passe. Le lien ouvert, Surveiller déconnecte le
    /// profil resté IdleMaxTime minutes sans clavier ni souris (0 : jamais ; pas pendant un transfert de fichier), et,
    /// quand le lien tombe sans que le programme l'ait fermé, propose de se reconnecter (ParamsRepAutoReconnect, le mot
    /// de passe gardé par le lien ou demandé selon ParamsRepAutoReconnectAskPassword) ; sinon le programme s'arrête.
    /// Le lien ouvert recopie au service les lignes des journaux du poste (StartReplicateLogs).
    /// </summary>
    public class ConnexionPoste : IMessageFilter, IDisposable
    {
        public readonly ParamsValues Poste = new ParamsValues();
        private readonly NameValueCollection _Reglages;
        private DateTime _DerniereAction = DateTime.Now;
        private readonly System.Windows.Forms.Timer _Minuteur = new System.Windows.Forms.Timer { Interval = 10000 };
        private SynchronizationContext _Fenetres;
        private bool _Reconnexion;

        public ConnexionPoste(NameValueCollection Reglages)
        {
            _Reglages = Reglages;
            foreach (string Cle in Reglages)
                if (Cle != null && ParamsSet.Global[Cle] != null)
                    Poste.SetValue(Cle, Reglages[Cle]);
        }

        private string Reglage(string Cle, string Parametre, bool Actif = true)
        {
            return _Reglages[Cle] ?? (Actif ? Poste.GetString(Parametre) : "");
        }

        /// <summary>
        /// Ouvre le lien du programme (SGBDM.Replicateur) avec les réglages du poste.
        /// </summary>
        public void Ouvrir(ProgressTraitment Traitment)
        {
            bool Auto = Poste.GetBool("ParamsAutoConnect");
            string Profil = Reglage("user", "ParamsAutoConnectProfil", Auto), MotDePasse = Reglage("pass", "ParamsAutoConnectPassword", Auto);
            // Sans profil (ni connexion automatique ni user) : le profil et son mot de passe sont demandés.
            if (Profil == "" && (!DemandeConnexion(ref Profil, out MotDePasse) || Profil == ""))
                throw new OperationCanceledException(LoadPack.Translate("Connexion annulée."));
            SGBDM.Replicateur.DisableZipping = !Poste.GetBool("ParamsRepLinkActivateZip");
            SGBDM.Replicateur.StorePassword = !Poste.GetBool("ParamsRepAutoReconnectAskPassword");
            SGBDM.Replicateur.Open(Traitment, Reglage("host", "ParamsRepLinkHost"), Profil, MotDePasse, new OpenConfig(), Convert.ToInt32(Reglage("port", "ParamsRepLinkPort")));
            SGBDM.Replicateur.StartReplicateLogs();
        }

        /// <summary>
        /// Surveille le lien ouvert depuis le fil des fenêtres : inactivité et chute du lien.
        /// </summary>
        public void Surveiller()
        {
            _Fenetres = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
            Application.AddMessageFilter(this);
            SGBDM.Replicateur.LinkStatusChange += Lien_Change;
            _Minuteur.Tick += delegate { VerifieInactivite(DateTime.Now); };
            _Minuteur.Start();
        }

        private void Lien_Change(RepStream Lien)
        {
            if (Lien.LinkState == RepLinkStatus.Disconnected && Lien.IsLinkHaveBeenBroken)
                _Fenetres.Post(delegate { Deconnecte(); }, null);
        }

        /// <summary>Arrête la surveillance.</summary>
        public void Dispose()
        {
            _Minuteur.Dispose();
            Application.RemoveMessageFilter(this);
            SGBDM.Replicateur.LinkStatusChange -= Lien_Change;
        }

        /// <summary>Clavier et souris comptent comme activité.</summary>
        public bool PreFilterMessage(ref Message m)
        {
            if ((m.Msg >= 0x100 && m.Msg <= 0x109) || (m.Msg >= 0x200 && m.Msg <= 0x20E))
                _DerniereAction = DateTime.Now;
            return false;
        }

        /// <summary>
        /// Déconnecte le profil inactif depuis plus de IdleMaxTime minutes à l'heure Maintenant ; vrai s'il l'a été.
        /// </summary>
        public bool VerifieInactivite(DateTime Maintenant)
        {
            int Minutes = Poste.GetInt32("IdleMaxTime");
            if (Minutes <= 0 || (SGBDM.Replicateur.LinkState & RepLinkStatus.Connected) == 0
                || SGBDM.Replicateur.ShouldSuspendIdleCheckCounter > 0 || Maintenant - _DerniereAction < TimeSpan.FromMinutes(Minutes))
                return false;
            SGBDM.Replicateur.Close(RepBrokeReason.IdleTimeOut);
            return true;
        }

        private void Deconnecte()
        {
            if (_Reconnexion || SGBDM.Replicateur.LinkState != RepLinkStatus.Disconnected)
                return;
            _Reconnexion = true;
            try
            {
                string Raison = EnumDescription.ReturnDescription(SGBDM.Replicateur.BrokeReason);
                while (Poste.GetBool("ParamsRepAutoReconnect") && MessageBox.Show(LoadPack.StringFormat("{0}\nVoulez-vous vous reconnecter ?", Raison),
                    LoadPack.Translate("Connexion"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    string MotDePasse = SGBDM.Replicateur.LastPassword, Profil = SGBDM.Replicateur.LastAuthentificatedUser.Login;
                    if (!SGBDM.Replicateur.StorePassword && !DemandeConnexion(ref Profil, out MotDePasse))
                        continue;
                    try
                    {
                        SGBDM.Replicateur.Open(new ProgressTraitment(null, "Connexion"), SGBDM.Replicateur.Host, Profil,
                            MotDePasse, new OpenConfig(), SGBDM.Replicateur.Port);
                        SGBDM.Replicateur.StartReplicateLogs();
                        _DerniereAction = DateTime.Now;
                        return;
                    }
                    catch (Exception Except)
                    {
                        MessageBox.Show(Except.Message, LoadPack.Translate("Connexion"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                Application.Exit();
            }
            finally
            {
                _Reconnexion = false;
            }
        }

        /// <summary>Demande le mot de passe du profil donné, ou le profil et son mot de passe quand Profil est vide.</summary>
        private static bool DemandeConnexion(ref string Profil, out string MotDePasse)
        {
            bool AvecProfil = Profil == "";
            using (VForm Fenetre = new VForm { Text = LoadPack.Translate(AvecProfil ? "Connexion" : "Mot de passe"), ClientSize = new System.Drawing.Size(260, AvecProfil ? 90 : 70), StartPosition = FormStartPosition.CenterScreen })
            {
                // Le profil au-dessus du mot de passe (le dernier ancré en haut l'est le premier), saisi d'abord.
                TextBox Nom = new TextBox { Name = "Profil", Dock = DockStyle.Top, Visible = AvecProfil, TabIndex = 0 };
                TextBox Saisie = new TextBox { Name = "MotDePasse", PasswordChar = '*', Dock = DockStyle.Top, TabIndex = 1 };
                Button Valider = new Button { Text = LoadPack.Translate("Valider"), DialogResult = DialogResult.OK, Dock = DockStyle.Bottom, TabIndex = 2 };
                Fenetre.Controls.Add(Saisie);
                Fenetre.Controls.Add(Nom);
                Fenetre.Controls.Add(Valider);
                Fenetre.AcceptButton = Valider;
                MotDePasse = Fenetre.ShowDialog() == DialogResult.OK ? Saisie.Text : "";
                if (AvecProfil)
                    Profil = Nom.Text;
                return Fenetre.DialogResult == DialogResult.OK;
            }
        }
    }
}
