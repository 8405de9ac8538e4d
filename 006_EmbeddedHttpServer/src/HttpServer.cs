using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using EmbeddedHttpServer.Core;
using EmbeddedHttpServer.Utils;

namespace EmbeddedHttpServer
{
    /// <summary>
    /// Serveur HTTP embarqué : écoute sur les adresses des instructions listen, passe chaque requête au traitement de son chemin
    /// </summary>
    /// <remarks>
    /// HTTP/1.1 with keep-alive; one thread per listener and one per connection. Bodies must come
    /// with a Content-Length (a chunked request gets 411).
    /// </remarks>
    public class HttpServer : IDisposable
    {
        /// <summary>
        /// Le journal du serveur, repris par le gestionnaire UPnP
        /// </summary>
        public logger.ULog Logs = logger.ULog.AppLog;
        /// <summary>
        /// Finds the session of each request. Null keeps no session.
        /// </summary>
        public IVirtualSessionsManager SessionsManager;
        /// <summary>
        /// The certificate of the https directives; without it those directives are not bound.
        /// </summary>
        public X509Certificate2 Certificate;
        /// <summary>
        /// An idle keep-alive connection is closed after this delay.
        /// </summary>
        public int KeepAliveTimeout = 60000;

        private readonly List<Mapping> _Mappings = new List<Mapping>();
        private readonly List<TcpListener> _Listeners = new List<TcpListener>();
        private readonly ConcurrentDictionary<TcpClient, bool> _Clients = new ConcurrentDictionary<TcpClient, bool>();
        private ListenAddressDirective[] _CurrentlyListenOn = new ListenAddressDirective[0];

        /// <summary>
        /// The directives actually bound, with the port the system gave for a port 0.
        /// </summary>
        public ListenAddressDirective[] CurrentlyListenOn
        {
            get { return _CurrentlyListenOn; }
        }

        /// <summary>
        /// Associe un chemin à un traitement ; le chemin le plus long l'emporte
        /// </summary>
        public Mapping Map(string path, Mapping.RequestHandler handler, ACLHandler acl = null)
        {
            Mapping result = new Mapping(path, handler, acl);
            lock (_Mappings)
            {
                _Mappings.Add(result);
            }
            return result;
        }

        /// <summary>
        /// Démarre l'écoute sur une liste "any, lan, 127.0.0.1, https://host:443/..." (voir ListenAddressDirective)
        /// </summary>
        public void Start(string bindList, int defaultPort)
        {
            Start(ListenAddressDirective.ResolveBinds(bindList, defaultPort));
        }

        /// <summary>
        /// A directive that cannot be bound (address in use, no certificate for https) is skipped;
        /// the others are served. Throws when none could be bound.
        /// </summary>
        public void Start(params ListenAddressDirective[] directives)
        {
            List<ListenAddressDirective> bound = new List<ListenAddressDirective>();
            Exception lastError = null;
            foreach (ListenAddressDirective directive in directives)
            {
                TcpListener listener = new TcpListener(directive.Address, directive.Port);
                try
                {
                    if (directive.SSL && Certificate == null)
                    {
                        throw new InvalidOperationException("Aucun certificat pour " + directive.ToString());
                    }
                    if (directive.Address.AddressFamily == AddressFamily.InterNetworkV6)
                    {
                        // "any" binds [::] beside 0.0.0.0 on the same port.
                        listener.Server.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, true);
                    }
                    listener.Start();
                }
                catch (Exception ex)
                {
                    Logs.Warning(ex, "Impossible d'écouter sur {0}", directive);
                    lastError = ex;
                    continue;
                }
                ListenAddressDirective current = new ListenAddressDirective(directive.Address, ((IPEndPoint)listener.LocalEndpoint).Port, directive.SSL);
                bound.Add(current);
                lock (_Listeners)
                {
                    _Listeners.Add(listener);
                }
                Thread acceptThread = new Thread(() => _AcceptLoop(listener, current));
                acceptThread.IsBackground = true;
                acceptThread.Start();
            }
            if (bound.Count == 0 && lastError != null)
            {
                throw lastError;
            }
            _CurrentlyListenOn = _CurrentlyListenOn.Concat(bound).ToArray();
        }

