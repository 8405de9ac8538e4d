using System.Windows.Forms;
using IOLicence;
using RepGestionBase.Utilitaire.MessageLog;
using TemplateObjet;

namespace AvControl
{
    public static partial class VBVerrou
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
            // L'action accordée suit le retour de l'appelant (postée à la boucle des fenêtres de Owner) : les
            // appelants rendent la main (focus, retour de leur contrôle) en l'attendant après eux.
            if (Valide != null && Owner != null && Owner.IsHandleCreated) Owner.BeginInvoke(Valide, new object[] { Args });
            else if (Valide != null) Valide(Args);
            return true;
        }
    }
}
