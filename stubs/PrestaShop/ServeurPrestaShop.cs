// Stand-in : le webservice d'une boutique PrestaShop, en mémoire, sur 127.0.0.1.
//   mono PrestaShopStandIn.exe <port> <clé API> [version [<hôte du site IPS> [<phrase de la licence>]]]
// Adresse du site : http://127.0.0.1:<port>/api/ ; la clé est l'utilisateur de l'authentification « Basic ».
// Réponses : en-tête PSWS-Version ; GET api/ (ressources et droits, tous accordés) ; pour chaque ressource
// (products, combinations, categories, orders, ...) GET liste (display=full|[champs], filter[champ]=[a|b] ou
// [min,max] ou >[v], sort=[champ_ASC|DESC], limit=début,nombre), GET|HEAD|PUT|DELETE ressource/id, POST
// (corps XML brut ou champ de formulaire « xml ») : l'objet reçu est rangé avec un nouvel id et renvoyé.
// Une ressource inconnue répond 404 avec le message d'erreur PHP affiché.
// Module de redirection IPS : PUT /ips.php?map=<nom>&hash=<SHA256>&gzip, corps compressé (deflate) ; l'empreinte
// est celle de « Polaris » + hôte du site IPS + phrase de la licence + contenu (HoteIPS, PhraseIPS : la ligne de commande) ; la table
// reçue (« ancien nouveau » par ligne) est rangée dans CartesIPS, une empreinte fausse répond 403.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml;

namespace Stubs.PrestaShop
{
    /// <summary>
    /// Serves an in-memory imitation of the shop webservice: Boucle takes each HTTP request and,
    /// under lock(this) shared with Ajouter and Lire, hands it to Traiter, which routes /ips.php to
    /// CarteIPS, checks the Basic key, then dispatches on the resource, optional numeric id and
    /// verb. Objects live in Donnees as elements imported into the single _Doc. Ranger gives each
    /// its id and calls Deriver, which sets a category's level_depth from its parent, adds a zero
    /// stock_available for a new product or combination, and rebuilds the product's associations;
    /// DELETE calls Oublier to undo these. Liste applies filter, sort, limit and display, in that
    /// order.
    /// </summary>
    public sealed class ServeurPrestaShop : IDisposable
    {
        public static readonly string[] Ressources = {
            "addresses", "carriers", "categories", "combinations", "configurations", "countries", "currencies", "customers",
            "images", "languages", "manufacturers", "order_details", "order_histories", "order_states", "orders",
            "price_ranges", "product_feature_values", "product_features", "product_option_values", "product_options",
            "product_suppliers", "products", "specific_prices", "states", "stock_availables", "stock_movement_reasons",
            "stock_movements", "suppliers", "tags", "tax_rule_groups", "taxes" };

        public readonly string Url;
        public readonly string Cle;
        public string Version = "1.6.1.24";
        /// <summary>Objets rangés : ressource, puis id, puis élément (&lt;product&gt;&lt;id&gt;...).</summary>
        public readonly Dictionary<string, SortedDictionary<int, XmlElement>> Donnees = new Dictionary<string, SortedDictionary<int, XmlElement>>();
        /// <summary>Tables de redirection IPS reçues : nom (products, manufacturers, categories), puis ancien -&gt; nouveau.</summary>
        public readonly Dictionary<string, Dictionary<string, string>> CartesIPS = new Dictionary<string, Dictionary<string, string>>();
        /// <summary>Hôte du site IPS et phrase de la licence qui signent les tables envoyées.</summary>
        public string HoteIPS = "", PhraseIPS = "";
        /// <summary>Requêtes reçues : « VERBE chemin?requête ».</summary>
        public readonly List<string> Journal = new List<string>();
        private readonly XmlDocument _Doc = new XmlDocument();
        private readonly HttpListener _Ecoute = new HttpListener();

        public ServeurPrestaShop(int Port, string Cle)
        {
            this.Cle = Cle;
            Url = "http://127.0.0.1:" + Port + "/api/";
            foreach (var r in Ressources) Donnees[r] = new SortedDictionary<int, XmlElement>();
            // Comme une boutique neuve : la racine et l'accueil du catalogue.
            Ajouter("categories", "<category><id_parent>0</id_parent><level_depth>0</level_depth><active>1</active><name><language id=\"1\">Racine</language></name><link_rewrite><language id=\"1\">racine</language></link_rewrite></category>");
            Ajouter("categories", "<category><id_parent>1</id_parent><level_depth>1</level_depth><active>1</active><name><language id=\"1\">Accueil</language></name><link_rewrite><language id=\"1\">accueil</language></link_rewrite></category>");
            _Ecoute.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            _Ecoute.Start();
            new Thread(Boucle) { IsBackground = true }.Start();
        }

