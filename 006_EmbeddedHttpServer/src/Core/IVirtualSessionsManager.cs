namespace EmbeddedHttpServer.Core
{
    /// <summary>
    /// Accès non générique aux sessions virtuelles, utilisé par le serveur pour retrouver la session d'une requête
    /// </summary>
    public interface IVirtualSessionsManager
    {
        /// <summary>
        /// The session stored under this id, or null.
        /// </summary>
        VirtualSession _Fetch(string sessionId);
    }
}
