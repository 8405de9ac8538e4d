using System;
using EmbeddedHttpServer.Utils;

namespace EmbeddedHttpServer.Core
{
    /// <summary>
    /// Associe un chemin du serveur à son traitement
    /// </summary>
    public class Mapping
    {
        public delegate void RequestHandler(HttpRequest request, HttpResponse response);

        /// <summary>
        /// A path ending with "/" maps every path below it ("/core/api/" takes "/core/api/Files.Upload");
        /// any other path maps itself only. Compared without regard to case.
        /// </summary>
        public readonly string Path;
        public readonly RequestHandler Handler;
        /// <summary>
        /// When set, the server answers 403 to a request these rules refuse or once they have
        /// expired. GET, HEAD and OPTIONS ask for Read, any other method for Write.
        /// </summary>
        public ACLHandler ACL;

        public Mapping(string path, RequestHandler handler, ACLHandler acl = null)
        {
            Path = path;
            Handler = handler;
            ACL = acl;
        }

        public bool Matches(string path)
        {
            if (Path.EndsWith("/"))
            {
                return path.StartsWith(Path, StringComparison.OrdinalIgnoreCase) || string.Equals(path + "/", Path, StringComparison.OrdinalIgnoreCase);
            }
            return string.Equals(path, Path, StringComparison.OrdinalIgnoreCase);
        }
    }
}