        /// <summary>Range un objet donné en XML (&lt;order&gt;...&lt;/order&gt;, sans id) et rend son id.</summary>
        public int Ajouter(string Ressource, string Xml)
        {
            lock (this)
            {
                var d = new XmlDocument();
                d.LoadXml(Xml);
                return Ranger(Ressource, d.DocumentElement, 0);
            }
        }

        /// <summary>Valeur d'un champ d'un objet rangé (texte de la première langue pour un champ traduit).</summary>
        public string Lire(string Ressource, int Id, string Champ)
        {
            lock (this)
            {
                XmlElement e;
                if (!Donnees[Ressource].TryGetValue(Id, out e)) return null;
                var c = e[Champ];
                return c == null ? null : (c["language"] != null ? c["language"].InnerText : c.InnerText);
            }
        }

        private int Ranger(string Ressource, XmlElement Objet, int Id)
        {
            var table = Donnees[Ressource];
            // A new id is the highest one held plus one, so after ids 1, 2 and 3 and a DELETE of
            // 3, the next POST gets 3 again, whereas a PrestaShop shop's auto-increment ids keep
            // growing.
            if (Id == 0) Id = table.Count == 0 ? 1 : table.Keys.Max() + 1;
            var e = (XmlElement)_Doc.ImportNode(Objet, true);
            var id = e["id"];
            if (id == null) { id = _Doc.CreateElement("id"); e.PrependChild(id); }
            id.InnerText = Id.ToString(CultureInfo.InvariantCulture);
            table[Id] = e;
            Deriver(Ressource, e, Id);
            return Id;
        }

        /// <summary>
        /// Ce que la boutique calcule elle-même : la profondeur d'une catégorie (celle de sa mère plus un), le stock
        /// (stock_availables, à 0) d'un nouveau produit ou d'une nouvelle déclinaison, et la liste des déclinaisons
        /// dans les associations de leur produit.
        /// </summary>
        private void Deriver(string Ressource, XmlElement e, int Id)
        {
            if (Ressource == "categories" && e["id_parent"] != null)
            {
                XmlElement mere;
                int idMere;
                if (int.TryParse(e["id_parent"].InnerText, out idMere) && Donnees[Ressource].TryGetValue(idMere, out mere) && mere["level_depth"] != null)
                {
                    var p = e["level_depth"] ?? (XmlElement)e.AppendChild(_Doc.CreateElement("level_depth"));
                    p.InnerText = (int.Parse(mere["level_depth"].InnerText) + 1).ToString(CultureInfo.InvariantCulture);
                }
            }
            if (Ressource != "products" && Ressource != "combinations") return;
            string produit = Ressource == "products" ? Id.ToString(CultureInfo.InvariantCulture) : Champ(e, "id_product");
            string decli = Ressource == "products" ? "0" : Id.ToString(CultureInfo.InvariantCulture);
            if (!Donnees["stock_availables"].Values.Any(x => Champ(x, "id_product") == produit && Champ(x, "id_product_attribute") == decli))
            {
                var d = new XmlDocument();
                d.LoadXml("<stock_available><id_product>" + produit + "</id_product><id_product_attribute>" + decli + "</id_product_attribute><id_shop>1</id_shop><id_shop_group>0</id_shop_group><quantity>0</quantity><depends_on_stock>0</depends_on_stock><out_of_stock>2</out_of_stock></stock_available>");
                Ranger("stock_availables", d.DocumentElement, 0);
            }
            XmlElement prod;
            int idProduit;
            if (Ressource == "combinations" && int.TryParse(produit, out idProduit) && Donnees["products"].TryGetValue(idProduit, out prod)) Associer(prod, idProduit);
            if (Ressource == "products") Associer(e, Id);
        }

