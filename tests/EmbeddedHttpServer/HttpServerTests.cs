using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using EmbeddedHttpServer;
using EmbeddedHttpServer.Core;
using EmbeddedHttpServer.Utils;
using Xunit;

namespace Magasin.Tests.EmbeddedHttpServer
{
    public class HttpServerTests : IDisposable
    {
        private readonly HttpServer _Server = new HttpServer();
        private readonly string _Base;

        public HttpServerTests()
        {
            _Server.Start("127.0.0.1", 0);
            _Base = _Server.CurrentlyListenOn[0].ToString();
        }

        public void Dispose()
        {
            _Server.Stop();
        }

        private static HttpStatusCode Send(string method, string url, CookieContainer cookies, out string body)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.Proxy = null;
            request.CookieContainer = cookies;
            if (method == "POST")
            {
                request.ContentLength = 0;
            }
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                response = (HttpWebResponse)ex.Response;
            }
            using (response)
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                body = reader.ReadToEnd();
                return response.StatusCode;
            }
        }

        [Fact]
        public void Requete_ServieSur127001ParSonMapping()
        {
            _Server.Map("/bonjour", (q, r) => r.Write("Bonjour " + q.QueryString["nom"]));
            string body;
            Assert.Equal(HttpStatusCode.OK, Send("GET", _Base + "bonjour?nom=Luc", null, out body));
            Assert.Equal("Bonjour Luc", body);
            Assert.Equal(HttpStatusCode.NotFound, Send("GET", _Base + "ailleurs", null, out body));
        }

        [Fact]
        public void ACL_LectureAccordeeEcritureRefusee()
        {
            ACLHandler acl = new ACLHandler();
            // Une règle sans valeur (« deny read from ») est ignorée.
            acl.LoadFrom(new MemoryStream(Encoding.UTF8.GetBytes("order deny,allow\ndeny read from\nallow read from 127.0.0.0/8\n")));
            int appels = 0;
            _Server.Map("/fichiers/", (q, r) => appels++, acl);
            string body;
            Assert.Equal(HttpStatusCode.OK, Send("GET", _Base + "fichiers/a.txt", null, out body));
            Assert.Equal(HttpStatusCode.Forbidden, Send("POST", _Base + "fichiers/a.txt", null, out body));
            Assert.Equal(1, appels);
        }

        [Fact]
        public void Session_GardeeEntreDeuxRequetes()
        {
            var sessions = new VirtualSessionsManager<VirtualSession>();
            _Server.SessionsManager = sessions;
            _Server.Map("/login", (q, r) =>
            {
                VirtualSession session = new VirtualSession();
                session["nom"] = "Luc";
                sessions.RegisterSession(session, r);
            });
            _Server.Map("/qui", (q, r) => r.Write(q.Session == null ? "personne" : (string)q.Session["nom"]));
            CookieContainer cookies = new CookieContainer();
            string body;
            Send("GET", _Base + "login", cookies, out body);
            Send("GET", _Base + "qui", cookies, out body);
            Assert.Equal("Luc", body);
            Send("GET", _Base + "qui", null, out body);
            Assert.Equal("personne", body);
        }

        [Fact]
        public void KeepAlive_CorpsNonLuPuisRequeteSuivanteEtErreurDuTraitement()
        {
            _Server.Map("/ignore", (q, r) => r.Write("ok"));
            _Server.Map("/panne", (q, r) => { throw new InvalidOperationException(); });
            using (TcpClient client = new TcpClient("127.0.0.1", _Server.CurrentlyListenOn[0].Port))
            {
                NetworkStream stream = client.GetStream();
                byte[] requests = Encoding.ASCII.GetBytes(
                    "POST /ignore HTTP/1.1\r\nHost: x\r\nContent-Length: 5\r\n\r\nGET /\r\n" +
                    "GET /panne HTTP/1.1\r\nHost: x\r\n\r\n" +
                    "GET /ignore HTTP/1.1\r\nHost: x\r\nConnection: close\r\n\r\n");
                stream.Write(requests, 0, requests.Length);
                string answers = new StreamReader(stream).ReadToEnd();
                Assert.Equal(new[] { "200", "500", "200" }, Regex.Matches(answers, @"HTTP/1\.1 (\d{3})").Cast<Match>().Select(m => m.Groups[1].Value));
            }
        }
    }
}
