/*
 * Sends a tagged notice to each connected session, or only to sessions of identified
 * administrators; a failed send is ignored so the remaining sessions still get it.
 */
using RepClient;
using RepGestionBase;

namespace RepDaemon
{
    public partial class RepDaemon
    {
        /// <summary>Notification aux sessions connectées : toutes, ou celles des administrateurs</summary>
        private void Diffuser(string Tag, string Message, SessionType Sessions)
        {
            foreach (var Session in this.Sessions)
            {
                RepSession S = Session.Tag as RepSession;
                // In admin mode, a session not yet identified, or not tagged as a RepSession, is
                // skipped.
                if (Sessions == SessionType.Admin && (S == null || S.Utilisateur == null || S.Utilisateur.ProfilToken != TokenKind.Administrator)) continue;
                try { Session.SendNotice(Tag, Message); } catch { }
            }
        }
    }
}
