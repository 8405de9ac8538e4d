/*
 * Synchronises a local sales and stock database with a remote web marketplace over a cookie-based
 * HTTP session. It pushes the adherent's company and store details, streams stock levels,
 * downloads and imports a catalogue CSV, exports a monthly CSV of ordered or received articles,
 * and pulls remote orders in as local sales. The constructor logs in once and keeps the
 * cookie-carrying client in a field that every remote call depends on. Local data is read through
 * the ContexteMetier SQL reader callbacks, and imported sales go out as replicator instructions.
 * Exceptions caught in the network and import methods go through ErrorWeb, which logs them and
 * rethrows them to the caller.
 */
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using System.Web;
using System.Runtime.Serialization.Json;
using System.Xml.Serialization;
using System.Collections.Generic;

using System.Globalization;

using logger;
using GestionBase;
using GestionBase.ClassWrite;
using RepGestionBase;
using RepGestionBase.Replication;
using RepCommon;
using Constantes = RepCommon.Constantes;
using RepGestionSQL;
using TemplateObjet;
using NetworkLayer.Utilitaires;
using RepClient;
using PlugIns;
using LoadResources;
using norteRo.Metier;
using norteRo.Metier.Mouvement;

namespace galreTo
{
    public class MarketPlace
    {
        /// <summary>
        /// Logger for warnings and errors; ErrorWeb also writes server error bodies here.
        /// </summary>
        private ULog _ULog;
        /// <summary>
        /// Logged-in client returned by Connexion, carrying the session cookies that authenticate
        /// every later request. When it is null, each method that calls the remote API returns
        /// early without doing anything, except CountCommandesEnCours, which tries Connexion again
        /// first.
        /// </summary>
        private CookieAwareWebClient _CookieAwareWebClient;
        /// <summary>
        /// Settings for one adherent: base URL (trimmed by the constructor), login, adherent code,
        /// the list of local store numbers, till, seller, payment and port settings, and the
        /// catalogue import parameter.
        /// </summary>
        private AdherentSync _AdherentSync;

        #region Replicateur


        #region Objet json

