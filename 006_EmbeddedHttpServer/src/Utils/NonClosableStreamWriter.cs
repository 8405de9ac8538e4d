using System.IO;

namespace EmbeddedHttpServer.Utils
{
    /// <summary>
    /// Stream writer qui empêche la fermeture du flux pour ne pas affecter le flux du serveur (keep-alive)
    /// </summary>
    public class NonClosableStreamWriter : StreamWriter
    {
        public NonClosableStreamWriter(Stream baseStream) : base(baseStream) { }
        /// <summary>
        /// Only flushes, so the connection stream stays open for the next keep-alive request.
        /// </summary>
        public override void Close()
        {
            this.Flush();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.Flush();
            }
        }
    }
}
