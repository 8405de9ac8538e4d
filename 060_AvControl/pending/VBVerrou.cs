using System;
using System.Windows.Forms;
using IOLicence;
using LienSGBDM;
using LoadResources;
using RepClient;
using RepGestionBase.Utilitaire.MessageLog;
using TemplateObjet;

namespace AvControl
{
    /// <summary>
    /// Verrou d'une action soumise à un droit : si l'utilisateur du poste a le droit Droit,
    /// l'action (Valide, avec Args) se fait aussitôt ; sinon un responsable s'identifie et, s'il a
    /// le droit DroitAutorisation, l'action se fait en son nom (Msg.No_Profil) ; un refus ou un
    /// abandon lance Annule. Rend vrai si l'action a été autorisée.
    /// </summary>
    public static class VBVerrou
    {
        public static bool Autorisation(CSTRights Droit, CSTRights DroitAutorisation, Form Owner, MsgLogin Msg, TemplateDelegateP<object> Valide, params object[] Args)
        {
            return Autorisation(Droit, DroitAutorisation, Owner, Msg, Valide, null, Args);
        }

        public static bool Autorisation(CSTRights Droit, CSTRights DroitAutorisation, Form Owner, MsgLogin Msg, TemplateDelegateP<object> Valide, TemplateDelegateP<object> Annule, params object[] Args)
        {
            string profil = Verifie(Droit, DroitAutorisation, Owner);
            if (profil == null)
            {
                if (Annule != null) Annule(Args);
                return false;
            }
            if (Msg != null) Msg.No_Profil = profil;
            if (Valide != null) Valide(Args);
            return true;
        }

        /// <summary>
        /// Profil qui autorise l'action : celui du poste s'il a Droit, sinon celui du responsable
        /// identifié qui a DroitAutorisation ; null si personne ne l'autorise.
        /// </summary>
        public static string Verifie(CSTRights Droit, CSTRights DroitAutorisation, Form Owner)
        {
            RepStream poste = SGBDM.Replicateur;
            if (poste.CurrentRights != null && poste.CurrentRights[Droit])
                return poste.CurrentUser.No_Profil.ToString();
            using (FenetreVerrou f = new FenetreVerrou())
            {
                while (f.ShowDialog(Owner) == DialogResult.OK)
                {
                    RepConnectedUser responsable = Identifie(poste, f.Login, f.MotDePasse, f);
                    if (responsable == null)
                        continue;
                    if (Rights.FromString(responsable.Rights, false)[DroitAutorisation])
                        return responsable.No_Profil.ToString();
                    f.Erreur = LoadPack.Translate("Ce profil n'a pas le droit d'autoriser cette action.");
                }
            }
            return null;
        }

        // Ouvre une session du responsable sur le service du poste, le temps de lire ses droits.
        private static RepConnectedUser Identifie(RepStream Poste, string Login, string MotDePasse, FenetreVerrou Fenetre)
        {
            RepStream session = new RepStream();
            try
            {
                session.Open(new ProgressTraitment(null, LoadPack.Translate("Autorisation")), Poste.Host, Login, MotDePasse, new OpenConfig(), Poste.Port);
                return session.CurrentUser;
            }
            catch (Exception ex)
            {
                Fenetre.Erreur = LoadPack.Translate("Identification refusée : ") + ex.Message;
                return null;
            }
            finally
            {
                session.Close();
            }
        }
    }

    /// <summary>
    /// Identification d'un responsable : identifiant et mot de passe.
    /// </summary>
    public class FenetreVerrou : Form
    {
        private readonly TextBox _Login = new TextBox { Dock = DockStyle.Top };
        private readonly TextBox _Pass = new TextBox { Dock = DockStyle.Top, UseSystemPasswordChar = true };
        private readonly Label _Erreur = new Label { Dock = DockStyle.Top, AutoSize = true, ForeColor = System.Drawing.Color.Red };

        public FenetreVerrou()
        {
            Text = LoadPack.Translate("Autorisation d'un responsable");
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = MaximizeBox = false;
            ShowInTaskbar = false;
            Width = 320;
            Button ok = new Button { Text = LoadPack.Translate("Valider"), DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
            Button annule = new Button { Text = LoadPack.Translate("Annuler"), DialogResult = DialogResult.Cancel, Dock = DockStyle.Bottom };
            Controls.Add(_Erreur);
            Controls.Add(_Pass);
            Controls.Add(new Label { Text = LoadPack.Translate("Mot de passe"), Dock = DockStyle.Top });
            Controls.Add(_Login);
            Controls.Add(new Label { Text = LoadPack.Translate("Identifiant"), Dock = DockStyle.Top });
            Controls.Add(annule);
            Controls.Add(ok);
            AcceptButton = ok;
            CancelButton = annule;
            Height = 220;
        }

        public string Login { get { return _Login.Text.Trim(); } }
        public string MotDePasse { get { return _Pass.Text; } }
        public string Erreur { set { _Erreur.Text = value; _Pass.Text = ""; } }
    }
}
