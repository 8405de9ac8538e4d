using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Text;

namespace EmbeddedHttpServer.Core
{
    /// <summary>
    /// La réponse à une requête, envoyée par le serveur quand le traitement rend la main
    /// </summary>
    public class HttpResponse
    {
        public readonly HttpRequest Request;
        public int StatusCode = 200;
        /// <summary>
        /// Null gives the standard reason phrase of StatusCode.
        /// </summary>
        public string StatusDescription;
        /// <summary>
        /// Sent as they are; Content-Length and Connection are set by the server.
        /// </summary>
        public readonly NameValueCollection Headers = new NameValueCollection();
        /// <summary>
        /// The body. A handler may put another readable stream here (a file): the server sends it
        /// from its current position to its end, then closes it.
        /// </summary>
        public Stream OutputStream = new MemoryStream();
        internal readonly List<string> _Cookies = new List<string>();

        public HttpResponse(HttpRequest request)
        {
            Request = request;
        }

        public string ContentType
        {
            get { return Headers["Content-Type"]; }
            set { Headers["Content-Type"] = value; }
        }

        /// <summary>
        /// Ajoute le texte au corps de la réponse, en UTF-8
        /// </summary>
        public void Write(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            OutputStream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Adds a Set-Cookie header. A maxAge of 0 makes a cookie that lasts until the browser
        /// closes; a null path leaves the path to the client.
        /// </summary>
        public void SetCookie(string name, string value, bool httpOnly = false, int maxAge = 0, string path = null)
        {
            StringBuilder cookie = new StringBuilder();
            cookie.Append(name).Append('=').Append(value);
            if (maxAge != 0)
            {
                cookie.Append("; Max-Age=").Append(maxAge);
            }
            if (path != null)
            {
                cookie.Append("; Path=").Append(path);
            }
            if (httpOnly)
            {
                cookie.Append("; HttpOnly");
            }
            _Cookies.Add(cookie.ToString());
        }
    }
}
