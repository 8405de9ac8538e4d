// Stand-in : un site iCatalog (IPS) qui garde les demandes de ses visiteurs (créations de clients, adresses...)
// jusqu'à ce que le service de réplication vienne les chercher, et reçoit ce que le service lui pousse, sur 127.0.0.1.
//   mono IPSStandIn.exe <port> <clé d'import> <id de licence> <AuthID>
// POST <adresse>lot, corps : un lot (XML SOAPMsg), comme le déposerait une visite du site ; réponse : son étiquette.
// GET ?action=pop&protocol=2&...&token=<MD5> : le jeton est MD5(clé + "" + "pop" + licence + AuthID) en hexa ;
// faux : « KO » ; un lot en attente : « OK », « 1 », son étiquette, puis le lot (XML SOAPMsg) ; rien : « OK », « 0 »,
// ou « KO » « REPLICATION IS CLOSED » si le site est fermé (Ferme).
// GET ?action=confirm&tag=<étiquette>&token=<MD5 de « confirm »> : le lot est retiré, « CONFIRMED ».
// Envoi du service (POST de formulaire : action, v, sdv, token, et pour « push » pusher, from, revision, data) : le jeton
// est MD5(challenge + data + action + licence + AuthID) ; signé d'un autre challenge, la réponse est « NEW CHALLENGE »
// et le challenge du site (32 caractères).
//   action=revisions : « OK » puis une ligne « pousseur révision » par pousseur déjà reçu.
//   action=push : « RELOAD » si from n'est pas la révision que le site a de ce pousseur, sinon les données (base 64,
//   AES-CBC, clé SHA256(clé d'import + AuthID), IV les 16 premiers octets du challenge) sont gardées (Pousses, et une
//   ligne sur la console), la révision du pousseur devient revision, « OK ».
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;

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
        /// <summary>Données reçues du service, déchiffrées (XML « Push » d'un pousseur), dans l'ordre d'arrivée.</summary>
        public readonly List<string> Pousses = new List<string>();
        /// <summary>Révision reçue de chaque pousseur.</summary>
        public readonly Dictionary<string, string> Revisions = new Dictionary<string, string>();
        /// <summary>Challenge du site : clé de signature des envois du service.</summary>
        public string Challenge = Guid.NewGuid().ToString("N");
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

        private string Jeton(string Action, string Cle = null, string Data = "")
        {
            using (var md5 = MD5.Create())
            {
                var h = md5.ComputeHash(new UTF8Encoding(false).GetBytes((Cle ?? _Cle) + Data + Action + _Licence + _AuthID));
                var sb = new StringBuilder();
                foreach (var b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        private string Traiter(HttpListenerRequest Req)
        {
            if (Req.HttpMethod == "POST")
            {
                string corps;
                using (var r = new StreamReader(Req.InputStream, Encoding.UTF8)) corps = r.ReadToEnd();
                if (Req.Url.AbsolutePath.EndsWith("/lot"))
                {
                    Lots.Add(corps);
                    return "L" + (_Numero + Lots.Count - 1) + "\n";
                }
                return Envoi(HttpUtility.ParseQueryString(corps));
            }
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

        /// <summary>Envoi du service (formulaire) : révisions du site ou données d'un pousseur.</summary>
        private string Envoi(System.Collections.Specialized.NameValueCollection F)
        {
            string action = F["action"] ?? "", data = F["data"] ?? "";
            if (F["token"] != Jeton(action, Challenge, action == "push" ? data : "")) { Journal.Add("challenge"); return "NEW CHALLENGE\n" + Challenge; }
            Journal.Add(action);
            switch (action)
            {
                case "revisions":
                    var sb = new StringBuilder("OK\n");
                    foreach (var r in Revisions) sb.Append(r.Key + " " + r.Value + "\n");
                    return sb.ToString();
                case "push":
                    string pousseur = F["pusher"] ?? "", revision;
                    if ((Revisions.TryGetValue(pousseur, out revision) ? revision : "0") != F["from"]) return "RELOAD\n";
                    string xml;
                    using (var aes = Aes.Create())
                    using (var sha = SHA256.Create())
                    {
                        aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(_Cle + _AuthID));
                        aes.IV = Encoding.UTF8.GetBytes(Challenge.Substring(0, 16));
                        var chiffre = Convert.FromBase64String(data);
                        using (var d = aes.CreateDecryptor())
                            xml = Encoding.UTF8.GetString(d.TransformFinalBlock(chiffre, 0, chiffre.Length));
                    }
                    Pousses.Add(xml);
                    Revisions[pousseur] = F["revision"];
                    Console.WriteLine("push " + pousseur + " (" + F["revision"] + ") : " + xml);
                    return "OK\n";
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