        /// <summary>
        /// Arrête l'écoute et ferme les connexions ouvertes
        /// </summary>
        public void Stop()
        {
            lock (_Listeners)
            {
                foreach (TcpListener listener in _Listeners)
                {
                    listener.Stop();
                }
                _Listeners.Clear();
            }
            foreach (TcpClient client in _Clients.Keys)
            {
                client.Close();
            }
            _CurrentlyListenOn = new ListenAddressDirective[0];
        }

        public void Dispose()
        {
            Stop();
        }

        private void _AcceptLoop(TcpListener listener, ListenAddressDirective directive)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    // Stop closed the listener.
                    return;
                }
                Serve(client, directive);
            }
        }

        /// <summary>
        /// Sert une connexion acceptée, sur son propre fil (aussi pour un service qui partage son port)
        /// </summary>
        public void Serve(TcpClient client, ListenAddressDirective directive)
        {
            _Clients.TryAdd(client, true);
            Thread connectionThread = new Thread(() => _Serve(client, directive));
            connectionThread.IsBackground = true;
            connectionThread.Start();
        }

        private void _Serve(TcpClient client, ListenAddressDirective directive)
        {
            try
            {
                client.ReceiveTimeout = KeepAliveTimeout;
                Stream stream = client.GetStream();
                if (directive.SSL)
                {
                    SslStream ssl = new SslStream(stream, false);
                    ssl.AuthenticateAsServer(Certificate);
                    stream = ssl;
                }
                // Reads go through the buffer; writes go straight to the connection.
                BufferedStream reader = new BufferedStream(stream);
                IPAddress remote = ((IPEndPoint)client.Client.RemoteEndPoint).Address;
                if (remote.IsIPv4MappedToIPv6)
                {
                    remote = remote.MapToIPv4();
                }
                while (_ServeOne(reader, stream, remote, directive.SSL))
                {
                }
            }
            catch (Exception)
            {
                // Connection closed by the client, timed out, refused by TLS, or closed by Stop.
            }
            finally
            {
                bool removed;
                _Clients.TryRemove(client, out removed);
                client.Close();
            }
        }

        /// <summary>
        /// Reads one request, answers it, and tells whether the connection stays open.
        /// </summary>
        private bool _ServeOne(Stream reader, Stream writer, IPAddress remote, bool secure)
        {
            string requestLine = _ReadLine(reader);
            while (requestLine == "")
            {
                requestLine = _ReadLine(reader);
            }
            if (requestLine == null)
            {
                return false;
            }
            string[] parts = requestLine.Split(' ');
            NameValueCollection headers = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
            string line;
            while ((line = _ReadLine(reader)) != null && line != "")
            {
                int colon = line.IndexOf(':');
                if (colon > 0)
                {
                    headers.Add(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim());
                }
            }
            if (parts.Length != 3 || line == null)
            {
                _SendStatus(writer, 400);
                return false;
            }
            long length = 0;
            if (headers["Content-Length"] != null)
            {
                long.TryParse(headers["Content-Length"], out length);
            }
            else if (headers["Transfer-Encoding"] != null)
            {
                _SendStatus(writer, 411);
                return false;
            }
            if (string.Equals(headers["Expect"], "100-continue", StringComparison.OrdinalIgnoreCase))
            {
                _SendStatus(writer, 100);
            }

            HttpRequest request = new HttpRequest(parts[0].ToUpperInvariant(), parts[1], parts[2], headers, new CappedStream(reader, length), remote, secure);
            HttpResponse response = new HttpResponse(request);
            _Handle(request, response);
            // The rest of an unread body is skipped, so the next request starts where it should.
            request.InputStream.CopyTo(Stream.Null);

            string connection = headers["Connection"] ?? "";
            bool keepAlive = request.ProtocolVersion == "HTTP/1.1" ? !connection.Equals("close", StringComparison.OrdinalIgnoreCase) : connection.Equals("keep-alive", StringComparison.OrdinalIgnoreCase);
            _SendResponse(writer, response, keepAlive);
            return keepAlive;
        }

        private void _Handle(HttpRequest request, HttpResponse response)
        {
            IVirtualSessionsManager sessions = SessionsManager;
            if (sessions != null)
            {
                request._Session = sessions._Fetch(request.Cookies["SESSION_ID"] ?? request.QueryString["sessionId"]);
            }
            Mapping mapping;
            lock (_Mappings)
            {
                mapping = _Mappings.Where(m => m.Matches(request.Path)).OrderByDescending(m => m.Path.Length).FirstOrDefault();
            }
            if (mapping == null)
            {
                response.StatusCode = 404;
                return;
            }
            ACLHandler acl = mapping.ACL;
            if (acl != null)
            {
                FileAccess rights = (request.Method == "GET" || request.Method == "HEAD" || request.Method == "OPTIONS") ? FileAccess.Read : FileAccess.Write;
                VirtualSession session = request.Session;
                if (acl.HasExpired() || !acl.CheckAccess(rights, request.RemoteAddress, session == null ? null : session.UnifiedId))
                {
                    response.StatusCode = 403;
                    return;
                }
            }
            try
            {
                mapping.Handler(request, response);
            }
            catch (Exception ex)
            {
                Logs.Warning(ex, "Erreur du traitement de {0} {1}", request.Method, request.RawUrl);
                response.StatusCode = 500;
                response.OutputStream = new MemoryStream();
            }
        }

        private static void _SendStatus(Stream writer, int statusCode)
        {
            byte[] bytes = Encoding.ASCII.GetBytes("HTTP/1.1 " + statusCode + " " + System.Web.HttpWorkerRequest.GetStatusDescription(statusCode) + "\r\n" + (statusCode == 100 ? "" : "Content-Length: 0\r\nConnection: close\r\n") + "\r\n");
            writer.Write(bytes, 0, bytes.Length);
            writer.Flush();
        }

        private static void _SendResponse(Stream writer, HttpResponse response, bool keepAlive)
        {
            Stream body = response.OutputStream;
            MemoryStream memory = body as MemoryStream;
            if (memory != null)
            {
                memory.Position = 0;
            }
            try
            {
                NonClosableStreamWriter head = new NonClosableStreamWriter(writer);
                head.NewLine = "\r\n";
                head.WriteLine("HTTP/1.1 {0} {1}", response.StatusCode, response.StatusDescription ?? System.Web.HttpWorkerRequest.GetStatusDescription(response.StatusCode));
                foreach (string name in response.Headers)
                {
                    foreach (string value in response.Headers.GetValues(name))
                    {
                        head.WriteLine("{0}: {1}", name, value);
                    }
                }
                foreach (string cookie in response._Cookies)
                {
                    head.WriteLine("Set-Cookie: {0}", cookie);
                }
                head.WriteLine("Content-Length: {0}", body.Length - body.Position);
                head.WriteLine("Connection: {0}", keepAlive ? "keep-alive" : "close");
                head.WriteLine();
                head.Close();
                if (response.Request.Method != "HEAD")
                {
                    body.CopyTo(writer);
                }
                writer.Flush();
            }
            finally
            {
                body.Dispose();
            }
        }

        /// <summary>
        /// One header line without its CRLF, or null at the end of the stream.
        /// </summary>
        private static string _ReadLine(Stream reader)
        {
            MemoryStream line = new MemoryStream();
            int b;
            while ((b = reader.ReadByte()) != -1)
            {
                if (b == '\n')
                {
                    byte[] bytes = line.ToArray();
                    int count = (bytes.Length > 0 && bytes[bytes.Length - 1] == '\r') ? bytes.Length - 1 : bytes.Length;
                    return Encoding.UTF8.GetString(bytes, 0, count);
                }
                line.WriteByte((byte)b);
            }
            return null;
        }
    }
}
