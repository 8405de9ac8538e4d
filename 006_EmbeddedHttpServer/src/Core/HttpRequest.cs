using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;

namespace EmbeddedHttpServer.Core
{
    /// <summary>
    /// Une requête reçue par le serveur
    /// </summary>
    public class HttpRequest
    {
        public readonly string Method;
        /// <summary>
        /// The request target as sent ("/core/api/Files.Download?file=a.txt").
        /// </summary>
        public readonly string RawUrl;
        /// <summary>
        /// The target without its query, unescaped.
        /// </summary>
        public readonly string Path;
        public readonly string ProtocolVersion;
        public readonly NameValueCollection QueryString;
        public readonly NameValueCollection Headers;
        public readonly NameValueCollection Cookies = new NameValueCollection();
        public readonly IPAddress RemoteAddress;
        public readonly bool IsSecure;
        /// <summary>
        /// The body, capped at its Content-Length: reading it never runs into the next request.
        /// </summary>
        public readonly Stream InputStream;
        /// <summary>
        /// Set by the server from the SESSION_ID cookie or the sessionId parameter, and by
        /// VirtualSessionsManager.RegisterSession.
        /// </summary>
        public VirtualSession _Session;

        public HttpRequest(string method, string rawUrl, string protocolVersion, NameValueCollection headers, Stream inputStream, IPAddress remoteAddress, bool isSecure)
        {
            Method = method;
            RawUrl = rawUrl;
            ProtocolVersion = protocolVersion;
            Headers = headers;
            InputStream = inputStream;
            RemoteAddress = remoteAddress;
            IsSecure = isSecure;
            int query = rawUrl.IndexOf('?');
            Path = Uri.UnescapeDataString(query < 0 ? rawUrl : rawUrl.Substring(0, query));
            QueryString = System.Web.HttpUtility.ParseQueryString(query < 0 ? "" : rawUrl.Substring(query + 1));
            string cookies = headers["Cookie"];
            if (cookies != null)
            {
                foreach (string item in cookies.Split(';'))
                {
                    int equal = item.IndexOf('=');
                    if (equal > 0)
                    {
                        Cookies[item.Substring(0, equal).Trim()] = item.Substring(equal + 1).Trim();
                    }
                }
            }
        }

        public VirtualSession Session
        {
            get { return _Session; }
        }
    }
}
