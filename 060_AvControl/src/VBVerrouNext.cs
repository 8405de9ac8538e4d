using System;
using System.Windows.Forms;
using IOLicence;
using LienSGBDM;
using RepMetier.MsgLog;

namespace AvControl
{
    /// <summary>
    /// Verrou d'une action soumise à un droit (comme VBVerrou) dont l'usage est inscrit au journal
    /// d'audit : Msg reçoit qui l'a autorisée (utilisateur, profil, droit retenu) puis est écrit.
    /// </summary>
    public static class VBVerrouNext
    {
        public static bool Autorisation(ContexteFrontEnd Contexte, CSTRights Droit, CSTRights DroitAutorisation, Form Owner, UMsgLogCSTRights Msg, Action Valide, Action Annule = null)
        {
            string profil, login;
            CSTRights utilise;
            if (!VBVerrou.Verifie(Droit, DroitAutorisation, Owner, out profil, out login, out utilise))
            {
                if (Annule != null) Annule();
                return false;
            }
            if (Msg != null)
            {
                Msg.Username = login ?? (Contexte != null && Contexte.UserParam != null ? Contexte.UserParam.Username : "");
                Msg.No_Profil = profil;
                Msg.Droit = utilise;
                Msg.InsertLog();
            }
            if (Valide != null) Valide();
            return true;
        }

        /// <summary>
        /// Plusieurs droits à la suite (par exemple ceux qu'exige un débit) : chacun est vérifié et
        /// inscrit comme ci-dessus ; Valide n'est appelé que si tous sont accordés, sinon Annule.
        /// </summary>
        public static bool Autorisation(ContexteFrontEnd Contexte, System.Collections.Generic.List<QDroit> Droits, Form Owner, UMsgLogCSTRights Msg, Action Valide, Action Annule = null)
        {
            foreach (QDroit Droit in Droits)
                if (!Autorisation(Contexte, Droit.Droit, Droit.Question, Owner, Msg, null, Annule))
                    return false;
            if (Valide != null) Valide();
            return true;
        }
    }
}
