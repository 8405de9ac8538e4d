// Stand-in : la marketplace Velvovel (module marketplacegarant), en mémoire, sur 127.0.0.1 (HTTP, réponses JSON ou texte).
//   mono VelvovelStandIn.exe <port> <login> <mot de passe> [<fichier des commandes>]
// Le fichier (JSON) donne les commandes de départ, un tableau d'objets tels que api_RechercheCommande les rend :
// [{"id":"1","statut":"PROPOSEE","exportee":"0","total":"10.00","date":"2026-05-17","code_magasin":"7",
//   "details":[{"code_ean":"3012345678901","qte":1,"pvuttc":"10.00","pvttc":"10.00"}]}].
// Sous /module/marketplacegarant/ : api_Connexion?login=&password= (« OK » et un cookie de session, sinon « KO »),
// api_RechercheCommande?filtreStatut=[=A,=B]&filtreExportee==0 ({results:[...]}), api_ImportationCdeOk?id_commande= (exportee=1),
// api_RechercheMagasin?filtreCodeExterne==N, api_CreationMagasin, api_ModificationMagasin, api_RechercheSociete?filtreCodeAdherent==X,
// api_ModificationSociete (rendent l'identifiant), api_PubStock (POST, lignes gardées dans Stock), api_Referencier (le CSV Referencier).
// Sans session, les api_ répondent 403.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Stubs.Velvovel
{
    public sealed class ServeurVelvovel : IDisposable
    {
        public readonly string Url;
        public readonly List<Dictionary<string, object>> Commandes = new List<Dictionary<string, object>>();
        public readonly List<Dictionary<string, object>> Magasins = new List<Dictionary<string, object>>();
        public readonly List<Dictionary<string, object>> Societes = new List<Dictionary<string, object>>();
        public readonly List<string> Stock = new List<string>();
        /// <summary>Login de chaque connexion acceptée.</summary>
        public readonly List<string> Connexions = new List<string>();
        public string Referencier = "";
        private readonly string _Login, _MotDePasse;
        private readonly HashSet<string> _Sessions = new HashSet<string>();
        private readonly HttpListener _Ecoute = new HttpListener();
        private readonly JavaScriptSerializer _Json = new JavaScriptSerializer();

        public ServeurVelvovel(int Port, string Login, string MotDePasse)
        {
            _Login = Login;
            _MotDePasse = MotDePasse;
            Url = "http://127.0.0.1:" + Port;
            _Ecoute.Prefixes.Add(Url + "/");
            _Ecoute.Start();
            new Thread(Boucle) { IsBackground = true }.Start();
        }

        private void Boucle()
        {
            while (_Ecoute.IsListening)
            {
                HttpListenerContext Ctx;
                try { Ctx = _Ecoute.GetContext(); }
                catch (Exception) { return; }
                int Code = 200;
                string Reponse;
                try
                {
                    lock (this) Reponse = Traiter(Ctx, ref Code);
                }
                catch (Exception ex)
                {
                    Code = 400;
                    Reponse = ex.Message;
                }
                byte[] Corps = Encoding.UTF8.GetBytes(Reponse);
                Ctx.Response.StatusCode = Code;
                Ctx.Response.OutputStream.Write(Corps, 0, Corps.Length);
                Ctx.Response.Close();
            }
        }

        /// <summary>Vrai si la valeur correspond au filtre « =X » ou « [=X,=Y] » (filtre vide : tout).</summary>
        private static bool Filtre(string Filtre, object Valeur)
        {
            if (string.IsNullOrEmpty(Filtre)) return true;
            return Filtre.Trim('[', ']').Split(',').Any(f => f.Trim().TrimStart('=').Trim() == Convert.ToString(Valeur));
        }

        private string Resultats(IEnumerable<Dictionary<string, object>> Lignes)
        {
            var Liste = Lignes.ToList();
            return _Json.Serialize(new Dictionary<string, object> { { "page", "1" }, { "pages", "1" }, { "rows", Liste.Count.ToString() }, { "results", Liste } });
        }

        private string Traiter(HttpListenerContext Ctx, ref int Code)
        {
            HttpListenerRequest R = Ctx.Request;
            var Q = R.QueryString;
            string Action = R.Url.AbsolutePath.Substring(R.Url.AbsolutePath.LastIndexOf('/') + 1);
            if (!R.Url.AbsolutePath.StartsWith("/module/marketplacegarant/")) { Code = 404; return "not found"; }
            if (Action == "api_Connexion")
            {
                if (Q["login"] != _Login || (Q["password"] ?? "") != _MotDePasse) return "KO";
                string Session = Guid.NewGuid().ToString("N");
                _Sessions.Add(Session);
                Connexions.Add(Q["login"]);
                Ctx.Response.Headers.Add("Set-Cookie", "session=" + Session + "; Path=/");
                return "OK";
            }
            Cookie C = R.Cookies["session"];
            if (C == null || !_Sessions.Contains(C.Value)) { Code = 403; return "session"; }
            switch (Action)
            {
                case "api_RechercheCommande":
                    return Resultats(Commandes.Where(c => Filtre(Q["filtreStatut"], c["statut"]) && Filtre(Q["filtreExportee"], c["exportee"]))
                        .Select(c => Q["details"] == "1" ? c : c.Where(p => p.Key != "details").ToDictionary(p => p.Key, p => p.Value)));
                case "api_ImportationCdeOk":
                    var Cde = Commandes.FirstOrDefault(c => Convert.ToString(c["id"]) == Q["id_commande"]);
                    if (Cde == null) return "KO";
                    Cde["exportee"] = "1";
                    return "OK";
                case "api_RechercheMagasin":
                    return Resultats(Magasins.Where(m => Filtre(Q["filtreCodeExterne"], m["code_externe"])));
                case "api_RechercheSociete":
                    return Resultats(Societes.Where(s => Filtre(Q["filtreCodeAdherent"], s["code_adherent"])));
                case "api_CreationMagasin":
                case "api_ModificationMagasin":
                case "api_ModificationSociete":
                    var Liste = Action == "api_ModificationSociete" ? Societes : Magasins;
                    var Fiche = Action == "api_CreationMagasin" ? new Dictionary<string, object> { { "id", (Magasins.Count + 1).ToString() }, { "societe_id", Q["id_societe"] }, { "code_externe", Q["code"] } }
                        : Liste.FirstOrDefault(f => Convert.ToString(f["id"]) == (Q["id_magasin"] ?? Q["id_societe"]));
                    if (Fiche == null) return "KO";
                    foreach (string Cle in Q.AllKeys.Where(k => k != "id_magasin" && k != "id_societe" && k != "code"))
                        Fiche[Cle] = Q[Cle];
                    if (Action == "api_CreationMagasin") Magasins.Add(Fiche);
                    return Convert.ToString(Fiche["id"]);
                case "api_PubStock":
                    using (StreamReader L = new StreamReader(R.InputStream, Encoding.UTF8))
                        Stock.AddRange(L.ReadToEnd().Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries));
                    return "OK";
                case "api_Referencier":
                    return Referencier;
            }
            Code = 404;
            return "not found";
        }

        public void Dispose()
        {
            _Ecoute.Close();
        }
    }

    static class Program
    {
        static void Main(string[] args)
        {
            using (var s = new ServeurVelvovel(args.Length > 0 ? int.Parse(args[0]) : 3020, args.Length > 1 ? args[1] : "adherent", args.Length > 2 ? args[2] : ""))
            {
                if (args.Length > 3)
                    s.Commandes.AddRange(new JavaScriptSerializer().Deserialize<List<Dictionary<string, object>>>(File.ReadAllText(args[3], Encoding.UTF8)));
                Console.WriteLine("Velvovel (stand-in) : " + s.Url + " (" + s.Commandes.Count + " commande(s))");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
