// Stand-in : le service de fidélité Fidelisa, en mémoire, sur 127.0.0.1 (JSON sur HTTP, clé « Bearer »).
//   mono Fidelisa.exe <port> <clé>
// Pays : GET /countries. Clients : GET /customers?updated_since=&page=&per_page=, POST /customers, PUT|GET /customers/{uuid}, GET /customers/{uuid}/cards|gains, DELETE /customers/{uuid}/gains/{uuid du gain} (gain consommé).
// Cartes : POST /cards (création), GET /cards/{numéro}, POST /cards/{numéro}/points {points, label}.
// Messages de l'application mobile : POST /messages {body, customers}, gardés dans Messages.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Stubs.Fidelisa
{
    public sealed class ServeurFidelisa : IDisposable
    {
        public readonly string Url;
        public readonly string Cle;
        public readonly Dictionary<string, Dictionary<string, object>> Clients = new Dictionary<string, Dictionary<string, object>>();
        public readonly Dictionary<string, Dictionary<string, object>> Cartes = new Dictionary<string, Dictionary<string, object>>();
        public readonly List<Dictionary<string, object>> Gains = new List<Dictionary<string, object>>();
        public readonly List<Dictionary<string, object>> Messages = new List<Dictionary<string, object>>();
        /// <summary>Codes ISO des pays du service, identifiants 1, 2...</summary>
        public readonly List<string> Pays = new List<string> { "FR", "BE", "CH", "ES", "IT", "DE" };
        private readonly HttpListener _Ecoute = new HttpListener();
        private readonly JavaScriptSerializer _Json = new JavaScriptSerializer();

        public ServeurFidelisa(int Port, string Cle)
        {
            this.Cle = Cle;
            Url = "http://127.0.0.1:" + Port;
            _Ecoute.Prefixes.Add(Url + "/");
            _Ecoute.Start();
            new Thread(Boucle) { IsBackground = true }.Start();
        }

        public void AjouterCarte(string Numero, string Titre, int Points, string Client)
        {
            lock (this) Cartes[Numero] = new Dictionary<string, object> { { "card_number", Numero }, { "title", Titre }, { "points", Points }, { "expired_at", "" }, { "customer_uuid", Client } };
        }

        private void Boucle()
        {
            while (_Ecoute.IsListening)
            {
                HttpListenerContext Ctx;
                try { Ctx = _Ecoute.GetContext(); }
                catch (Exception) { return; }
                int Code = 200;
                object Reponse;
                try
                {
                    lock (this) Reponse = Traiter(Ctx.Request, ref Code);
                }
                catch (Exception ex)
                {
                    Code = 400;
                    Reponse = new Dictionary<string, object> { { "error", ex.Message } };
                }
                byte[] Corps = Encoding.UTF8.GetBytes(_Json.Serialize(Reponse));
                Ctx.Response.StatusCode = Code;
                Ctx.Response.ContentType = "application/json";
                Ctx.Response.OutputStream.Write(Corps, 0, Corps.Length);
                Ctx.Response.Close();
            }
        }

        private object Traiter(HttpListenerRequest Requete, ref int Code)
        {
            if (Requete.Headers["Authorization"] != "Bearer " + Cle) { Code = 401; return new Dictionary<string, object> { { "error", "unauthorized" } }; }
            string[] P = Requete.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            Dictionary<string, object> Corps = null;
            if (Requete.HasEntityBody)
                using (StreamReader R = new StreamReader(Requete.InputStream, Encoding.UTF8))
                    Corps = _Json.Deserialize<Dictionary<string, object>>(R.ReadToEnd());
            string Maintenant = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
            Dictionary<string, object> Trouve;
            if (P[0] == "countries")
                return Pays.Select((c, i) => new Dictionary<string, object> { { "id", i + 1 }, { "code", c } }).ToList();
            if (P[0] == "customers" && P.Length == 1 && Requete.HttpMethod == "GET")
            {
                string Depuis = (Requete.QueryString["updated_since"] ?? "").Replace("T", " ").TrimEnd('Z');
                int Page = int.Parse(Requete.QueryString["page"] ?? "1"), Taille = int.Parse(Requete.QueryString["per_page"] ?? "500");
                var Modifies = Clients.Values.Where(c => string.CompareOrdinal((string)c["updated_at"], Depuis) >= 0).OrderBy(c => (string)c["updated_at"]).ToList();
                return new Dictionary<string, object> { { "customers", Modifies.Skip((Page - 1) * Taille).Take(Taille).ToList() }, { "total_pages", (Modifies.Count + Taille - 1) / Taille } };
            }
            if (P[0] == "customers")
            {
                if (P.Length == 1 && Requete.HttpMethod == "POST")
                {
                    Corps["uuid"] = Guid.NewGuid().ToString();
                    Corps["created_at"] = Corps["updated_at"] = Maintenant;
                    Clients[(string)Corps["uuid"]] = Corps;
                    return Corps;
                }
                if (P.Length >= 2 && Clients.TryGetValue(P[1], out Trouve))
                {
                    if (P.Length == 2 && Requete.HttpMethod == "PUT")
                    {
                        foreach (KeyValuePair<string, object> V in Corps) Trouve[V.Key] = V.Value;
                        Trouve["uuid"] = P[1];
                        Trouve["updated_at"] = Maintenant;
                        return Trouve;
                    }
                    if (P.Length == 2) return Trouve;
                    if (P[2] == "cards") return new Dictionary<string, object> { { "cards", Cartes.Values.Where(c => (string)c["customer_uuid"] == P[1]).ToList() } };
                    if (P[2] == "gains" && P.Length == 4 && Requete.HttpMethod == "DELETE")
                    {
                        Gains.RemoveAll(g => (string)g["customer_id"] == P[1] && (string)g["uuid"] == P[3]);
                        return new Dictionary<string, object>();
                    }
                    if (P[2] == "gains") return new Dictionary<string, object> { { "Gain", Gains.Where(g => (string)g["customer_id"] == P[1]).ToList() } };
                }
            }
            else if (P[0] == "messages" && P.Length == 1 && Requete.HttpMethod == "POST")
            {
                Messages.Add(Corps);
                return Corps;
            }
            else if (P[0] == "cards")
            {
                if (P.Length == 1 && Requete.HttpMethod == "POST")
                {
                    AjouterCarte((string)Corps["card_number"], Convert.ToString(Corps["title"]), Convert.ToInt32(Corps["points"]), Convert.ToString(Corps["customer_uuid"]));
                    return Cartes[(string)Corps["card_number"]];
                }
                if (P.Length >= 2 && Cartes.TryGetValue(P[1], out Trouve))
                {
                    if (P.Length == 2) return Trouve;
                    if (P[2] == "points" && Requete.HttpMethod == "POST")
                    {
                        Trouve["points"] = Convert.ToInt32(Trouve["points"]) + Convert.ToInt32(Corps["points"]);
                        return Trouve;
                    }
                }
            }
            Code = 404;
            return new Dictionary<string, object> { { "error", "not found" } };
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
            using (new ServeurFidelisa(args.Length > 0 ? int.Parse(args[0]) : 3010, args.Length > 1 ? args[1] : "cle"))
                Thread.Sleep(Timeout.Infinite);
        }
    }
}
