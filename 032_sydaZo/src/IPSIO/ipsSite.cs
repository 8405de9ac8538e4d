/*
 * Holds one site's connection settings, signing keys and per-pusher caches, and supplies the HTTP
 * plumbing for sending to it. SendToSite takes the shared client from GetWebClient, which rebuilds
 * it through Cleanup when missing or stale. It adds an MD5 token from ComputeSignature under the
 * export key, posts the command and splits the reply into a status line and data. RELOAD and NEW
 * CHALLENGE replies update this object and raise RetryException. The import key, replaced through
 * ChangeImportKey, signs the pop and confirm requests of ipsPopFromServer. The static
 * ConvertURL2PrestaShop builds mapping files from the database and uploads each one hashed and
 * compressed.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using LoadResources;
using System.Security.Cryptography;
using System.Net.Security;
using TemplateObjet;
using sydaZo.Parametrage;
using NetworkLayer.Comm;
using RepGestionBase;
using NetworkLayer.Utilitaires;
using logger;
using System.Net;
using System.Data;
using NetworkLayer;
using RepGestionSQL;
using sydaZo.PrestaShop;
using IOLicence;

namespace sydaZo.IPSIO
{
	public partial class ipsSite
	{
        /// <summary>
        /// Starts true; SendToSite sets it true again whenever the site answers RELOAD.
        /// </summary>
        public bool ReloadRevisions = true;
        public string SiteName = "";
        public string InternalName = "";
        public string URL = "";
		public string NoSiSite = "";
		public string NoMagasin = "";
		public string NoPays = "";
		public string NoMagasins = "";
		public string NoMagasinsStockImm = "";
		public string NoMagasinsStockDiff = "";
		public string NoMagasinsPV = "";
        public string NoMonnaie = "";
        public string SignExportKey = "";
        public string SignImportKey = "";
        public string AuthID = "";
        /// <summary>
        /// Time of the last Cleanup; GetWebClient replaces the client once this is more than 7200
        /// seconds old.
        /// </summary>
        public DateTime WebClientLastReset = DateTime.Now;
        public DateTime DontSendBefore = DateTime.Now.AddDays(-1);
        /// <summary>
        /// Starts one day in the past so that the first InformTA call broadcasts immediately.
        /// </summary>
        DateTime _LastInformTADate = DateTime.Now.AddDays(-1);
        public int SyncStep = 0;
        public StockMethod StockMethod;
        public int StockDiffere = 0;
		public Dictionary<string, ipsSiteStatus> StatusByPusherId = new Dictionary<string, ipsSiteStatus>();
        internal Dictionary<string, List<ipsSiteStatus>> _StatusByTableName = new Dictionary<string, List<ipsSiteStatus>>();
        /// <summary>
        /// Per pusher ID, an array of queries indexed by the integer value of IPSIOQueryType,
        /// filled by GetPusherQuery.
        /// </summary>
        Dictionary<string, string[]> QueriesCacheByPusherId = new Dictionary<string, string[]>();

        ReplicationDaemon Daemon;

        public ULog P2S_Log;
        public ipsPopFromServer POP;
        /// <summary>
        /// Its IV is replaced by ChangeExportKey with the first 16 bytes of each new export key.
        /// </summary>
        public SymmetricAlgorithm AESProvider;
        /// <summary>
        /// Shared client for SendToSite; set to null after a failed upload and rebuilt by
        /// GetWebClient.
        /// </summary>
        public CookieAwareWebClient WebClient;

        /// <summary>
        /// Builds mapping files from the database for site ipsId and uploads each one to the shop
        /// configured as prestaShopId. The products map pairs no_critmod with a shop product ID,
        /// the manufacturers map pairs a brand smart_url with a shop manufacturer ID, and a
        /// categories map is added only when DispatchProductsInCategories is set. Each line is "key
        /// value" with a single space, and lines whose shop ID is null, empty or "0" are left out.
        /// </summary>
        public static void ConvertURL2PrestaShop(ContexteMetier ctx, long ipsId, long prestaShopId)
        {
            string ipsURL = null;
            // The last row read wins; when no row comes back ipsURL stays null and the exception
            // below stops the method.
            ctx.SQLReader(string.Format("SELECT main_domain_name FROM si_site WHERE no_si_site = {0}", ipsId), (result) =>
            {
                ipsURL = result.DataReader.GetString(0);
            });

            if (ipsURL == null)
                throw new Exception("site IPS non trouvé ou invalide");

            PrestaShopWebService psWebService = new PrestaShopWebService(ctx, new PrestaShopWebSiteConfiguration(ctx, prestaShopId));
            // The shop base URL is the configured API URL with "/api/" replaced by "/"; ips.php is
            // appended to it for each upload.
            string psURL = psWebService.Configuration.Config.URL.Replace("/api/", "/");
            Dictionary<string, string> maps = new Dictionary<string, string>();

            maps.Add("products", Path.GetTempFileName());
            using (StreamWriter outputMapFile = new StreamWriter(maps["products"]))
            {
                // Only published, non-quarantined critmod rows of this site are read; the third
                // column gathers the critmod's non-quarantined articles whose size label is
                // neither empty nor ".".
                ctx.SQLReader(string.Format(@"SELECT critmod.no_critmod, critmod.no_modele, 
                            (SELECT ARRAY_ACCUM(no_article) FROM article LEFT JOIN libtaille ON (libtaille.no_libtaille = article.no_libtaille) WHERE no_critmod = critmod.no_critmod AND article.quarantaine = 0 AND libtaille.libelle <> '' AND libtaille.libelle <> '.')
                        FROM si_critmod LEFT JOIN critmod ON (critmod.no_critmod = si_critmod.no_critmod) WHERE si_critmod.no_si_site = {0} AND si_critmod.published > 0 AND critmod.quarantaine = 0", ipsId), (result) =>
                {
                    long noCritmod = result.DataReader.GetInt64(0);
                    long noModele = result.DataReader.GetInt64(1);

                    // The article IDs are cast with as long[], so a value of any other type is
                    // passed on as null.
                    string prestaShopProduct = psWebService.findNoProductForNoModele(noModele, result.DataReader.GetValue(2) as long[]);
                    if (prestaShopProduct != null && prestaShopProduct != "" && prestaShopProduct != "0")
                    {
                        outputMapFile.Write(noCritmod);
                        outputMapFile.Write(" ");
                        outputMapFile.WriteLine(prestaShopProduct);
                    }
                });
            }

            maps.Add("manufacturers", Path.GetTempFileName());
            using (StreamWriter outputMapFile = new StreamWriter(maps["manufacturers"]))
            {
                ctx.SQLReader(string.Format(@"SELECT DISTINCT modele.no_marque, si_marque.smart_url FROM si_critmod LEFT JOIN critmod ON (critmod.no_critmod = si_critmod.no_critmod)
                                                    LEFT JOIN modele ON (modele.no_modele = critmod.no_modele) LEFT JOIN si_marque ON (si_marque.no_marque = modele.no_marque AND si_marque.no_si_site = {0})
                                                    WHERE si_critmod.no_si_site = {0} AND si_critmod.published > 0 AND critmod.quarantaine = 0", ipsId), (result) =>
                {
                    // A NULL brand becomes 0 and a NULL smart_url becomes empty; rows with an
                    // empty smart_url are skipped before any shop lookup.
                    long noMarque = result.DataReader.IsDBNull(0) ? 0 : result.DataReader.GetInt64(0);
                    string ipsSmartURL = result.DataReader.IsDBNull(1) ? "" : result.DataReader.GetString(1);

                    if (ipsSmartURL != "")
                    {
                        string prestaShopManufacturer = psWebService.MarqueExporter.FindPrestaShopIDFor(noMarque);
                        if (prestaShopManufacturer != null && prestaShopManufacturer != "" && prestaShopManufacturer != "0")
                        {
                            outputMapFile.Write(ipsSmartURL);
                            outputMapFile.Write(" ");
                            outputMapFile.WriteLine(prestaShopManufacturer);
                        }
                    }
                });
            }

            if (psWebService.Configuration._SpecificConfig.Options.HasFlag(PrestaShopSyncOptions.DispatchProductsInCategories))
            {
                maps.Add("categories", Path.GetTempFileName());
                using (StreamWriter outputMapFile = new StreamWriter(maps["categories"]))
                {
                    // CategoryIndex 1 to 4 picks the si_categorieN table through the {1}
                    // placeholder, so 2 reads si_categorie2.no_categorie2. Any other value writes
                    // the si_sous_famille, si_famille and si_rayon mappings together into the same
                    // categories file.
                    if (psWebService.Configuration.Config.CategoryIndex > 0 && psWebService.Configuration.Config.CategoryIndex < 5)
                    {

                        ctx.SQLReader(string.Format(@"SELECT DISTINCT si_categorie{1}.no_categorie{1}, si_categorie{1}.smart_url FROM si_critmod LEFT JOIN critmod ON (critmod.no_critmod = si_critmod.no_critmod)
                                                        LEFT JOIN modele ON (modele.no_modele = critmod.no_modele) LEFT JOIN si_categorie{1} ON (si_categorie{1}.no_categorie{1} = modele.no_categorie{1} AND si_categorie{1}.no_si_site = {0})
                                                        WHERE si_critmod.no_si_site = {0} AND si_critmod.published > 0 AND critmod.quarantaine = 0", ipsId, psWebService.Configuration.Config.CategoryIndex), (result) =>
                        {
                            long NoCategorie = result.DataReader.IsDBNull(0) ? 0 : result.DataReader.GetInt64(0);
                            string ipsSmartURL = result.DataReader.IsDBNull(1) ? "" : result.DataReader.GetString(1);

                            if (ipsSmartURL != "")
                            {
                                string prestaShopCategory = psWebService.CategorieNoExporter.FindPrestaShopIDFor(NoCategorie);
                                if (prestaShopCategory != null && prestaShopCategory != "" && prestaShopCategory != "0")
                                {
                                    outputMapFile.Write(ipsSmartURL);
                                    outputMapFile.Write(" ");
                                    outputMapFile.WriteLine(prestaShopCategory);
                                }
                            }
                        });
                    }
                    else
                    {
                        // Each of the three queries walks one level further up the model's
                        // hierarchy and resolves IDs through its own exporter, so lines from
                        // several levels share one file.
                        ctx.SQLReader(string.Format(@"SELECT DISTINCT si_sous_famille.no_sous_famille, si_sous_famille.smart_url FROM si_critmod LEFT JOIN critmod ON (critmod.no_critmod = si_critmod.no_critmod)
                                                        LEFT JOIN modele ON (modele.no_modele = critmod.no_modele) 
                                                        LEFT JOIN si_sous_famille ON (si_sous_famille.no_sous_famille = modele.no_sous_famille AND si_sous_famille.no_si_site = {0})
                                                        WHERE si_critmod.no_si_site = {0} AND si_critmod.published > 0 AND critmod.quarantaine = 0", ipsId, psWebService.Configuration.Config.CategoryIndex), (result) =>
                        {
                            long NoCategorie = result.DataReader.IsDBNull(0) ? 0 : result.DataReader.GetInt64(0);
                            string ipsSmartURL = result.DataReader.IsDBNull(1) ? "" : result.DataReader.GetString(1);

                            if (ipsSmartURL != "")
                            {
                                string prestaShopCategory = psWebService.CategorieRFSExporter.FindPrestaShopIDFor(NoCategorie);
                                if (prestaShopCategory != null && prestaShopCategory != "" && prestaShopCategory != "0")
                                {
                                    outputMapFile.Write(ipsSmartURL);
                                    outputMapFile.Write(" ");
                                    outputMapFile.WriteLine(prestaShopCategory);
                                }
                            }
                        });
                        ctx.SQLReader(string.Format(@"SELECT DISTINCT si_famille.no_famille, si_famille.smart_url FROM si_critmod LEFT JOIN critmod ON (critmod.no_critmod = si_critmod.no_critmod)
                                                        LEFT JOIN modele ON (modele.no_modele = critmod.no_modele) 
                                                        LEFT JOIN sous_famille ON (sous_famille.no_sous_famille = modele.no_sous_famille)
                                                        LEFT JOIN si_famille ON (si_famille.no_famille = sous_famille.no_famille AND si_famille.no_si_site = {0})
                                                        WHERE si_critmod.no_si_site = {0} AND si_critmod.published > 0 AND critmod.quarantaine = 0", ipsId, psWebService.Configuration.Config.CategoryIndex), (result) =>
                        {
                            long NoCategorie = result.DataReader.IsDBNull(0) ? 0 : result.DataReader.GetInt64(0);
                            string ipsSmartURL = result.DataReader.IsDBNull(1) ? "" : result.DataReader.GetString(1);

                            if (ipsSmartURL != "")
                            {
                                string prestaShopCategory = psWebService.CategorieFamilleExporter.FindPrestaShopIDFor(NoCategorie);
                                if (prestaShopCategory != null && prestaShopCategory != "" && prestaShopCategory != "0")
                                {
                                    outputMapFile.Write(ipsSmartURL);
                                    outputMapFile.Write(" ");
                                    outputMapFile.WriteLine(prestaShopCategory);
                                }
                            }
                        });
                        ctx.SQLReader(string.Format(@"SELECT DISTINCT si_rayon.no_rayon, si_rayon.smart_url FROM si_critmod LEFT JOIN critmod ON (critmod.no_critmod = si_critmod.no_critmod)
                                                        LEFT JOIN modele ON (modele.no_modele = critmod.no_modele) 
                                                        LEFT JOIN sous_famille ON (sous_famille.no_sous_famille = modele.no_sous_famille)
                                                        LEFT JOIN famille ON (famille.no_famille = sous_famille.no_famille)
                                                        LEFT JOIN si_rayon ON (si_rayon.no_rayon = famille.no_rayon AND si_rayon.no_si_site = {0})
                                                        WHERE si_critmod.no_si_site = {0} AND si_critmod.published > 0 AND critmod.quarantaine = 0", ipsId, psWebService.Configuration.Config.CategoryIndex), (result) =>
                        {
                            long NoCategorie = result.DataReader.IsDBNull(0) ? 0 : result.DataReader.GetInt64(0);
                            string ipsSmartURL = result.DataReader.IsDBNull(1) ? "" : result.DataReader.GetString(1);

                            if (ipsSmartURL != "")
                            {
                                string prestaShopCategory = psWebService.CategorieRayonExporter.FindPrestaShopIDFor(NoCategorie);
                                if (prestaShopCategory != null && prestaShopCategory != "" && prestaShopCategory != "0")
                                {
                                    outputMapFile.Write(ipsSmartURL);
                                    outputMapFile.Write(" ");
                                    outputMapFile.WriteLine(prestaShopCategory);
                                }
                            }
                        });
                    }
                }
            }

            
            // Maps are hashed and sent one after another; the first failure leaves the loop, and
            // the maps after it are not sent.
            HttpClient httpClient = new HttpClient();
            try
            {
                foreach (KeyValuePair<string, string> kv in maps)
                {
                    // Compute hash
                    HashAlgorithm hasher = new System.Security.Cryptography.SHA256Managed();
                    hasher.Initialize();

                    // The digest is complete only once this CryptoStream is disposed, which is why
                    // hasher.Hash is read after the using block.
                    using (CryptoStream st = new CryptoStream(new DummyStream(), hasher, CryptoStreamMode.Write))
                    {
                        StringBuilder PassphraseBuilder = new StringBuilder();
                        PassphraseBuilder.Append("Polaris");
                        PassphraseBuilder.Append(ipsURL.Replace("http://", "").Replace("https://", "").Replace("/", ""));
                        PassphraseBuilder.Append(ctx.IOLicence.Passphrase);

                        byte[] bigBangData = Encoding.ASCII.GetBytes(PassphraseBuilder.ToString());
                        st.Write(bigBangData, 0, bigBangData.Length);

                        using (Stream inputStream = File.OpenRead(kv.Value))
                        {
                            inputStream.CopyTo(st);
                        }
                    }

                    StringBuilder hashString = new StringBuilder();
                    foreach (byte b in hasher.Hash)
                    {
                        // Two uppercase hex digits per byte, giving a 64 character string for the
                        // 32 byte SHA-256 digest.
                        hashString.AppendFormat("{0:X02}", b);
                    }

                    // The map name and hash travel in the query string, and the file itself goes
                    // in the body of a PUT.
                    HttpWebRequest httpWebReq = httpClient.GetWebRequest(psURL + string.Format("ips.php?map={0}&hash={1}&gzip", kv.Key, hashString));
                    httpWebReq.Method = "PUT";

                    // Send map data
                    using (Stream inputStream = File.OpenRead(kv.Value))
                    using (Stream outputStream = new System.IO.Compression.DeflateStream(httpWebReq.GetRequestStream(), System.IO.Compression.CompressionMode.Compress))
                        inputStream.CopyTo(outputStream);

                    // Disposing the DeflateStream above finishes the compressed body before
                    // GetResponse; the response is disposed unread, and a non-success status
                    // surfaces as a WebException.
                    using (WebResponse httpWebRep = httpWebReq.GetResponse()) { }
                }
            }
            catch (WebException webEx)
            {
                // When the server answered, its status code and body are folded into a new
                // exception message with the original as the inner exception, and reading the body
                // is best effort. Without a response, the WebException is rethrown unchanged.
                HttpWebResponse errorResponse = webEx.Response as HttpWebResponse;
                if (errorResponse != null)
                {
                    StringBuilder responseErrorStr = new StringBuilder();
                    responseErrorStr.Append("Le serveur a renvoyé l'erreur suivante : ");
                    responseErrorStr.Append(errorResponse.StatusCode);
                    responseErrorStr.Append(" / ");

                    try
                    {
                        using (StreamReader responseErrorStreamReader = new StreamReader(errorResponse.GetResponseStream()))
                            responseErrorStr.Append(responseErrorStreamReader.ReadToEnd());
                    } catch { }
                    throw new Exception(responseErrorStr.ToString(), webEx);
                }

                throw;
            }
        }

        public ipsSite(ReplicationDaemon Daemon)
        {
            this.Daemon = Daemon;
        }

        /// <summary>
        /// Returns the first Len bytes of Source as written by StreamWriter's default UTF-8
        /// encoding without a byte order mark. Source must encode to at least Len bytes, or
        /// Array.Copy throws. ToArray still works after the writer has closed the stream.
        /// </summary>
        internal byte[] ExtractBytes(string Source, int Len)
        {

            using (MemoryStream stream = new MemoryStream())
            {

                ////conver the source to stream
                using (StreamWriter sw = new StreamWriter(stream))
                {
                    sw.Write(Source);
                }

                ////make a byte array with the length of the desired length
                byte[] destination = new byte[Len];

                ////populate the byte array with the results of the source array
                System.Array.Copy(stream.ToArray(), destination, Len);
                return destination;

            }
        }

        internal void ChangeExportKey(string NewKey)
        {
            // The IV is taken from the new key before the key is stored, so a key shorter than 16
            // bytes throws and leaves SignExportKey unchanged.
            AESProvider.IV = ExtractBytes(NewKey, 16);
            this.SignExportKey = NewKey;
        }

        internal void ChangeImportKey(string NewKey)
        {
            // Only the signing key changes on the import side; ipsPopFromServer reads it for its
            // pop and confirm tokens.
            SignImportKey = NewKey;
        }

        /// <summary>
        /// Builds every query variant for a pusher on its first request and reuses them afterwards.
        /// The array index is the integer value of each IPSIOQueryType, so the enum values must run
        /// from 0 to Length - 1.
        /// </summary>
        internal string GetPusherQuery(ipsPushers.ipsPusher Pusher, IPSIOQueryType Query)
        {
            if (!QueriesCacheByPusherId.ContainsKey(Pusher.ID)) {
                IPSIOQueryType[] Types = (IPSIOQueryType[])Enum.GetValues(typeof(IPSIOQueryType));
                string[] Queries = new string[Types.Length];
                foreach (IPSIOQueryType QueryType in Types)
                {
                    Queries[(int)QueryType] = Pusher.ComputeGetDataQuery(this, QueryType);
                }
                QueriesCacheByPusherId[Pusher.ID] = Queries;
            }
            return QueriesCacheByPusherId[Pusher.ID][(int)Query];
        }

        /// <summary>
        /// reset over http webclient
        /// </summary>
        /// <returns></returns>
		public WebClient Cleanup()
		{
			// The new client replaces any previous one. The 600000 timeout and the cache bypass
			// apply to every request it sends, and a failure to set the cache policy is ignored.
			CookieAwareWebClient TheClient = new CookieAwareWebClient();
			TheClient.TimeOut = 600000;
			try {
				TheClient.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.BypassCache);
			} catch {
				;
			}
			TheClient.Encoding = System.Text.Encoding.UTF8;

			WebClientLastReset = DateTime.Now;

			this.WebClient = TheClient;
			return TheClient;
		}

        internal WebClient GetWebClient(ProgressTraitment PushTraitment)
        {
            WebClient Result = WebClient;
            // The client is rebuilt when missing, as after a failed upload, or when more than 7200
            // seconds (two hours) have passed since the last reset.
            if (Result == null || (DateTime.Now - WebClientLastReset).TotalSeconds > 7200)
            {
                Cleanup();
                Result = WebClient;
            }
            return Result;
        }

        /// <summary>
        /// MD5 over Key, DataToSign, Action, the environment's licence ID and AuthID, written in
        /// that order as UTF-8 text, so changing the order or any part changes the token. The hash
        /// is read only after the writer and the CryptoStream are disposed, which completes it.
        /// </summary>
        internal string ComputeSignature(string Key, string Action, string DataToSign)
        {
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                using (CryptoStream cryptStream = new CryptoStream(new DummyStream(), md5, CryptoStreamMode.Write))
                {
                    using (StreamWriter signWriter = new StreamWriter(cryptStream))
                    {
                        signWriter.Write(Key);
                        signWriter.Write(DataToSign);
                        signWriter.Write(Action);
                        signWriter.Write(Daemon.Environment.LicenceID);
                        signWriter.Write(AuthID);
                    }
                }

                return Md5Hash.FormatHash(md5.Hash);
            }
        }

        private void AddExportSignature(System.Collections.Specialized.NameValueCollection Args)
        {
            string Signature;
            // Only push signs its data field; every other action signs an empty string.
            if (Args["action"] == "push")
            {
                Signature = ComputeSignature(SignExportKey, Args["action"], Args["data"]);
            }
            else
            {
                Signature = ComputeSignature(SignExportKey, Args["action"], "");
            }

            Args.Add("token", Signature);
        }

        /// <summary>
        /// Inform users that an export is pending
        /// </summary>
        /// <param name="Pusher"></param>
        /// <param name="SizeInBytes"></param>
        internal void InformTA(ProgressTraitment InformTraitment, ipsPushers.ipsPusher Pusher, int SizeInBytes)
        {
            // Broadcasts at most once per 60 seconds for this site; calls inside that window are
            // dropped rather than queued.
            if ((DateTime.Now - _LastInformTADate).TotalSeconds >= 60)
            {
                Daemon.OptionalBroadCast(InformTraitment, "IPSNOTICE",
                                                string.Format("({0}) START_PUSH {1} ({2})",
                                                SiteName, Pusher.HumanName, SizeInBytes), SessionType.Admin);
                this._LastInformTADate = DateTime.Now;
            }
        }

        /// <summary>
        /// Adds action, v=2, sdv and the token to Args, posts them to URL and splits the reply at
        /// its first newline: the part before it is returned as the status and the part after it
        /// goes to ErrStr. RELOAD and NEW CHALLENGE update this site's state and throw
        /// RetryException instead of returning.
        /// </summary>
        internal string SendToSite(ProgressTraitment SendTraitment, String Cmd, System.Collections.Specialized.NameValueCollection Args, out String ErrStr)
        {
            SendTraitment.CancelCheck();

            WebClient TheClient = GetWebClient(SendTraitment);

            if (Args == null) {
                Args = new System.Collections.Specialized.NameValueCollection();
            }
            Args.Add("action", Cmd);
            Args.Add("v", "2");
            Args.Add("sdv", LoadPack.ProductVersion.ToString());

            // Must follow the Add of action, because AddExportSignature reads Args["action"] and,
            // for push, Args["data"].
            AddExportSignature(Args);

            String returned_values;

            try
            {
                returned_values = Encoding.UTF8.GetString(TheClient.UploadValues(URL, "POST", Args));
            }
            catch {
                // Dropping the client makes the next GetWebClient build a fresh one.
                this.WebClient = null;
                throw;
            }

			string returned_parameters = "";
			string data = "";
			// Example: "OK\nabc" gives status "OK" and data "abc", "OK\n" gives "OK" and "", and a
			// reply with no newline gives an empty status and empty data.
			int separator = returned_values.IndexOf('\n', 0);
			if (separator >= 0)
			{
				returned_parameters = returned_values.Substring(0, separator);
				if (returned_values.Length > separator + 1)
				{
					data = returned_values.Substring(separator + 1);
				}
				else
				{
					data = "";
				}
			}

            switch (returned_parameters)
            {
                case "RELOAD":
                    ReloadRevisions = true;
                    throw new ipsPushToServer.RetryException(LoadPack.Translate("Le site a demandé une mise au point des révisions !"));

                case "NEW CHALLENGE":
                    // The data after the status line becomes both the new export key and the
                    // source of the AES IV.
                    ChangeExportKey(data);
                    throw new ipsPushToServer.RetryException(LoadPack.Translate("Le site a publié un nouveau challenge !"));
            }

            ErrStr = data;
            return returned_parameters;
        }
    }
}