        /// <summary>Un produit ou une déclinaison supprimé emporte son stock ; une déclinaison quitte les associations de son produit.</summary>
        private void Oublier(string Ressource, XmlElement e, int Id)
        {
            if (Ressource != "products" && Ressource != "combinations") return;
            string produit = Ressource == "products" ? Id.ToString(CultureInfo.InvariantCulture) : Champ(e, "id_product");
            string decli = Ressource == "products" ? null : Id.ToString(CultureInfo.InvariantCulture);
            foreach (var k in Donnees["stock_availables"].Where(x => Champ(x.Value, "id_product") == produit && (decli == null || Champ(x.Value, "id_product_attribute") == decli)).Select(x => x.Key).ToList())
                Donnees["stock_availables"].Remove(k);
            XmlElement prod;
            int idProduit;
            if (decli != null && int.TryParse(produit, out idProduit) && Donnees["products"].TryGetValue(idProduit, out prod)) Associer(prod, idProduit);
        }

        /// <summary>Les déclinaisons du produit, reportées dans ses associations</summary>
        private void Associer(XmlElement Produit, int Id)
        {
            var a = Produit["associations"] ?? (XmlElement)Produit.AppendChild(_Doc.CreateElement("associations"));
            var c = a["combinations"];
            if (c != null) a.RemoveChild(c);
            c = (XmlElement)a.AppendChild(_Doc.CreateElement("combinations"));
            foreach (var kv in Donnees["combinations"].Where(x => Champ(x.Value, "id_product") == Id.ToString(CultureInfo.InvariantCulture)))
            {
                var x = (XmlElement)c.AppendChild(_Doc.CreateElement("combination"));
                x.AppendChild(_Doc.CreateElement("id")).InnerText = kv.Key.ToString(CultureInfo.InvariantCulture);
            }
        }

        private void Boucle()
        {
            while (_Ecoute.IsListening)
            {
                HttpListenerContext Ctx;
                try { Ctx = _Ecoute.GetContext(); }
                catch (Exception) { return; }
                var rep = Ctx.Response;
                try
                {
                    rep.KeepAlive = false;
                    rep.AddHeader("PSWS-Version", Version);
                    string corps;
                    int code;
                    lock (this) code = Traiter(Ctx.Request, out corps);
                    if (code == 401) rep.AddHeader("WWW-Authenticate", "Basic realm=\"Welcome to PrestaShop Webservice, please enter the authentication key as the login. No password required.\"");
                    rep.StatusCode = code;
                    rep.ContentType = "text/xml;charset=utf-8";
                    var b = Encoding.UTF8.GetBytes(corps ?? "");
                    rep.ContentLength64 = Ctx.Request.HttpMethod == "HEAD" ? 0 : b.Length;
                    if (Ctx.Request.HttpMethod != "HEAD") rep.OutputStream.Write(b, 0, b.Length);
                }
                catch (Exception) { }
                finally { try { rep.Close(); } catch (Exception) { } }
            }
        }

        private static string Erreur(int Code, string Message)
        {
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<prestashop xmlns:xlink=\"http://www.w3.org/1999/xlink\">\n<errors>\n<error>\n<code><![CDATA["
                + Code + "]]></code>\n<message><![CDATA[" + Message + "]]></message>\n</error>\n</errors>\n</prestashop>\n";
        }

        /// <summary>
        /// Only the Authorization header is read: PrestaShop also takes the key as a ws_key query
        /// parameter, which here ends in 401. The password part after the colon is ignored, as in
        /// PrestaShop.
        /// </summary>
        private bool Autorise(HttpListenerRequest Req)
        {
            var a = Req.Headers["Authorization"];
            if (a == null || !a.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) return false;
            var s = Encoding.UTF8.GetString(Convert.FromBase64String(a.Substring(6).Trim()));
            return s.Split(':')[0] == Cle;
        }

