/*
 * Exchanges customers, cards, gains, messages and countries with a loyalty service over HTTP with
 * JSON, mapping local members, cards and countries onto them. Every call goes through _Appel,
 * which sends the key as a bearer token and decodes the reply with DataContractJsonSerializer.
 * Local rows are read through the context's SQLReader with parameterized commands, and a newly
 * returned customer uuid is written to cachemembre through the replicator. InfoPays loads the
 * country tables that GetPays, GetCountry and GetCountry_Id read. GetClientsInitPage must run
 * before GetClientsPage, since both share the page counter and the cached first page.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionSQL;
using TemplateObjet.ParamsControl;

namespace norroZo.Utilitaire
{
    /// <summary>
    /// Client du service de fidélité Fidelisa (JSON sur HTTP) : les clients (customers), leurs cartes (cards) et
    /// leurs gains. Le service et sa clé sont les paramètres FidelisaURL et FidelisaCle ; FidelisaActif l'active.
    /// </summary>
    public class FidelisaApi
    {
        /// <summary>
        /// Customer as exchanged with the service. uuid and third_id are left out of the JSON when
        /// null, so a POST for a new customer carries no uuid.
        /// </summary>
        [DataContract]
        public class customer
        {
            [DataMember(EmitDefaultValue = false)] public string uuid;
            [DataMember(EmitDefaultValue = false)] public string third_id;
            [DataMember] public string first_name;
            [DataMember] public string last_name;
            [DataMember] public string address1;
            [DataMember] public string address2;
            [DataMember] public string zipcode;
            [DataMember] public string city;
            [DataMember] public string country;
            [DataMember] public int? country_id;
            [DataMember] public string gender;
            [DataMember] public string phone;
            [DataMember] public string local_phone;
            [DataMember] public string email;
            [DataMember] public int? birth_day;
            [DataMember] public int? birth_month;
            [DataMember] public int? birth_year;
            [DataMember] public bool? disallow_message;
            [DataMember] public string note;
            [DataMember] public bool replace_points;
            [DataMember] public int? points;
            [DataMember] public string created_at;
            [DataMember] public string updated_at;

            public override string ToString()
            {
                return string.Format("{0} {1} ({2}, {3})", first_name, last_name, uuid, third_id);
            }
        }

        [DataContract]
        public class card
        {
            [DataMember] public string card_number;
            [DataMember] public string title;
            [DataMember] public int? points;
            [DataMember] public string expired_at;
            [DataMember] public string customer_uuid;
        }

        [DataContract]
        public class Cards
        {
            [DataMember] public List<card> cards = new List<card>();
        }

        [DataContract]
        public class Customers
        {
            [DataMember] public List<customer> customers = new List<customer>();
            /// <summary>
            /// Page count reported by the list request, handed back to the caller by
            /// GetClientsInitPage.
            /// </summary>
            [DataMember] public int total_pages;
        }

        [DataContract]
        public class country
        {
            [DataMember] public int id;
            [DataMember] public string code;
        }

        /// <summary>Clients par page lus du service</summary>
        public const int ClientsParPage = 500;

        /// <summary>Avantage acquis par un client (bon d'achat, remise)</summary>
        [DataContract]
        public class Gain
        {
            [DataMember] public string uuid;
            [DataMember] public string customer_id;
            [DataMember] public string code;
            [DataMember] public string discount;
            [DataMember] public string price;
        }

        [DataContract]
        public class Gains
        {
            /// <summary>
            /// The JSON member takes the field's name, Gain, because DataMember sets no other name.
            /// </summary>
            [DataMember] public List<Gain> Gain = new List<Gain>();
        }

        private readonly ContexteMetier _Contexte;
        private readonly string _URL;
        private readonly string _Cle;

        /// <summary>
        /// Countries known to the service, empty until InfoPays runs. PostClient(ContexteMetier,
        /// long) checks Count to decide whether to load them.
        /// </summary>
        private List<country> _Pays = new List<country>();
        /// <summary>
        /// Maps no_pays to its trimmed, upper-cased ISO code from the local pays table. Filled by
        /// InfoPays.
        /// </summary>
        private readonly Dictionary<long, string> _CodesIso = new Dictionary<long, string>();
        /// <summary>
        /// Number of pages already returned by GetClientsPage since the last GetClientsInitPage.
        /// </summary>
        private int _Page;
        /// <summary>
        /// Page 1 as read by GetClientsInitPage. The first GetClientsPage call returns it instead
        /// of sending a second request.
        /// </summary>
        private Customers _PremierePage;

        public FidelisaApi(ContexteMetier Contexte)
        {
            _Contexte = Contexte;
            // Trailing slashes are trimmed because every path given to _Appel starts with a slash,
            // so a base ending in one would produce a doubled slash.
            _URL = (Contexte.UserParam.GetString("FidelisaURL") ?? "").TrimEnd('/');
            _Cle = Contexte.UserParam.GetString("FidelisaCle") ?? "";
        }

        /// <summary>Vrai quand le service Fidelisa est activé et son adresse donnée</summary>
        public static bool IsFidelisa(IParamsValues UserParam)
        {
            // Requires both a true FidelisaActif and a non-empty FidelisaURL. A null parameter set
            // gives false.
            return UserParam != null && UserParam.GetBool("FidelisaActif") && !string.IsNullOrEmpty(UserParam.GetString("FidelisaURL"));
        }

        #region HTTP
        /// <summary>
        /// Chemin is appended to the base URL. A non-null Corps is serialized as the JSON body
        /// using its runtime type. The whole reply is read into memory before it is decoded.
        /// </summary>
        private T _Appel<T>(string Methode, string Chemin, object Corps) where T : class
        {
            HttpWebRequest Requete = (HttpWebRequest)WebRequest.Create(_URL + Chemin);
            Requete.Method = Methode;
            Requete.Accept = "application/json";
            Requete.Headers["Authorization"] = "Bearer " + _Cle;
            if (Corps != null)
            {
                Requete.ContentType = "application/json; charset=utf-8";
                using (Stream S = Requete.GetRequestStream()) new DataContractJsonSerializer(Corps.GetType()).WriteObject(S, Corps);
            }
            // GetResponse throws WebException on an error status. GetPoint catches the 404 case;
            // the other callers let the exception propagate.
            using (HttpWebResponse Reponse = (HttpWebResponse)Requete.GetResponse())
            using (Stream S = Reponse.GetResponseStream())
            {
                MemoryStream M = new MemoryStream();
                S.CopyTo(M);
                // When T is string, the raw body is returned as UTF-8 text; the calls whose reply
                // is ignored use this. Otherwise an empty body gives null, which several callers
                // replace with an empty Cards, Gains, Customers or country list.
                if (typeof(T) == typeof(string) || M.Length == 0) return typeof(T) == typeof(string) ? (T)(object)Encoding.UTF8.GetString(M.ToArray()) : null;
                // CopyTo leaves the position at the end, so the stream is rewound before
                // deserializing.
                M.Position = 0;
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(M);
            }
        }

        private static string _Echappe(string Valeur)
        {
            // Null becomes an empty segment. Escaping keeps uuids, codes and the date value from
            // breaking the path or query; for example, a colon in the timestamp becomes %3A.
            return Uri.EscapeDataString(Valeur ?? "");
        }
        #endregion

        #region Clients
        /// <summary>Crée le client (sans uuid) ou le met à jour ; rend le client enregistré par le service</summary>
        public customer PostClient(customer Client)
        {
            // No uuid means a new customer, sent by POST to /customers. Otherwise the existing
            // customer is updated by PUT at /customers/{uuid}.
            return string.IsNullOrEmpty(Client.uuid)
                ? _Appel<customer>("POST", "/customers", Client)
                : _Appel<customer>("PUT", "/customers/" + _Echappe(Client.uuid), Client);
        }

        /// <summary>
        /// Envoie le membre au service (créé, ou mis à jour par son uuid gardé dans cachemembre) ; un nouvel uuid
        /// est gardé dans cachemembre.
        /// </summary>
        public customer PostClient(ContexteMetier Contexte, long No_Membre)
        {
            customer Client = null;
            // The country lists are needed here to turn the address's no_pays into the service's
            // country_id.
            if (_Pays.Count == 0) InfoPays(Contexte);
            Contexte.SQLReader(delegate (SQLDirectReader Reader)
            {
                // Columns by index: 0 to 14 are member and address data, with 13 being bit 0 of
                // flag (0 when null), 15 the largest cached uuid, and 16 the address's no_pays.
                // LEFT JOINs still return a row for a member without family or address.
                IDbCommand Command = Reader.CreateCommand(
                    "SELECT m.nom, m.prenom, a.adresse1, a.adresse2, a.code_postal, a.ville, p.codeiso, m.sexe, m.tel1, m.mail, m.jj1, m.mm1, m.aa1, COALESCE(m.flag, 0) & 1, m.memo, " +
                    "(SELECT MAX(cle) FROM cachemembre AS cm WHERE cm.no_membre = m.no_membre), a.no_pays " +
                    "FROM membre AS m LEFT JOIN familleclient AS f ON (f.no_familleclient = m.no_familleclient) LEFT JOIN adresses AS a ON (a.no_adresses = f.no_adresses) " +
                    "LEFT JOIN pays AS p ON (p.no_pays = a.no_pays) WHERE m.no_membre = @membre");
                try
                {
                    IDbDataParameter P = Command.CreateParameter();
                    P.ParameterName = "membre";
                    P.Value = No_Membre;
                    Command.Parameters.Add(P);
                    using (IDataReader R = Command.ExecuteReader())
                        if (R.Read())
                        {
                            // Null columns read as "" and values are trimmed. Entier gives null
                            // unless the text parses as an int; for example, a NULL jj1 gives a
                            // null birth_day.
                            Func<int, string> Texte = i => R.IsDBNull(i) ? "" : Convert.ToString(R.GetValue(i)).Trim();
                            Func<int, int?> Entier = i => { int n; return int.TryParse(Texte(i), out n) ? n : (int?)null; };
                            // A sexe value that does not parse becomes 0 before GetGenre. A NULL
                            // no_pays leaves country_id null.
                            Client = new customer
                            {
                                last_name = Texte(0), first_name = Texte(1), address1 = Texte(2), address2 = Texte(3), zipcode = Texte(4), city = Texte(5),
                                country = Texte(6), country_id = R.IsDBNull(16) ? (int?)null : GetCountry_Id(Convert.ToInt64(R.GetValue(16))), gender = GetGenre(Entier(7) ?? 0),
                                phone = Texte(8), email = Texte(9), birth_day = Entier(10), birth_month = Entier(11), birth_year = Entier(12),
                                disallow_message = Convert.ToInt32(R.GetValue(13)) != 0, note = Texte(14), replace_points = false,
                                uuid = R.IsDBNull(15) ? null : R.GetString(15), third_id = No_Membre.ToString()
                            };
                        }
                }
                finally
                {
                    Reader.CloseCommand(Command);
                }
            });
            // Client is still null only when no membre row matched, and then no HTTP call is made.
            if (Client == null) return null;
            string Ancien = Client.uuid;
            customer Resultat = PostClient(Client);
            // Only a uuid different from the one sent is cached, so updating an already linked
            // member adds no row. For example, a first POST that returns a new uuid inserts (cle =
            // uuid, no_membre).
            if (Resultat != null && !string.IsNullOrEmpty(Resultat.uuid) && Resultat.uuid != Ancien)
                Contexte.SendToReplicateur(new Instructions { new InstructionInsert("cachemembre", new Field("cle", Resultat.uuid), new Field("no_membre", No_Membre)) });
            return Resultat;
        }

        /// <summary>Genre Fidelisa d'un sexe (RepCommon.Sexe) : « M », « F », vide</summary>
        public string GetGenre(int Sexe)
        {
            // The int is cast to RepCommon.Sexe. Any value other than Homme or Femme gives "".
            switch ((RepCommon.Sexe)Sexe)
            {
                case RepCommon.Sexe.Homme: return "M";
                case RepCommon.Sexe.Femme: return "F";
                default: return "";
            }
        }

        public Cards GetClientCards(string uuid)
        {
            // An empty reply gives an empty Cards rather than null.
            return _Appel<Cards>("GET", "/customers/" + _Echappe(uuid) + "/cards", null) ?? new Cards();
        }
        #endregion

        #region Cartes et points
        /// <summary>
        /// Returns the trimmed code with the lowest no_code linked to the card, or null when the
        /// card has no code or the code is NULL.
        /// </summary>
        private string _CodeCarte(ContexteMetier Contexte, long No_Carte)
        {
            string Code = null;
            Contexte.SQLReader(delegate (SQLDirectReader Reader)
            {
                IDbCommand Command = Reader.CreateCommand("SELECT c.code FROM codecarte AS cc JOIN code AS c ON (c.no_code = cc.no_code) WHERE cc.no_carte = @carte ORDER BY c.no_code LIMIT 1");
                try
                {
                    IDbDataParameter P = Command.CreateParameter();
                    P.ParameterName = "carte";
                    P.Value = No_Carte;
                    Command.Parameters.Add(P);
                    object V = Command.ExecuteScalar();
                    if (V != null && !(V is DBNull)) Code = Convert.ToString(V).Trim();
                }
                finally
                {
                    Reader.CloseCommand(Command);
                }
            });
            return Code;
        }

        /// <summary>
        /// Solde de points de la carte sur le service (null si la carte n'a pas de code ou n'y est pas connue) ;
        /// Card et Customer reçoivent la carte et son client.
        /// </summary>
        public int? GetPoint(ContexteMetier Contexte, long No_Carte, ref card Card, ref customer Customer)
        {
            string Code = _CodeCarte(Contexte, No_Carte);
            if (string.IsNullOrEmpty(Code)) return null;
            try
            {
                // A 404 means the service does not know the card, and the method returns null.
                // Other web errors propagate.
                Card = _Appel<card>("GET", "/cards/" + _Echappe(Code), null);
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse && ((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }
            if (Card == null) return null;
            // The customer is fetched only when the card names one. Otherwise the ref argument
            // keeps the value passed in.
            if (!string.IsNullOrEmpty(Card.customer_uuid)) Customer = _Appel<customer>("GET", "/customers/" + _Echappe(Card.customer_uuid), null);
            // A card with no points value counts as 0.
            return Card.points ?? 0;
        }

        /// <summary>Gains du client (par l'uuid gardé pour le membre ; aucun sans uuid)</summary>
        public Gains GetGains(ContexteMetier Contexte, long No_Membre)
        {
            string Uuid = null;
            Contexte.SQLReader(delegate (SQLDirectReader Reader)
            {
                // MAX picks one uuid when several are cached for the member, the same choice as
                // the subquery in PostClient.
                IDbCommand Command = Reader.CreateCommand("SELECT MAX(cle) FROM cachemembre WHERE no_membre = @membre");
                try
                {
                    IDbDataParameter P = Command.CreateParameter();
                    P.ParameterName = "membre";
                    P.Value = No_Membre;
                    Command.Parameters.Add(P);
                    object V = Command.ExecuteScalar();
                    if (V != null && !(V is DBNull)) Uuid = Convert.ToString(V);
                }
                finally
                {
                    Reader.CloseCommand(Command);
                }
            });
            // Without a cached uuid there is no service customer to ask, so an empty Gains is
            // returned without a request.
            if (string.IsNullOrEmpty(Uuid)) return new Gains();
            return _Appel<Gains>("GET", "/customers/" + _Echappe(Uuid) + "/gains", null) ?? new Gains();
        }

        /// <summary>
        /// Body of a points movement, serialized as {points, label}.
        /// </summary>
        [DataContract]
        private class Mouvement
        {
            [DataMember] public int points;
            [DataMember] public string label;
        }

        /// <summary>Ajoute (ou retire, négatif) des points à la carte sur le service ; vrai une fois le mouvement enregistré</summary>
        public bool PostPoint(ContexteMetier Contexte, long No_Carte, int Points, string Libelle)
        {
            string Code = _CodeCarte(Contexte, No_Carte);
            // A card without a code cannot be addressed on the service, so this throws instead of
            // returning false.
            if (string.IsNullOrEmpty(Code)) throw new InvalidOperationException(LoadResources.LoadPack.StringFormat("La carte {0} n'a pas de code", No_Carte));
            // The reply is read as text and discarded. An error status throws, so true is reached
            // only after a successful response.
            _Appel<string>("POST", "/cards/" + _Echappe(Code) + "/points", new Mouvement { points = Points, label = Libelle });
            return true;
        }

        /// <summary>Consomme (retire) le gain Uuid du client sur le service : il a servi de règlement</summary>
        public void ConsommationGain(string Customer_Id, string Uuid)
        {
            _Appel<string>("DELETE", "/customers/" + _Echappe(Customer_Id) + "/gains/" + _Echappe(Uuid), null);
        }
        #endregion

        #region Messages
        [DataContract]
        private class Message
        {
            [DataMember] public string body;
            /// <summary>
            /// Uuids of the customers who receive the message.
            /// </summary>
            [DataMember] public List<string> customers;
        }

        /// <summary>Poste un message sur l'application mobile des clients donnés (leurs uuid)</summary>
        public void PostMessage(string Corps, List<string> Clients)
        {
            _Appel<string>("POST", "/messages", new Message { body = Corps, customers = Clients });
        }
        #endregion

        #region Pays
        /// <summary>
        /// Charge les pays du service (identifiant, code ISO) et ceux de la base (no_pays, codeiso), pour GetPays,
        /// GetCountry et GetCountry_Id.
        /// </summary>
        public void InfoPays(ContexteMetier Contexte)
        {
            // The service list replaces any earlier one. The local map is cleared and refilled, so
            // a repeated call leaves no stale codes.
            _Pays = _Appel<List<country>>("GET", "/countries", null) ?? new List<country>();
            _CodesIso.Clear();
            Contexte.SQLReader(delegate (SQLDirectReader Reader)
            {
                // Rows with a NULL codeiso are skipped. Codes are trimmed and upper-cased so they
                // compare the same way as the service codes.
                IDbCommand Command = Reader.CreateCommand("SELECT no_pays, codeiso FROM pays WHERE codeiso IS NOT NULL");
                try
                {
                    using (IDataReader R = Command.ExecuteReader())
                        while (R.Read()) _CodesIso[Convert.ToInt64(R.GetValue(0))] = R.GetString(1).Trim().ToUpper();
                }
                finally
                {
                    Reader.CloseCommand(Command);
                }
            });
        }

        /// <summary>no_pays du pays d'identifiant Fidelisa country_id (0 s'il n'est pas connu)</summary>
        public long GetPays(int? country_id)
        {
            // A null country_id matches no country and gives 0.
            country Pays = _Pays.Find(p => p.id == country_id);
            if (Pays == null) return 0;
            // Searches the local map for the matching code. If several no_pays share the code, the
            // first one met in the enumeration is returned.
            foreach (KeyValuePair<long, string> P in _CodesIso)
                if (P.Value == (Pays.code ?? "").Trim().ToUpper()) return P.Key;
            return 0;
        }

        /// <summary>Code ISO du pays no_pays ("" s'il n'est pas connu)</summary>
        public string GetCountry(long No_Pays)
        {
            string Code;
            return _CodesIso.TryGetValue(No_Pays, out Code) ? Code : "";
        }

        /// <summary>Identifiant Fidelisa du pays no_pays (null s'il n'est pas connu)</summary>
        public int? GetCountry_Id(long No_Pays)
        {
            // Goes through the ISO code: no_pays to code via the local map, then code to id in the
            // service list, both compared trimmed and upper-cased.
            string Code = GetCountry(No_Pays);
            country Pays = _Pays.Find(p => (p.code ?? "").Trim().ToUpper() == Code);
            return Pays == null ? (int?)null : Pays.id;
        }
        #endregion

        #region Pages de clients
        private Customers _LirePage(DateTime Depuis, int Page)
        {
            // Depuis is sent in UTC as yyyy-MM-ddTHH:mm:ssZ with ClientsParPage (500) per page.
            // For example, page 2 asks for entries 501 to 1000 of the list.
            return _Appel<Customers>("GET", string.Format("/customers?updated_since={0}&page={1}&per_page={2}", _Echappe(Depuis.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ")), Page, ClientsParPage), null)
                ?? new Customers();
        }

        /// <summary>
        /// Commence la lecture des clients modifiés depuis Depuis ; rend le nombre de pages, que GetClientsPage
        /// rend ensuite une à une.
        /// </summary>
        public int GetClientsInitPage(DateTime Depuis)
        {
            // Page numbering starts at 1. The first page is read now to learn total_pages and is
            // kept for reuse.
            _PremierePage = _LirePage(Depuis, 1);
            _Page = 0;
            return _PremierePage.total_pages;
        }

        public Customers GetClientsPage(DateTime Depuis)
        {
            // Successive calls return pages 1, 2, 3 and so on. With total_pages = 3, page 1 comes
            // from the cache and only pages 2 and 3 are requested again.
            _Page++;
            if (_Page == 1 && _PremierePage != null) return _PremierePage;
            return _LirePage(Depuis, _Page);
        }
        #endregion

        #region Codes des cartes
        /// <summary>
        /// Porte au client Fidelisa les cartes du membre (leurs codes, points et types) qu'il n'a pas encore sur le
        /// service ; Cards : les cartes qu'il y a déjà.
        /// </summary>
        public void AffectationDuCodeCodeBarres(ContexteMetier Contexte, Cards Cards, long No_Membre, customer Client)
        {
            HashSet<string> Connues = new HashSet<string>();
            // Numbers are compared trimmed and without leading zeros, so a local 000123 and a
            // service 123 count as the same card.
            foreach (card C in Cards.cards) Connues.Add((C.card_number ?? "").Trim().TrimStart('0'));
            List<card> Nouvelles = new List<card>();
            Contexte.SQLReader(delegate (SQLDirectReader Reader)
            {
                // Selects only the member's cards not in quarantine. A card with several codes
                // yields one row per code.
                IDbCommand Command = Reader.CreateCommand(
                    "SELECT c.code, COALESCE(ca.n_point, 0), COALESCE(t.libelle, ''), ca.date_validite FROM carte AS ca JOIN codecarte AS cc ON (cc.no_carte = ca.no_carte) " +
                    "JOIN code AS c ON (c.no_code = cc.no_code) LEFT JOIN typecarte AS t ON (t.no_typecarte = ca.no_typecarte) WHERE ca.no_membre = @membre AND COALESCE(ca.quarantaine, 0) = 0");
                try
                {
                    IDbDataParameter P = Command.CreateParameter();
                    P.ParameterName = "membre";
                    P.Value = No_Membre;
                    Command.Parameters.Add(P);
                    using (IDataReader R = Command.ExecuteReader())
                        while (R.Read())
                        {
                            string Numero = R.GetString(0).Trim();
                            // Codes made only of zeros are skipped, as are codes already on the
                            // service.
                            if (Numero.TrimStart('0') == "" || Connues.Contains(Numero.TrimStart('0'))) continue;
                            // The card keeps its code as stored, leading zeros included. It gets
                            // the local point balance, the card type label and the expiry as
                            // yyyy-MM-dd, and is tied to the customer's uuid.
                            Nouvelles.Add(new card { card_number = Numero, points = Convert.ToInt32(R.GetValue(1)), title = R.GetString(2),
                                expired_at = R.IsDBNull(3) ? "" : R.GetDateTime(3).ToString("yyyy-MM-dd"), customer_uuid = Client.uuid });
                        }
                }
                finally
                {
                    Reader.CloseCommand(Command);
                }
            });
            // Cards are posted after the reader is closed, one request each. A failing post stops
            // the ones after it.
            foreach (card C in Nouvelles) _Appel<card>("POST", "/cards", C);
        }

        public void AffectationDuCodeCodeBarres(ContexteMetier Contexte, long No_Membre, customer Client)
        {
            // Fetches the customer's current cards first, so Client.uuid must already be set.
            AffectationDuCodeCodeBarres(Contexte, GetClientCards(Client.uuid), No_Membre, Client);
        }
        #endregion
    }
}