        /// <summary>
        /// Remote store record as exchanged in JSON, with every member a string, identifiers
        /// included. EmitDefaultValue=false drops null members when serialising, and
        /// IsRequired=false lets a response omit any of them. A null id is how SetMagasins tells a
        /// store to create from one to update.
        /// </summary>
        [System.Runtime.Serialization.DataContract]
        public class magasin
        {
           [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
           public string id;
           [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
           public string code_externe;
           [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
           public string nom;
           [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
           public string mail;
           [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
           public string telephone;
           [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
           public string societe_id;
           [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
           public string adherent_code;
           [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
           public string adherent_nom;
           [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
           public string active;
           [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
           public string adr_ident;
           [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
           public string adresse1;
           [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
           public string adresse2;
           [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
           public string adresse3;
           [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
           public string code_postal;
           [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
           public string ville;
           [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
           public string pays;
            
        }

        /// <summary>
        /// Envelope of a store search: the paging values come back as strings and results holds the
        /// matching stores. The serializer does not run field initialisers when it builds the
        /// object, so results is null rather than empty if the response leaves it out.
        /// </summary>
        [System.Runtime.Serialization.DataContract]
        public class RecherMagasin
        {
            [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string page;
            [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string pages;
            [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string rows;
            [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
            public List<magasin> results = new List<magasin>();        
        }

        /// <summary>
        /// Remote company record. GestionMagasin takes the single one returned for the adherent,
        /// overwrites its details from the local database and sends it back with its id unchanged.
        /// </summary>
        [System.Runtime.Serialization.DataContract]
        public class societe
        {
            [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string id;
            [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string code_adherent;
            [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string nom;
            [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string mail;
            [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string telephone;
            [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string id_adherent;
            [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string nom_groupe_adherent;
            [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string active;
            [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string adr_ident;
            [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string adresse1;
            [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string adresse2;
            [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string adresse3;
            [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string code_postal;
            [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string ville;
            [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string pays;
            [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string siret;

        }

        /// <summary>
        /// Envelope of a company search, with the same shape and the same null rule for results as
        /// RecherMagasin.
        /// </summary>
        [System.Runtime.Serialization.DataContract]
        public class RecherSociete
        {
            [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string page;
            [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string pages;
            [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string rows;
            [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
            public List<societe> results = new List<societe>();
        }
             
        #endregion

        /// <summary>
        /// Logs in by sending the URL-encoded user name and password as query parameters to
        /// api_Connexion. The server's cookies stay in the returned client and authenticate later
        /// calls. An answer whose lower-cased text contains "ok" counts as success. Any other
        /// answer is logged and null is returned. A thrown exception goes through ErrorWeb and
        /// propagates, so the constructor that calls this can throw.
        /// </summary>
        protected CookieAwareWebClient Connexion()
        {

            
            var web_client = new CookieAwareWebClient();
            string url = GetURLWork() + "api_Connexion";

            // URL encoding keeps characters such as & or + in a password from splitting or
            // altering the query.
            url += String.Format("?login={0}&password={1}", HttpUtility.UrlEncode(_AdherentSync.UserName), HttpUtility.UrlEncode(_AdherentSync.Password));
           
            try
            {
                string ret = web_client.DownloadString(url);

                if (ret.ToLower().Contains("ok"))
                    return web_client;

                _ULog.Error("Erreur de connexion au Market : {0}", ret);
               
            }
            catch (Exception e)
            {
                ErrorWeb(e, "Erreur de connexion au Market");
            }

            return null;
        }

        /// <summary>
        /// Builds a browser login URL without sending any request. It carries the credentials as
        /// email and passwd and redirects to the order page. redirect_to is the URL-encoded module
        /// path with ui_Commande appended unencoded, so the slashes arrive as %2f and the page name
        /// as plain text.
        /// </summary>
        public string URLWebCommand()
        {
            string url = GetURLWork() + "ui_Login";

            url += String.Format("?email={0}&passwd={1}&redirect_to={2}ui_Commande", 
                HttpUtility.UrlEncode(_AdherentSync.UserName), HttpUtility.UrlEncode(_AdherentSync.Password), HttpUtility.UrlEncode("/module/marketplacegarant/"));

            return url;
        }

        /// <summary>
        /// Same login URL as URLWebCommand, but it redirects to ui_Menu and adds a bare ie10 flag
        /// at the end of the query.
        /// </summary>
        public string URLWebMenu()
        {
            string url = GetURLWork() + "ui_Login";

            url += String.Format("?email={0}&passwd={1}&redirect_to={2}ui_Menu&ie10", 
                HttpUtility.UrlEncode(_AdherentSync.UserName), HttpUtility.UrlEncode(_AdherentSync.Password), HttpUtility.UrlEncode("/module/marketplacegarant/"));

            return url;
        }

        /// <summary>
        /// Shared catch handler. It logs the exception as a warning with the given message. For a
        /// WebException that carries a server response, it also reads the response body and logs it
        /// as an error. It then rethrows the original exception. Because it ends by throwing, a
        /// catch block that calls it never returns normally, and the failure reaches the caller of
        /// the public method.
        /// </summary>
        private void ErrorWeb(Exception e, string erreur = "")
        {
            _ULog.Warning(e, erreur);
            var webexp = e as WebException;
            if (webexp != null && webexp.Response != null)
            {
                // The body is read so that the server's own error text appears in the log, not
                // only the HTTP status.
                using (var reader = new StreamReader(webexp.Response.GetResponseStream()))
                {
                    string errorText = reader.ReadToEnd();
                    _ULog.Error(errorText);
                }
            }
            throw e;
        }

        /// <summary>
        /// Base of every endpoint: the trimmed site URL plus the fixed module path. It ends with a
        /// slash so that endpoint names such as api_Connexion can be appended directly.
        /// </summary>
        public string GetURLWork()
        {
            return _AdherentSync.URL + "/module/marketplacegarant/";
        }

        /// <summary>
        /// Doubles single quotes so a value can sit inside a quoted SQL literal: l'atelier becomes
        /// l''atelier, and null stays null. ImportationCommande applies it to values taken from
        /// remote orders.
        /// </summary>
        private static string EchapperSQL(string valeur)
        {
            return valeur == null ? null : valeur.Replace("'", "''");
        }


        /// <summary>
        /// Looks up the remote stores whose external code equals the local store number and returns
        /// their list. It returns null when there is no session or when the body does not read as a
        /// RecherMagasin. The value sent starts with "=", so store 12 gives filtreCodeExterne==12,
        /// the same leading "=" that GetCommandes puts inside its filter values.
        /// </summary>
        private List<magasin> GetMagasins(int Code_Magasin)
        {
            if (_CookieAwareWebClient == null)
                return null;

            string url = GetURLWork() + "api_RechercheMagasin";

            url += String.Format("?filtreCodeExterne=={0}", HttpUtility.UrlEncode(Code_Magasin.ToString()));

            try
            {
                using (Stream stream = _CookieAwareWebClient.OpenRead(url))
                {
                    var serializer = new DataContractJsonSerializer(typeof(RecherMagasin));

                    var result = serializer.ReadObject(stream) as RecherMagasin;
                    if(result != null)
                        return result.results;
                }
                return null;
            }
            catch (Exception e)
            {
                ErrorWeb(e, "Erreur de lecture des magasins");
            }

            return null;
        }

        /// <summary>
        /// Creates or updates one remote store. With an id it calls api_ModificationMagasin for
        /// that id; without one it calls api_CreationMagasin under societe_id. code and nom are
        /// always sent, while the contact and address fields are sent only when not null. active,
        /// adr_ident and the adherent fields are never sent. A response that FormatString.IsInt64
        /// accepts counts as success; any other text is logged as an error without throwing.
        /// </summary>
        private void SetMagasins(magasin Magasin)
        {
            if (_CookieAwareWebClient == null)
                return;

            string url = "";
            StringBuilder builder = new StringBuilder();

            // A null id selects creation, which needs societe_id; GestionMagasin fills it from the
            // single remote company.
            if(Magasin.id != null)
            {
                url = GetURLWork() + "api_ModificationMagasin";
                builder.AppendFormat("?id_magasin={0}", HttpUtility.UrlEncode(Magasin.id));
            }
            else
            {
                url = GetURLWork() + "api_CreationMagasin";
                builder.AppendFormat("?id_societe={0}", HttpUtility.UrlEncode(Magasin.societe_id));
            }

            // This part starts with '&' because one of the two branches above has already opened
            // the query with '?'.
            builder.AppendFormat("&code={0}&nom={1}", HttpUtility.UrlEncode(Magasin.code_externe), HttpUtility.UrlEncode(Magasin.nom));

            if(Magasin.mail != null)
                builder.AppendFormat("&mail={0}", HttpUtility.UrlEncode(Magasin.mail));

            if(Magasin.telephone != null)
                builder.AppendFormat("&telephone={0}", HttpUtility.UrlEncode(Magasin.telephone));

           
            if(Magasin.adresse1 != null)
                builder.AppendFormat("&adresse1={0}", HttpUtility.UrlEncode(Magasin.adresse1));

            if(Magasin.adresse2 != null)
                builder.AppendFormat("&adresse2={0}", HttpUtility.UrlEncode(Magasin.adresse2));

            if(Magasin.adresse3 != null)
                builder.AppendFormat("&adresse3={0}", HttpUtility.UrlEncode(Magasin.adresse3));

            if(Magasin.ville != null)
                builder.AppendFormat("&ville={0}", HttpUtility.UrlEncode(Magasin.ville));

            if(Magasin.code_postal != null)
                builder.AppendFormat("&code_postal={0}", HttpUtility.UrlEncode(Magasin.code_postal));

            if(Magasin.pays != null)
                builder.AppendFormat("&pays={0}", HttpUtility.UrlEncode(Magasin.pays));

            url += builder.ToString();
            try
            {
                string ret = _CookieAwareWebClient.DownloadString(url);

                if (TemplateObjet.API.FormatString.IsInt64(ret))
                    return;

                _ULog.Error("Erreur d'écriture des magasins : {0}", ret);

            }
            catch (Exception e)
            {
                ErrorWeb(e, "Erreur d'écriture des magasins");
            }
        }

        /// <summary>
        /// Same pattern as GetMagasins, for companies filtered by adherent code. The value also
        /// carries a leading "=", so code A12 gives filtreCodeAdherent==A12. It returns null when
        /// there is no session or the body does not read as a RecherSociete.
        /// </summary>
        private List<societe> GetSociete(string Code_adherent)
        {
            if (_CookieAwareWebClient == null)
                return null;

            string url = GetURLWork() + "api_RechercheSociete";

            url += String.Format("?filtreCodeAdherent=={0}", HttpUtility.UrlEncode(Code_adherent));

            try
            {
                using (Stream stream = _CookieAwareWebClient.OpenRead(url))
                {
                    var serializer = new DataContractJsonSerializer(typeof(RecherSociete));

                    var result = serializer.ReadObject(stream) as RecherSociete;
                    if (result != null)
                        return result.results;
                }
                return null;
            }
            catch (Exception e)
            {
                ErrorWeb(e, "Erreur de lecture des societés");
            }

            return null;
        }

        /// <summary>
        /// Pushes local store and company details to the marketplace. It first needs exactly one
        /// remote company for the configured adherent code. Finding none or several logs a warning
        /// and stops before anything is sent, and a null search result stops without a log. With
        /// SyncMag, each configured local store is matched to a remote store by its number and
        /// created or updated. With SyncSoc, the company details of those stores are then copied
        /// onto that one remote company.
        /// </summary>
        public void GestionMagasin(ContexteMetier ContexteMetier, bool SyncMag = true, bool SyncSoc = true)
        {
            if(_CookieAwareWebClient == null)
                return;

            // On commence par la synchro des sociétés
            List<societe> societes = GetSociete(_AdherentSync.Code_Adherent);
            // Null means there is no session or the response was unreadable; nothing is logged
            // here.
            if(societes == null)
                return;
            
            if(societes.Count < 1)
            {
                _ULog.Warning("aucune société trouvée");
                return;
            }
                
            if(societes.Count > 1)
            {
                _ULog.Warning("trop de sociétés trouvées");
                return;
            }

            // Si on traite les magasins
            if(SyncMag)
            {
                // Columns are read by position, so the select list must keep this order: 0 store
                // number, 1 name, 2 mail, 3 phone, 4 to 6 address lines, 7 postcode, 8 town, 9
                // country. The IN list is built from the configured store numbers.
                ContexteMetier.SQLReader(String.Format(@"SELECT code_magasin, nom, mail1, tel1, adresse1, adresse2, adresse3, code_postal, ville, pays
                                     FROM magasin
                                     LEFT JOIN pays USING(no_pays)
                                     WHERE no_magasin IN({0})", StringSQL.GenerationIN(_AdherentSync.Magasins)), delegate(SQLReaderResult data)
                                        { 
                            // One remote search runs per local store row, keyed on the integer
                            // store code.
                            List<magasin> magasins = GetMagasins(data.DataReader.GetInt32(0));
                            magasin seti = null;
                            // With no remote match, a new record is built without an id, attached
                            // to the single company and using the local store number as external
                            // code, so SetMagasins calls the creation endpoint. A match keeps its
                            // remote id and goes down the update path, and only the first match is
                            // used.
                            if(magasins == null || magasins.Count == 0)
                            {
                                seti = new magasin();
                                seti.societe_id = societes[0].id;
                                seti.code_externe = data.DataReader.GetInt32(0).ToString();
                            }
                            else
                            {
                                seti = magasins[0];
                            }

                            // Local values overwrite the remote ones field by field before
                            // sending, so the local database wins.
                            seti.nom = data.DataReader.GetString(1);
                            seti.mail = data.DataReader.GetString(2);
                            seti.telephone = data.DataReader.GetString(3);
                            seti.adresse1 = data.DataReader.GetString(4);
                            seti.adresse2 = data.DataReader.GetString(5);
                            seti.adresse3 = data.DataReader.GetString(6);
                            seti.code_postal = data.DataReader.GetString(7);
                            seti.ville = data.DataReader.GetString(8);
                            seti.pays = data.DataReader.GetString(9);
                            // Each store is sent from inside the row callback, as soon as its row
                            // is read.
                            SetMagasins(seti);

                        });
            }

            // Si on traite les sociétés
            if(SyncSoc)
            {
                // DISTINCT keeps one row per distinct set of company details among the configured
                // stores. Every row is written onto the same remote company object and sent. When
                // the stores belong to several local companies, each one is sent in turn to that
                // single remote id, and the last row sent is what remains.
                ContexteMetier.SQLReader(String.Format(@"SELECT DISTINCT s.siret, s.nom, s.mail1, s.tel1, s.adresse1, s.adresse2, s.adresse3, s.code_postal, s.ville, pays
                                     FROM magasin
                                     LEFT JOIN societe as s USING(no_societe)
                                     LEFT JOIN pays ON(s.no_pays = pays.no_pays)
                                     WHERE no_magasin IN({0})", StringSQL.GenerationIN(_AdherentSync.Magasins)), delegate(SQLReaderResult data)
                                        {
                            // societes[0] is the remote company found at the start, so its id is
                            // kept and SetSociete takes the update path.
                            societe seti = societes[0];
                            seti.siret = data.DataReader.GetString(0);
                            seti.nom = data.DataReader.GetString(1);
                            seti.mail = data.DataReader.GetString(2);
                            seti.telephone = data.DataReader.GetString(3);
                            seti.adresse1 = data.DataReader.GetString(4);
                            seti.adresse2 = data.DataReader.GetString(5);
                            seti.adresse3 = data.DataReader.GetString(6);
                            seti.code_postal = data.DataReader.GetString(7);
                            seti.ville = data.DataReader.GetString(8);
                            seti.pays = data.DataReader.GetString(9);
                            SetSociete(seti);
                                        });
            }
        }

        /// <summary>
        /// Updates the remote company through api_ModificationSociete, using its id. nom is always
        /// sent, while siret, mail, phone and the address fields are sent only when not null. There
        /// is no creation endpoint here; a company without an id gets an error logged at this
        /// point. Success is judged as in SetMagasins, by FormatString.IsInt64 on the response
        /// text.
        /// </summary>
        private void SetSociete(societe Societe)
        {
            if(_CookieAwareWebClient == null)
                return;

            string url = "";
            StringBuilder builder = new StringBuilder();

            if(Societe.id != null)
            {
                url = GetURLWork() + "api_ModificationSociete";
                builder.AppendFormat("?id_societe={0}", HttpUtility.UrlEncode(Societe.id));
            }
            else
            {
                _ULog.Error("Erreur d'écriture des societes aucun id_societe de fournie");
                // On est plus en mode création
            }

            // This part starts with '&' because the id_societe branch has already opened the query
            // with '?'.
            builder.AppendFormat("&nom={0}", HttpUtility.UrlEncode(Societe.nom));

            if(Societe.siret != null)
                builder.AppendFormat("&siret={0}", HttpUtility.UrlEncode(Societe.siret));

            if(Societe.mail != null)
                builder.AppendFormat("&mail={0}", HttpUtility.UrlEncode(Societe.mail));

            if(Societe.telephone != null)
                builder.AppendFormat("&telephone={0}", HttpUtility.UrlEncode(Societe.telephone));
            

            if(Societe.adresse1 != null)
                builder.AppendFormat("&adresse1={0}", HttpUtility.UrlEncode(Societe.adresse1));

            if(Societe.adresse2 != null)
                builder.AppendFormat("&adresse2={0}", HttpUtility.UrlEncode(Societe.adresse2));

            if(Societe.adresse3 != null)
                builder.AppendFormat("&adresse3={0}", HttpUtility.UrlEncode(Societe.adresse3));

            if(Societe.ville != null)
                builder.AppendFormat("&ville={0}", HttpUtility.UrlEncode(Societe.ville));

            if(Societe.code_postal != null)
                builder.AppendFormat("&code_postal={0}", HttpUtility.UrlEncode(Societe.code_postal));

            if(Societe.pays != null)
                builder.AppendFormat("&pays={0}", HttpUtility.UrlEncode(Societe.pays));

            url += builder.ToString();
            try
            {
                string ret = _CookieAwareWebClient.DownloadString(url);

                if (TemplateObjet.API.FormatString.IsInt64(ret))
                    return;

                _ULog.Error("Erreur d'écriture des societes : {0}", ret);

            }
            catch (Exception e)
            {
                ErrorWeb(e, "Erreur d'écriture des societes");
            }
        }

        /// <summary>
        /// Uploads stock quantities in a single POST to api_PubStock for the adherent. It covers
        /// articles in the configured stores that were modified on or after DateModification, and
        /// only codes of type 1. A missing date is replaced by the fixed early date below, so the
        /// filter still has a lower bound.
        /// </summary>
        public void SendStock(ContexteMetier ContexteMetier, DateTime? DateModification = null)
        {
            if(_CookieAwareWebClient == null)
                return;

            if(!DateModification.HasValue)
                DateModification = new DateTime(1900, 1, 1);

            string url = GetURLWork() + "api_PubStock";
            // The adherent code is the only query parameter; the stock lines travel in the request
            // body.
            url += String.Format("?code_adherent={0}", HttpUtility.UrlEncode(_AdherentSync.Code_Adherent));

            try
            {
                // OpenWrite returns the request stream, and the WebClient completes the request
                // when that stream is closed; the response is not inspected. Lines are written
                // while the SQL rows are read, and disposing the StreamWriter flushes them into
                // the request before it ends.
                using (Stream stream = _CookieAwareWebClient.OpenWrite(url, "POST"))
                {
                    // Prepare the body of the post
                    using (StreamWriter linge = new StreamWriter(stream))
                    {
                        ContexteMetier.SQLReader(String.Format(@"SELECT code_magasin, code, stock 
                                           FROM article as a
                                           LEFT JOIN magasin USING(no_magasin)
                                           LEFT JOIN critcode AS cc ON(cc.no_libtaille = a.no_libtaille and cc.no_critmod = a.no_critmod)
                                           LEFT JOIN code AS c USING(no_code)
                                           WHERE c.type = 1 and a.t_lastmodif >= '{0}' and a.no_magasin IN({1})", StringSQL.FormatSQLDateTime(DateModification.Value), StringSQL.GenerationIN(_AdherentSync.Magasins)), delegate(SQLReaderResult data)
                                        {
                            // Writes one line per article as store;code;stock, with the code
                            // trimmed. For example, store 12, code " ABC123 " and stock 5 give
                            // 12;ABC123;5.
                            linge.WriteLine(String.Format("{0};{1};{2}", data.DataReader.GetInt32(0), data.DataReader.GetString(1).Trim(), data.DataReader.GetInt32(2)));
                        });
                    }
                }
            }
            catch (Exception e)
            {
                ErrorWeb(e, "Erreur de synchronisation du stock");
            }
        }

        /// <summary>
        /// Downloads the marketplace catalogue into a fresh temporary folder and imports it with
        /// the mellaNia importer. The folder is TmpPath followed directly by "import-" and the
        /// adherent code. Because they are joined without a separator, TmpPath needs its own
        /// trailing one for the folder to sit inside it. Download and import errors pass through
        /// ErrorWeb and are rethrown.
        /// </summary>
        public void GetReferencier(ContexteReplicateur ContexteMetier)
        {
            if (_CookieAwareWebClient == null)
                return;

            string url = GetURLWork() + "api_Referencier";
            try
            {
                string repertoire = ContexteMetier.Daemon.Config.TmpPath + "import-" + _AdherentSync.Code_Adherent;
                // An existing folder is deleted and created again, so each run starts with only
                // the new download.
                if (Directory.Exists(repertoire))
                {
                    new DirectoryInfo(repertoire);
                    _ULog.Info(LoadPack.StringFormat("Suppression des fichiers temporaires dans le dossier {0}", repertoire));
                    IOPlus.DeleteDossier(repertoire);
                    Directory.CreateDirectory(repertoire);
                }
                else
                {
                    Directory.CreateDirectory(repertoire);
                    _ULog.Info(LoadPack.StringFormat("Création du dossier {0}", repertoire));
                }

                // The catalogue is saved as velvovel.csv in that folder and imported from there.
                string chemin  = repertoire + "/velvovel.csv";
                // The download uses the logged-in client, so the session cookies authenticate it,
                // and the file is complete before the importer reads it.
                _CookieAwareWebClient.DownloadFile(url, chemin);

                #region Importation


                // The reader and the model receive the database connection, the replicator
                // environment and the adherent's import parameter. The fixed string and boolean
                // arguments are passed as they are.
                mellaNia.Utilitaire.IEReplicateur reader = new mellaNia.Utilitaire.IEReplicateur(ContexteMetier.ProgressTraitment, ContexteMetier.SqlConnection, ContexteMetier.RepEnvironment, this._AdherentSync.No_Param_Referencier);
                mellaNia.Importateur.IModele importe = new mellaNia.Importateur.IModele(reader, ContexteMetier.UserParam, reader.OptionImp, _AdherentSync.No_Param_Referencier, ContexteMetier.UserParam.LocalComportement.CollectionDefaut, "", "32768", _AdherentSync.Magasins, false, "16384");
                // The import reports progress through the same ProgressTraitment object that was
                // given to the reader.
                importe.Importer(chemin, ContexteMetier.ProgressTraitment);

                #endregion
            }
            catch (Exception e)
            {
                ErrorWeb(e, "Erreur de téléchargement du référencier");
            }
        }
        #endregion

        #region Client

        /// <summary>
        /// One order line from the marketplace. qte is the only numeric member. The prices stay
        /// strings and are parsed with the invariant culture in ImportationCommande, so "12.50"
        /// reads as 12.50 whatever the machine locale.
        /// </summary>
        [System.Runtime.Serialization.DataContract]
        public class detail
        {
            [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string code_ean;
            /// <summary>
            /// A missing quantity stays null here and becomes 0 when ImportationCommande converts
            /// it with Convert.ToInt32.
            /// </summary>
            [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
            public int? qte;
            [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string marque;
            [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string designation;
            [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string pvuttc;
            [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string pvttc;
            [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string pvht;
            [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string stock_magasin;
        }

        /// <summary>
        /// A marketplace order with its header fields and, when requested with details=1, its
        /// lines. ImportationCommande reads id, code_magasin, date, total and details; the other
        /// members are only carried.
        /// </summary>
        [System.Runtime.Serialization.DataContract]
        public class vente
        {
            [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string id;
            [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string reference;
            [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string total;
            [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string quantite;
            /// <summary>
            /// Used as an SQL date-time string: it is inserted into SQL as the sales day and parsed
            /// with StringSQL.FromSQLDateTime.
            /// </summary>
            [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string date;
            [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string date_modif;
            [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string date_max;
            [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string id_client;
            [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string client_prenom;
            [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string client_nom;
            [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string client_mail;
            [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string statut;
            [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string archivee;
            [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string type_livraison;
            [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string numero_colis;
            [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string paiement_debite;
            [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string facturee;
            [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string exportee;
            [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string id_parente;
            [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string id_facture;
            [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string id_magasin;
            [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string code_magasin;
            [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string id_societe;
            [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string code_adherent;
            [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string en_alerte;
            [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
            public List<detail> details = new List<detail>();
        }

        /// <summary>
        /// Envelope of an order search. Only results is read, and CountCommandesEnCours uses its
        /// length.
        /// </summary>
        [System.Runtime.Serialization.DataContract]
        public class RecherCommande
        {
            [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string page;
            [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string pages;
            [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
            public string rows;
            [System.Runtime.Serialization.DataMember(EmitDefaultValue = false, IsRequired = false)]
            public List<vente> results = new List<vente>();
        }    

        /// <summary>
        /// Fetches orders that are not yet exported and are in one of the three listed statuses,
        /// with their detail lines (details=1). The filter values carry their own "=" and are
        /// URL-encoded, so "=0" goes out as %3d0. It returns null when there is no session or the
        /// body does not read as a RecherCommande.
        /// </summary>
        private List<vente> GetCommandes()
        {
            if (_CookieAwareWebClient == null)
                return null;

            string url = GetURLWork() + "api_RechercheCommande";

            url += String.Format("?filtreExportee={0}&filtreStatut={1}&details=1", 
                HttpUtility.UrlEncode("=0"), HttpUtility.UrlEncode("[= EN_ATTENTE_EXP,= ENVOYEE,= RECUE]"));

            try
            {
                using (Stream stream = _CookieAwareWebClient.OpenRead(url))
                {
                    var serializer = new DataContractJsonSerializer(typeof(RecherCommande));

                    var result = serializer.ReadObject(stream) as RecherCommande;
                    if(result != null)
                        return result.results;
                }
                return null;
            }
            catch (Exception e)
            {
                ErrorWeb(e, "Erreur de lecture des commandes");
            }

            return null;
        }


        /// <summary>
        /// Counts orders in the three pending statuses below, without their lines (details=0). It
        /// is the only method that reconnects when the session is missing, and it returns null if
        /// login still fails. The count is the number of entries in this one response; the page,
        /// pages and rows values are not consulted.
        /// </summary>
        public int? CountCommandesEnCours()
        {
            if (_CookieAwareWebClient == null)
                _CookieAwareWebClient = Connexion();
            if (_CookieAwareWebClient == null)
                return null;

            string url = GetURLWork() + "api_RechercheCommande";

            url += String.Format("?filtreStatut={0}&details=0",
                HttpUtility.UrlEncode("[=PROPOSEE,=OUVERTE_A_TOUS,=PRISE_EN_CHARGE]"));
            
            try
            {
                using (Stream stream = _CookieAwareWebClient.OpenRead(url))
                {
                    var serializer = new DataContractJsonSerializer(typeof(RecherCommande));

                    var result = serializer.ReadObject(stream) as RecherCommande;
                    if (result != null)
                        return result.results.Count;
                }
                return null;
            }
            catch (Exception e)
            {
                ErrorWeb(e, "Erreur de lecture des commandes dans le coutage");
            }

            return null;
        }

        #region Commande Four

        /// <summary>
        /// Writes a semicolon-separated UTF-8 file of the articles ordered or received during the
        /// current calendar month and returns the file's path. It reads only local data and does
        /// not use the web session. The first row is a header produced by the query itself, and
        /// each following row describes one article.
        /// </summary>
        public string SetCdeFour(ContexteReplicateur ContexteMetier)
        {

            // The first SELECT supplies the column labels as a data row, and UNION ALL appends the
            // articles, so the header goes through the same writer code as the data. {0} is the
            // first day of the month and {1} the first day of the next month, giving a half-open
            // range. Gencod is the smallest upper-cased type 1 code linked to the article's model
            // and size, or an empty string. PA and PV become whole cents as text: 12.345 gives
            // 1234.
            string sqlOut = @"SELECT 'Gencod','Code modele' as code_modele,'Niveau1' as niv1,'Niveau2' as niv2, 'Niveau3' as niv3, 'Niveau4' as niv4,'Code RFS','Sous-famille','Collection du modele','Saison','Marque' as marque,'Taille','PA','PV','Categorie1','Categorie2','Categorie3','Categorie4'


UNION ALL

(SELECT distinct (SELECT COALESCE(MIN(UPPER(___c.code)), '')

    FROM critcode ___cc

    LEFT JOIN code ___c ON ___c.no_code = ___cc.no_code

    WHERE ___cc.no_critmod = a.no_critmod AND ___cc.no_libtaille = a.no_libtaille AND ___c.type = 1 AND ___c.code IS NOT NULL),
code_modele,
n1.libelle,
n2.libelle,
n3.libelle,
n4.libelle,
sf.code_rfs,
sf.libelle,
cl.libelle,
sa.libelle,
ma.nom,
lt.libelle,
trunc(a.pa_hc * 100)::text,
trunc(a.pva * 100)::text ,
c1.libelle,
c2.libelle,
c3.libelle,
c4.libelle

FROM article as a
LEFT JOIN critmod AS c USING(no_critmod)
LEFT JOIN saison AS sa USING(no_saison)
LEFT JOIN modele AS m USING(no_modele)
LEFT JOIN marque AS ma USING(no_marque)
LEFT JOIN libtaille AS lt USING(no_libtaille)
LEFT JOIN niveau1 AS n1 USING(no_niveau1)
LEFT JOIN niveau2 AS n2 USING(no_niveau2)
LEFT JOIN niveau3 AS n3 USING(no_niveau3)
LEFT JOIN niveau4 AS n4 USING(no_niveau4)
LEFT JOIN categorie1 AS c1 USING(no_categorie1)
LEFT JOIN categorie2 AS c2 USING(no_categorie2)
LEFT JOIN categorie3 AS c3 USING(no_categorie3)
LEFT JOIN categorie4 AS c4 USING(no_categorie4)
LEFT JOIN sous_famille AS sf USING(no_sous_famille)
LEFT JOIN collection AS cl USING(no_collection)

WHERE(lt.libelle <> '.' or lt.libelle <> '') and (
no_article IN(SELECT no_article FROM detcde as dc LEFT JOIN ligcde USING(no_ligcde)
LEFT JOIN entcde as e USING(no_entcde) WHERE  (dc.qt_cde - dc.qt_ann) <> 0 and e.date_ent >= '{0}' and e.date_ent < '{1}')
or no_article IN(SELECT no_article FROM detmvt as dm LEFT JOIN ligmvt USING(no_ligmvt)
LEFT JOIN entmvt as e USING(no_entmvt ) WHERE (dm.qt_liv > 0) and e.date_ent >= '{0}' and e.date_ent < '{1}' and e.flag_type < 64))
ORDER BY ma.nom, code_modele, n1.libelle, n2.libelle, n3.libelle, n4.libelle, lt.libelle)";

            // The export folder is TmpPath followed directly by "Export-Cde" and the adherent
            // code. It is emptied or created before each run, so any previous export is removed.
            string repertoire = ContexteMetier.Daemon.Config.TmpPath + "Export-Cde" +  _AdherentSync.Code_Adherent;
            if (Directory.Exists(repertoire))
            {
                new DirectoryInfo(repertoire);
                _ULog.Info(LoadPack.StringFormat("Suppression des fichiers temporaires dans le dossier {0}", repertoire));
                IOPlus.DeleteDossier(repertoire);
                Directory.CreateDirectory(repertoire);
            }
            else
            {
                Directory.CreateDirectory(repertoire);
                _ULog.Info(LoadPack.StringFormat("Création du dossier {0}", repertoire));
            }

            // The month window comes from local time: a run on any day of a month covers that
            // month from its first day.
            DateTime maintenant = DateTime.Now;
            DateTime mois = new DateTime(maintenant.Year, maintenant.Month, 1);
            // Month and day are not zero-padded, so the fifth day of the third month ends the name
            // with -3-5.csv after the year.
            string filename = repertoire + string.Format("/CDEFourn-{0}-{1}-{2}-{3}.csv", _AdherentSync.Code_Adherent, maintenant.Year, maintenant.Month, maintenant.Day);
            // Encoding.UTF8 makes the StreamWriter write a byte-order mark at the start of the
            // file.
            StreamWriter file = new StreamWriter(filename, false, Encoding.UTF8);
            try
            {
                // An article qualifies if an order dated in the range has a non-cancelled quantity
                // for it (ordered minus cancelled is not zero). It also qualifies if a movement in
                // the range has a delivered quantity above zero for it with flag_type below 64.
                ContexteMetier.SQLReader(string.Format(sqlOut, StringSQL.FormatSQLDate(mois), StringSQL.FormatSQLDate(mois.AddMonths(1))), delegate(SQLReaderResult data)
                {
                    StringBuilder ligne = new StringBuilder() ;
                    
                    // Every field is trimmed and enclosed in double quotes except PA and PV,
                    // columns 12 and 13, which stay bare numbers. Fields are separated by ';'.
                    ligne.Append("\"");
                    ligne.Append(data.DataReader.GetString(0).Trim());
                    ligne.Append("\";\""); 	// code ean
                    ligne.Append(data.DataReader.GetString(1).Trim());
                    ligne.Append("\";\""); 	//code_modele,
                    ligne.Append(data.DataReader.GetString(2).Trim());
                    ligne.Append("\";\""); 	//n1.libelle,
                    ligne.Append(data.DataReader.GetString(3).Trim());
                    ligne.Append("\";\""); 	//n2.libelle,
                    ligne.Append(data.DataReader.GetString(4).Trim());
                    ligne.Append("\";\""); 	//n3.libelle,
                    ligne.Append(data.DataReader.GetString(5).Trim());
                    ligne.Append("\";\""); 	//n4.libelle,
                    ligne.Append(data.DataReader.GetString(6).Trim());
                    ligne.Append("\";\""); 	//sf.code_rfs,
                    ligne.Append(data.DataReader.GetString(7).Trim());
                    ligne.Append("\";\""); 	//sf.libelle,
                    ligne.Append(data.DataReader.GetString(8).Trim());
                    ligne.Append("\";\""); 	//cl.libelle,
                    ligne.Append(data.DataReader.GetString(9).Trim());
                    ligne.Append("\";\""); 	//sa.libelle,
                    ligne.Append(data.DataReader.GetString(10).Trim());
                    ligne.Append("\";\""); 	//ma.nom,
                    ligne.Append(data.DataReader.GetString(11).Trim());
                    ligne.Append("\";");    //lt.libelle,
                    ligne.Append(data.DataReader.GetString(12).Trim());
                    ligne.Append(";");    // a.pa_hc,
                    ligne.Append(data.DataReader.GetString(13).Trim()); 
                    ligne.Append(";\"");    // a.pva ,
                    ligne.Append(data.DataReader.GetString(14).Trim());
                    ligne.Append("\";\"");	//c1.libelle,
                    ligne.Append(data.DataReader.GetString(15).Trim());
                    ligne.Append("\";\"");	//c2.libelle,
                    ligne.Append(data.DataReader.GetString(16).Trim());
                    ligne.Append("\";\"");	//c3.libelle,
                    ligne.Append(data.DataReader.GetString(17).Trim());
                    ligne.Append("\"");	//c4.libelle
                        
                    // Each row is written as soon as it is read, so rows are not held in memory.
                    file.WriteLine(ligne.ToString());
                });
            }
            finally
            {
                // Closing in finally releases the file even when the query fails. The exception
                // then reaches the caller, and the partial file stays on disk.
                file.Close();
            }
            return filename;
        }

        #endregion

        /// <summary>
        /// Turns pending marketplace orders into local sales. For each order it finds or creates
        /// the sales day header for the store, till and date, and skips orders already imported.
        /// Otherwise it builds a sale line with one detail per order line, a payment, and either a
        /// balancing payment or a balancing port line. It sends that to the replicator and
        /// acknowledges the order remotely. After the loop it updates the sales days touched, for
        /// the stores and dates seen.
        /// </summary>
        public void ImportationCommande(ContexteReplicateur ContexteMetier)
        {
            if(_CookieAwareWebClient == null)
                return;

            List<vente> ventes = GetCommandes();
            if(ventes == null)
                return;
            if (ventes.Count < 1)
            {
                _ULog.Info("aucune commande trouvée");
                return;
            }

            // Tax groups loaded during this call, keyed by tax group number so each is read from
            // the database once. The key leaves out the date and store passed to
            // CreateOnGroupe_Taxe, so the group loaded for the first line that uses it is reused
            // for all later lines.
            Dictionary<long?, GestionBase.ClassWrite.LGroupe_Taxe> groupe_Taxes = new Dictionary<long?, LGroupe_Taxe>();

            // PC collects the scope of the day update at the end. DateDeb starts at MaxValue and
            // DateFin at MinValue, so the first order sets both, and orders dated on two days
            // widen the range to cover both.
            ParameCaisse PC = new ParameCaisse();
            PC.DateDeb = DateTime.MaxValue;
            PC.DateFin = DateTime.MinValue;
            List<string> listmagasin = new List<string>();
            // Je boucle sur chaque vente trouvée
            foreach (vente vente in ventes)
            {
                // On cherche une vente dans la base de données
                long? no_entvte = null;
                long? no_magasin = null;

                // Looks for the existing sales day of this store code, the configured till and the
                // order date. A closed day is only logged as an error; the order is still imported
                // into it.
                ContexteMetier.SQLReader(String.Format("SELECT no_entvte, cloture FROM entvte LEFT JOIN magasin as m USING(no_magasin) WHERE m.code_magasin = '{0}' AND caisse = '{1}' AND date_vte = '{2}'", EchapperSQL(vente.code_magasin), _AdherentSync.Caisse, EchapperSQL(vente.date)), delegate(SQLReaderResult data)
                  {
                      no_entvte = data.DataReader.GetInt64(0);
                      if (data.DataReader.GetBoolean(1))
                      {
                          _ULog.Error(LoadPack.StringFormat("Journée de vente du {0:d} du magasin [MAG({1})] de la caisse {2} est clôturée ", StringSQL.FromSQLDateTime(vente.date), vente.code_magasin, _AdherentSync.Caisse));
                      }
                  });

                // The store number is needed both to create a missing day and to look up articles
                // for the right store.
                ContexteMetier.SQLReader(String.Format("SELECT no_magasin, no_pays FROM magasin as m WHERE m.code_magasin = '{0}'", EchapperSQL(vente.code_magasin)), delegate(SQLReaderResult data)
                {
                    no_magasin = data.DataReader.GetInt64(0);
                });

                // Si on en trouve pas, on va en créer un
                if(no_entvte == null)
                {
                    //on va chercher le code magasin
                    if (no_magasin == null)
                    {
                        // An unknown store code skips the order without calling ImportationCdeOk,
                        // so it is left unacknowledged on the marketplace.
                        _ULog.Error(LoadPack.StringFormat("Le code magasin {0} est inconnue ", vente.code_magasin));
                        continue;
                    }
                        

                    // Creates the day header through the replicator and reads back, from the
                    // returned NoReturns, the internal number assigned to it, which the sale line
                    // below then references.
                    InstructionInsert ins = new InstructionInsert("entvte", new Field("no_magasin", no_magasin.Value), new Field("caisse", _AdherentSync.Caisse), new Field("date_vte", vente.date), new Field("libelle", "Importation des ventes MarketPlace".Translate()));
                    Instructions inst = new Instructions();
                    inst.Add(ins);
                    NoReturns noreturns = ContexteMetier.SendToReplicateur(inst, Constantes.RepPriorities.INTERACTIVE, Constantes.JobTypes.Traitement_Flux_Interractif);
                    no_entvte = Convert.ToInt64(noreturns.ReturnNo_Interne("entvte"));
                }
                


                // Store numbers are kept as strings, without duplicates, for PC.ListMagasin.
                if (!listmagasin.Contains("" + no_magasin))
                {
                    listmagasin.Add("" + no_magasin);
                }
                // The order date also widens the PC date range used by the day update.
                DateTime datevte = StringSQL.FromSQLDateTime(vente.date);

                if (PC.DateDeb > datevte)
                {
                    PC.DateDeb = datevte;
                }

                if (PC.DateFin < datevte)
                {
                    PC.DateFin = datevte;
                }

                // On cherche en page une ligne de vente avec l'identifiant de la commande
                long? no_ligvte = null;
                // Duplicate check: an earlier import wrote the label "MarketPlace : " followed by
                // the order id, so order 845 is found by LIKE '%: 845'. When it is found, nothing
                // is written, but the order is still acknowledged below.
                ContexteMetier.SQLReader(String.Format("SELECT no_ligvte FROM ligvte WHERE libelle like '%: {0}'", EchapperSQL(vente.id)), delegate(SQLReaderResult data)
                  {
                      // Si une vente est trouvée, c'est bon, la commande a déjà été importée
                      no_ligvte = data.DataReader.GetInt64(0);
                  });

                // Si on en trouve pas
                if(no_ligvte == null)
                {
                    // Header information for the new sale: date, store number, till, the order's
                    // store code as a number, and the user's profile. Convert.ToInt32 throws if
                    // that code is not numeric. The options come from the user's local behaviour
                    // settings.
                    TLigVte ligvte = new TLigVte(new TLigVte.TInfoEntete(StringSQL.FromSQLDateTime(vente.date),"" + no_magasin , _AdherentSync.Caisse, System.Convert.ToInt32(vente.code_magasin), ContexteMetier.UserParam.No_Profil), new TLigVte.TOptionMaj(false, false, ContexteMetier.UserParam.LocalComportement.RbRemise, ContexteMetier.UserParam.LocalComportement.DateDActivation, ContexteMetier.UserParam.LocalComportement.TailleDecimal));
                    // The sale line points at the day header that was found or just created.
                    ligvte.No_EntVte = "" + no_entvte;
                    ligvte.No_Vendeur = _AdherentSync.No_Vendeur.ToString();
                    // The duplicate check above searches for this label; changing its format would
                    // make already imported orders import again.
                    ligvte.Libelle = String.Format("MarketPlace : {0}", vente.id);

                    // canceled marks an order with an unusable line, and the whole order is then
                    // skipped and left unacknowledged. PVT sums the line totals so they can be
                    // compared with the amount paid.
                    bool canceled = false;
                    decimal PVT = 0;

                    foreach (detail detail in vente.details)
                    {
                        TDetVte detvte = new TDetVte();
                        detvte.Code = detail.code_ean;
                        LGroupe_Taxe groupeTaxe = null;

                        // A line with an empty barcode cancels the order; the article lookup runs
                        // only for non-empty codes.
                        if (detail.code_ean != "")
                        {
                            // Je cherche l'article dans la base de donnée par rapport au code barre
                            long? no_goupe_taille = null;
                            // Finds the tax group and the model-size combination for an EAN13 or
                            // UPC barcode, plus the article row for this store when one exists.
                            // Without such a row, No_Article stays unset because of the IsDBNull
                            // test.
                            ContexteMetier.SQLReader(String.Format("SELECT m.no_groupe_taxe, c.no_critmod, a.no_article FROM code AS co LEFT JOIN critcode AS cc ON(cc.no_code = co.no_code) LEFT JOIN critmod AS c ON(c.no_critmod = cc.no_critmod) LEFT JOIN modele AS m ON(m.no_modele = c.no_modele) FULL JOIN article AS a ON(a.no_libtaille = cc.no_libtaille AND a.no_critmod = cc.no_critmod AND a.no_magasin = '{3}') WHERE co.code = '{0}' AND (co.type = '{1}' OR co.type = '{2}')",
                                EchapperSQL(detail.code_ean), (int)Constantes.TypeCode.EAN13, (int)Constantes.TypeCode.UPC, no_magasin.Value), delegate(SQLReaderResult data)
                                 {
                                     no_goupe_taille = data.DataReader.GetInt64(0);
                                     detvte.No_Critmod = data.DataReader.GetString(1);
                                     if(!data.DataReader.IsDBNull(2))
                                        detvte.No_Article = data.DataReader.GetString(2);
                                 });

                            // An empty or "%nil%" No_Critmod is treated as no match for the
                            // barcode, and the whole order is cancelled.
                            if (detvte.No_Critmod == "" || detvte.No_Critmod == "%nil%")
                            {
                                _ULog.Error("Impossible d'importer le commande : {0}, un référence {1} est inconnue", vente.id, detail.code_ean);
                                canceled = true;
                                break;
                            }

                            // Je charge les taxes dans la base de donnée ou le dictionnaire local
                            if (groupe_Taxes.ContainsKey(no_goupe_taille))
                            {
                                groupeTaxe = groupe_Taxes[no_goupe_taille];
                            }
                            else
                            {
                                // First use of this tax group: it is loaded for the sale date and
                                // store, then cached.
                                ContexteMetier.SQLReader(delegate(SQLDirectReader Reader)
                                {
                                    groupeTaxe = LGroupe_Taxe.CreateOnGroupe_Taxe("" + no_goupe_taille, datevte, "" + no_magasin, Reader);
                                });
                                groupe_Taxes.Add(no_goupe_taille, groupeTaxe);
                            }
                        }
                        else
                        {
                            _ULog.Error("Impossible d'importer le commande : {0}, un référence n'a pas de code barre", vente.id);
                            canceled = true;
                            break;
                        }

                        detvte.Quarantaine = TypeQuarantaine.NON;
                        detvte.Heure = DateTime.Now;
                        detvte.No_Vendeur = _AdherentSync.No_Vendeur.ToString();
                        // The unit price comes from pvuttc and the line total from pvttc, both
                        // parsed with the invariant culture; a null qte converts to 0.
                        detvte.PV = Convert.ToDecimal(detail.pvuttc, System.Globalization.NumberFormatInfo.InvariantInfo);
                        detvte.QT_Vte = Convert.ToInt32(detail.qte);
                        detvte.TypeVente = TTypeVente.Vente;
                        detvte.PVT = Convert.ToDecimal(detail.pvttc, System.Globalization.NumberFormatInfo.InvariantInfo);
                        // groupeTaxe was assigned above, from the cache or the database, for every
                        // line that reaches this point.
                        detvte.SetTaxes(groupeTaxe.Taxes);
                        detvte.Quarantaine = TypeQuarantaine.NON;

                        ligvte.DetVtes.Add(detvte);
                      
                        // Running total of the line totals, compared below with the order total.
                        PVT += detvte.PVT;
                    }

                    if (canceled)
                        continue;

                    // Records the order total as a payment of the configured type. If the lines
                    // add up to more than was paid, in absolute value, a second payment for the
                    // gap is added with a fixed payment number: lines of 50.00 against a total of
                    // 45.00 add 5.00. Otherwise a port line takes up the rest: lines of 40.00
                    // against a total of 45.90 add a port line of 5.90, and equal amounts add a
                    // port line of 0.
                    TModReg modreg = GetModReg(ContexteMetier, datevte, Convert.ToDecimal(vente.total, System.Globalization.NumberFormatInfo.InvariantInfo), _AdherentSync.No_Reglement, ligvte);
                    if (Math.Abs(PVT) > Math.Abs(modreg.Rg))
                    {
                        // La vente n'as pas assez réglée
                        GetModReg(ContexteMetier, datevte, PVT - modreg.Rg, 2329521395L, ligvte);
                    }
                    else
                    {
                        // On crée une ligne port spéciale pour avoir le même total
                        TDetVte portvte = new TDetVte();
                        // The port line is tied to the configured port subfamily rather than to an
                        // article. It has "%nil%" in the article, model and code fields, quantity
                        // 1, and PV equal to PVT.
                        portvte.No_Sous_Famille = _AdherentSync.No_Port.ToString();
                        portvte.No_Article = "%nil%";
                        portvte.No_Critmod = "%nil%";
                        portvte.Code = "%nil%";
                        portvte.Quarantaine = TypeQuarantaine.NON;
                        portvte.Heure = DateTime.Now;
                        portvte.No_Vendeur = _AdherentSync.No_Vendeur.ToString();
                        portvte.PV = modreg.Rg - PVT;
                        portvte.QT_Vte = 1;
                        portvte.TypeVente = TTypeVente.Vente;
                        portvte.PVT = portvte.PV;
                        portvte.Taxe1 = 1;
                        portvte.Taxe1 = 1;
                        ligvte.DetVtes.Add(portvte);
                    }

                    // InstructionWrite turns the sale line, its details and its payments into
                    // replicator instructions; nothing is sent when it yields none.
                    Instructions instruc = ligvte.InstructionWrite();

                    // Si on as des instructions on les envois
                    if (instruc.Count > 0)
                    {
                        ContexteMetier.SendToReplicateur(instruc, Constantes.RepPriorities.INTERACTIVE, Constantes.JobTypes.Traitement_Flux_Interractif);
                    }
                }

                // Called both after a new import and when the order was already imported, so an
                // order whose earlier acknowledgement did not go through is acknowledged now.
                ImportationCdeOk(vente.id);
            }


            // Scope of the day update: the stores seen, only the configured till, and the date
            // range gathered above.
            PC.ListMagasin = listmagasin;
            PC.CaisseDeb = _AdherentSync.Caisse;
            PC.CaisseFin = _AdherentSync.Caisse;
            PC.AllCaisse = false;
            PC.OptionAuto = ParameCaisse.TOptionAuto.Manque;
            PC.No_SousFamille = "16384";
            PC.ListMagasinTra = new List<int>();
            PC.Retour = true;

            PC.OptionAuto = ParameCaisse.TOptionAuto.Aucun;

            // MAJJournee updates the sales days in that scope through a direct reader and its
            // connection. It also runs when every order in the list was skipped or already
            // imported.
            ContexteMetier.SQLReader(delegate(SQLDirectReader Reader)
            {
                MAJJournee majJournee = new MAJJournee(Reader, ContexteMetier.RepEnvironment, Reader.SQLConnection, PC);
                majJournee.MettreAJour();
            });
            
        }

        /// <summary>
        /// Creates a payment of the given amount and payment type and loads that type's definition
        /// for the sale date. It adds the payment to the sale line and links it to the line's
        /// internal number. The returned object lets the caller compare Rg with the summed line
        /// totals.
        /// </summary>
        public TModReg GetModReg(ContexteMetier ContexteMetier, DateTime datevte, decimal montant, long no_reglement, TLigVte ligvte)
            {
            TModReg modreg = new TModReg();
            modreg.No_Reglement = no_reglement.ToString();

            TReglement reglement = null;

            ContexteMetier.SQLReader(delegate(SQLDirectReader Reader)
            {
                reglement = TReglement.CreateOnReglement(modreg.No_Reglement, datevte, Reader);
            });

            modreg.SetReglement(reglement);
            modreg.Date_Dif = DateTime.MinValue;
            modreg.Rg = montant;
            modreg.ValeurDevise = 0;
            modreg.Quarantaine = TypeQuarantaine.NON;
            ligvte.ModRegs.Add(modreg);
            modreg.No_LigVte = ligvte.No_Interne;
            return modreg;
        }
        
        /// <summary>
        /// Tells the marketplace that an order has been taken in. As in Connexion, an answer
        /// containing "ok" in any case counts as success, any other answer is logged, and
        /// exceptions go through ErrorWeb.
        /// </summary>
        private void ImportationCdeOk(string id_commande)
        {
            if(_CookieAwareWebClient == null)
                return;

            string url = GetURLWork() + "api_ImportationCdeOk";
            url += String.Format("?id_commande={0}", HttpUtility.UrlEncode(id_commande));

            try
            {
                string ret = _CookieAwareWebClient.DownloadString(url);

                if (ret.ToLower().Contains("ok"))
                    return;

                _ULog.Error("Erreur inpossible de valide une commande : {0}", ret);
            }
            catch (Exception e)
            {
                ErrorWeb(e, "Erreur inpossible de valide une commande");
            }
        }
        #endregion

        /// <summary>
        /// Stores the logger and settings, normalises the URL and logs in at once. A failed login
        /// leaves the client null and is logged as a warning, while an exception from Connexion
        /// propagates out of the constructor.
        /// </summary>
        public MarketPlace(ULog ULog, AdherentSync AdherentSync)
        {
            _ULog = ULog;
            _AdherentSync = AdherentSync;
            _AdherentSync.URL = _AdherentSync.URL.TrimEnd('/').TrimEnd('\\');
            _CookieAwareWebClient = Connexion();
            
            if (_CookieAwareWebClient == null)
            {
                _ULog.Warning("Erreur de connexion");
            }
        }
    }
}