        private int Traiter(HttpListenerRequest Req, out string Corps)
        {
            Journal.Add(Req.HttpMethod + " " + Req.Url.PathAndQuery);
            Corps = null;
            if (Req.Url.AbsolutePath == "/ips.php") return CarteIPS(Req, out Corps);
            if (!Autorise(Req)) { Corps = Erreur(17, "401 Unauthorized"); return 401; }
            var morceaux = Req.Url.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (morceaux.Count > 0 && morceaux[0] == "api") morceaux.RemoveAt(0);
            if (morceaux.Count == 0)
            {
                var sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<prestashop xmlns:xlink=\"http://www.w3.org/1999/xlink\">\n<api shopName=\"Boutique de test\">\n");
                foreach (var r in Ressources)
                    sb.AppendFormat("<{0} xlink:href=\"{1}{0}\" get=\"true\" put=\"true\" post=\"true\" delete=\"true\" head=\"true\"><description xlink:href=\"{1}{0}\">{0}</description></{0}>\n", r, Url);
                Corps = sb.Append("</api>\n</prestashop>\n").ToString();
                return 200;
            }
            var ressource = morceaux[0];
            if (!Donnees.ContainsKey(ressource))
            {
                Corps = Erreur(22, "Resource of type \"" + ressource + "\" does not exists. Did you mean: \"products\"? The full list is: ...");
                return 400;
            }
            var table = Donnees[ressource];
            int id = 0;
            if (morceaux.Count > 1 && !int.TryParse(morceaux[1], out id)) { Corps = Erreur(90, "Id is invalid"); return 400; }
            string recu = null;
            if (Req.HasEntityBody) using (var sr = new StreamReader(Req.InputStream, Encoding.UTF8)) recu = sr.ReadToEnd();
            if (recu != null && recu.StartsWith("xml=")) recu = HttpUtility.ParseQueryString(recu)["xml"];
            XmlElement e;
            switch (Req.HttpMethod)
            {
                case "GET":
                case "HEAD":
                    if (id == 0) { Corps = Liste(ressource, table, Req.QueryString); return 200; }
                    if (!table.TryGetValue(id, out e)) { Corps = Erreur(87, "There is no " + ressource + " with this id"); return 404; }
                    Corps = Envelopper(e.OuterXml);
                    return 200;
                case "POST":
                case "PUT":
                    if (Req.HttpMethod == "PUT" && !table.ContainsKey(id)) { Corps = Erreur(87, "There is no " + ressource + " with this id"); return 404; }
                    var d = new XmlDocument();
                    try { d.LoadXml(recu ?? ""); }
                    catch (XmlException ex) { Corps = Erreur(127, "XML error : " + ex.Message); return 400; }
                    var objet = d.DocumentElement.ChildNodes.OfType<XmlElement>().FirstOrDefault();
                    if (objet == null) { Corps = Erreur(67, "Bad XML"); return 400; }
                    id = Ranger(ressource, objet, Req.HttpMethod == "PUT" ? id : 0);
                    Corps = Envelopper(table[id].OuterXml);
                    return Req.HttpMethod == "POST" ? 201 : 200;
                case "DELETE":
                    if (!table.TryGetValue(id, out e) || !table.Remove(id)) { Corps = Erreur(87, "There is no " + ressource + " with this id"); return 404; }
                    Oublier(ressource, e, id);
                    Corps = "";
                    return 200;
            }
            Corps = Erreur(31, "Method not supported");
            return 405;
        }

        /// <summary>Reçoit une table de redirection IPS : contrôle son empreinte, puis la range.</summary>
        private int CarteIPS(HttpListenerRequest Req, out string Corps)
        {
            Corps = "";
            if (Req.HttpMethod != "PUT" || string.IsNullOrEmpty(Req.QueryString["map"])) return 405;
            byte[] contenu;
            using (var z = new System.IO.Compression.DeflateStream(Req.InputStream, System.IO.Compression.CompressionMode.Decompress))
            using (var m = new MemoryStream()) { z.CopyTo(m); contenu = m.ToArray(); }
            byte[] entete = Encoding.ASCII.GetBytes("Polaris" + HoteIPS + PhraseIPS);
            byte[] tout = new byte[entete.Length + contenu.Length];
            Buffer.BlockCopy(entete, 0, tout, 0, entete.Length);
            Buffer.BlockCopy(contenu, 0, tout, entete.Length, contenu.Length);
            string empreinte;
            using (var sha = System.Security.Cryptography.SHA256.Create())
                empreinte = string.Concat(sha.ComputeHash(tout).Select(b => b.ToString("X2")));
            if (!string.Equals(empreinte, Req.QueryString["hash"], StringComparison.OrdinalIgnoreCase)) { Corps = "Bad hash"; return 403; }
            var carte = new Dictionary<string, string>();
            foreach (var ligne in Encoding.UTF8.GetString(contenu).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var i = ligne.IndexOf(' ');
                if (i > 0) carte[ligne.Substring(0, i)] = ligne.Substring(i + 1);
            }
            CartesIPS[Req.QueryString["map"]] = carte;
            return 200;
        }

