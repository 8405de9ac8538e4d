using System;
using System.Windows.Forms;
using IOLicence;
using LienSGBDM;
using LoadResources;
using RepClient;
using TemplateObjet;

namespace AvControl
{
    /// <summary>
    /// Verrou d'une action soumise à un droit : si l'utilisateur du poste a le droit Droit,
    /// l'action (Valide, avec Args) se fait dès le retour de l'appelant ; sinon un responsable s'identifie et, s'il a
    /// le droit DroitAutorisation, l'action se fait en son nom (Msg.No_Profil) ; un refus ou un
    /// abandon lance Annule. Rend vrai si l'action a été autorisée.
    /// </summary>
    public static partial class VBVerrou
    {
        /// <summary>
        /// Profil qui autorise l'action : celui du poste s'il a Droit, sinon celui du responsable
        /// identifié qui a DroitAutorisation ; null si personne ne l'autorise.
        /// </summary>
        public static string Verifie(CSTRights Droit, CSTRights DroitAutorisation, Form Owner)
        {
            string profil, login;
            CSTRights utilise;
            return Verifie(Droit, DroitAutorisation, Owner, out profil, out login, out utilise) ? profil : null;
        }

        /// <summary>
        /// Vrai si l'action est autorisée : Profil et Login de qui l'autorise, Utilise le droit retenu.
        /// </summary>
        internal static bool Verifie(CSTRights Droit, CSTRights DroitAutorisation, Form Owner, out string Profil, out string Login, out CSTRights Utilise)
        {
            RepStream poste = SGBDM.Replicateur;
            Utilise = Droit;
            if (poste.CurrentRights != null && poste.CurrentRights[Droit])
            {
                Profil = poste.CurrentUser.No_Profil.ToString();
                Login = poste.CurrentUser.Login;
                return true;
            }
            Profil = Login = null;
            Utilise = DroitAutorisation;
            using (FenetreVerrou f = new FenetreVerrou())
            {
                while (f.ShowDialog(Owner) == DialogResult.OK)
                {
                    RepConnectedUser responsable = Identifie(poste, f.Login, f.MotDePasse, f);
                    if (responsable == null)
                        continue;
                    if (Rights.FromString(responsable.Rights, false)[DroitAutorisation])
                    {
                        Profil = responsable.No_Profil.ToString();
                        Login = responsable.Login;
                        return true;
                    }
                    f.Erreur = LoadPack.Translate("Ce profil n'a pas le droit d'autoriser cette action.");
                }
            }
            return false;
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

}
