// Stand-in : un site iCatalog (IPS) qui garde les demandes de ses visiteurs (créations de clients, adresses...)
// jusqu'à ce que le service de réplication vienne les chercher, sur 127.0.0.1.
//   mono IPSStandIn.exe <port> <clé d'import> <id de licence> <AuthID>
// GET ?action=pop&protocol=2&...&token=<MD5> : le jeton est MD5(clé + "" + "pop" + licence + AuthID) en hexa ;
// faux : « KO » ; un lot en attente : « OK », « 1 », son étiquette, puis le lot (XML SOAPMsg) ; rien : « OK », « 0 »,
// ou « KO » « REPLICATION IS CLOSED » si le site est fermé (Ferme).
// GET ?action=confirm&tag=<étiquette>&token=<MD5 de « confirm »> : le lot est retiré, « CONFIRMED ».
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Stubs.IPS
{
    public sealed class ServeurIPS : IDisposable
    {
        public readonly string Url;
        private readonly string _Cle, _Licence, _AuthID;
        /// <summary>Lots en attente (XML SOAPMsg), dans l'ordre d'arrivée.</summary>
        public readonly List<string> Lots = new List<string>();
        /// <summary>Étiquettes des lots confirmés par le service.</summary>
        public readonly List<string> Confirmes = new List<string>();
        /// <summary>Requêtes reçues (« action », ou « refus » pour un jeton faux).</summary>
        public readonly List<string> Journal = new List<string>();
        /// <summary>Site fermé à la réplication : sans lot, il répond « IS CLOSED ».</summary>
        public bool Ferme;
        private readonly HttpListener _Ecoute = new HttpListener();
        private int _Numero;

        public ServeurIPS(int Port, string Cle, string Licence, string AuthID)
        {
            _Cle = Cle; _Licence = Licence; _AuthID = AuthID;
            Url = "http://127.0.0.1:" + Port + "/ips/";
            _Ecoute.Prefixes.Add(Url);
            _Ecoute.Start();
            new Thread(Boucle) { IsBackground = true }.Start();
        }

        private string Jeton(string Action)
        {
            using (var md5 = MD5.Create())
            {
                var h = md5.ComputeHash(new UTF8Encoding(false).GetBytes(_Cle + "" + Action + _Licence + _AuthID));
                var sb = new StringBuilder();
                foreach (var b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        private string Traiter(HttpListenerRequest Req)
        {
            string action = Req.QueryString["action"] ?? "";
            if (Req.QueryString["token"] != Jeton(action)) { Journal.Add("refus"); return "KO\nBAD TOKEN"; }
            Journal.Add(action);
            switch (action)
            {
                case "pop":
                    if (Lots.Count == 0) return Ferme ? "KO\nREPLICATION IS CLOSED FOR NOW" : "OK\n0";
                    return "OK\n1\n" + "L" + _Numero + "\n" + Lots[0];
                case "confirm":
                    if (Lots.Count > 0 && Req.QueryString["tag"] == "L" + _Numero) { Lots.RemoveAt(0); _Numero++; Confirmes.Add(Req.QueryString["tag"]); }
                    return "CONFIRMED";
            }
            return "KO\nUNKNOWN ACTION";
        }

        private void Boucle()
        {
            while (_Ecoute.IsListening)
            {
                HttpListenerContext Ctx;
                try { Ctx = _Ecoute.GetContext(); }
                catch (Exception) { return; }
                try
                {
                    string corps;
                    lock (this) corps = Traiter(Ctx.Request);
                    var b = Encoding.UTF8.GetBytes(corps);
                    Ctx.Response.ContentType = "text/plain; charset=utf-8";
                    Ctx.Response.ContentLength64 = b.Length;
                    Ctx.Response.OutputStream.Write(b, 0, b.Length);
                }
                catch (Exception) { }
                finally { try { Ctx.Response.Close(); } catch (Exception) { } }
            }
        }

        public void Dispose()
        {
            try { _Ecoute.Stop(); _Ecoute.Close(); } catch (Exception) { }
        }

        public static void Main(string[] args)
        {
            using (var s = new ServeurIPS(int.Parse(args[0]), args[1], args[2], args[3]))
            {
                Console.WriteLine("IPS (stand-in) : " + s.Url);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