        private static string Envelopper(string Xml)
        {
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<prestashop xmlns:xlink=\"http://www.w3.org/1999/xlink\">\n" + Xml + "\n</prestashop>\n";
        }

        private static string Champ(XmlElement e, string nom)
        {
            var c = e[nom];
            return c == null ? null : (c["language"] != null ? c["language"].InnerText : c.InnerText);
        }

        private static int Comparer(string a, string b)
        {
            decimal x, y;
            if (decimal.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out x) && decimal.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out y)) return x.CompareTo(y);
            return string.CompareOrdinal(a ?? "", b ?? "");
        }

        /// <summary>Filtre PrestaShop : [a|b|c] valeurs, [min,max] intervalle, &gt;[v] / &lt;[v], [%texte%] contient.</summary>
        private static bool Garde(string valeur, string filtre)
        {
            var op = filtre.StartsWith(">") ? ">" : filtre.StartsWith("<") ? "<" : "";
            var f = filtre.Substring(op.Length).Trim('[', ']');
            if (op == ">") return Comparer(valeur, f) > 0;
            if (op == "<") return Comparer(valeur, f) < 0;
            if (f.Contains(","))
            {
                var mm = f.Split(',');
                return Comparer(valeur, mm[0]) >= 0 && Comparer(valeur, mm[1]) <= 0;
            }
            if (f.StartsWith("%") && f.EndsWith("%") && f.Length > 1) return (valeur ?? "").Contains(f.Trim('%'));
            return f.Split('|').Any(v => v == (valeur ?? ""));
        }

        private string Liste(string ressource, SortedDictionary<int, XmlElement> table, System.Collections.Specialized.NameValueCollection q)
        {
            IEnumerable<XmlElement> liste = table.Values;
            foreach (string k in q.AllKeys)
                if (k != null && k.StartsWith("filter[") && k.EndsWith("]"))
                {
                    var nom = k.Substring(7, k.Length - 8);
                    var filtre = q[k];
                    liste = liste.Where(e => Garde(Champ(e, nom), filtre)).ToList();
                }
            var tri = q["sort"];
            if (tri != null)
                foreach (var t in tri.Trim('[', ']').Split(',').Where(t => t != "").Reverse())
                {
                    var i = t.LastIndexOf('_');
                    var nom = t.Substring(0, i);
                    var cmp = Comparer<string>.Create(Comparer);
                    liste = (t.Substring(i + 1).ToUpper() == "DESC" ? liste.OrderByDescending(e => Champ(e, nom), cmp) : liste.OrderBy(e => Champ(e, nom), cmp)).ToList();
                }
            var limite = q["limit"];
            if (limite != null)
            {
                var p = limite.Split(',');
                int debut = p.Length > 1 ? int.Parse(p[0]) : 0, nombre = int.Parse(p[p.Length - 1]);
                liste = liste.Skip(debut).Take(nombre);
            }
            var display = q["display"];
            var sb = new StringBuilder("<" + ressource + ">\n");
            foreach (var e in liste)
            {
                if (display == "full") sb.Append(e.OuterXml);
                else if (display != null)
                {
                    sb.Append("<" + e.LocalName + ">");
                    foreach (var nom in display.Trim('[', ']').Split(','))
                        if (e[nom] != null) sb.Append(e[nom].OuterXml);
                    sb.Append("</" + e.LocalName + ">");
                }
                else sb.AppendFormat("<{0} id=\"{1}\" xlink:href=\"{2}{3}/{1}\"/>", e.LocalName, e["id"].InnerText, Url, ressource);
                sb.Append("\n");
            }
            return Envelopper(sb.Append("</" + ressource + ">").ToString());
        }

        public void Dispose()
        {
            try { _Ecoute.Stop(); _Ecoute.Close(); } catch (Exception) { }
        }

        public static void Main(string[] args)
        {
            using (var s = new ServeurPrestaShop(args.Length > 0 ? int.Parse(args[0]) : 8089, args.Length > 1 ? args[1] : "CLE"))
            {
                if (args.Length > 2) s.Version = args[2];
                if (args.Length > 3) s.HoteIPS = args[3];
                if (args.Length > 4) s.PhraseIPS = args[4];
                Console.WriteLine("PrestaShop (stand-in) : " + s.Url);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
