/*
 * Connects to a PrestaShop web service, checks that the shop is usable, then moves catalogue,
 * stock and promotion data out to the shop and brings customers, addresses and orders back into
 * the local database. The constructor probes the URL, following redirects by hand, and reads the
 * version header. It then reads the API rights listing and throws as soon as a needed resource
 * lacks a right, before building one exporter per kind of catalogue object. Every read goes
 * through ReadURL or ReadValues. These buffer the HTTP answer into a temporary stream, position an
 * XmlReader past the prestashop root node and hand each element to a callback. Long-running entry
 * points share a per-URL array of lock objects so two instances on the same site never run the
 * same task at once. Resumable passes keep their cursor strings in mapping categories ("globalVar"
 * and the "*_syncinfo" ones) and save it after each batch.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using System.Net;
using System.IO;
using RepGestionBase;
using LoadResources;
using norroZo.Utilitaire;
using sydaZo.PrestaShop.Exporters;
using sydaZo.PrestaShop.Objects;
using NetworkLayer.Utilitaires;
using sydaZo.PrestaShop.Types;
using System.Collections;
using System.Globalization;
using TemplateObjet;
using TemplateObjet.API;
using RepGestionSQL;
using sydaZo.PrestaShop.Sync;
using GestionBase.ClassWrite;
using InfosReaders;

using RepCommon;
using RepGestionBase.Replication;



namespace sydaZo.PrestaShop
{
    public class PrestaShopWebService
    {

        // On le place en static pour que le système puisse gérer l'exclusion des tâches et éviter les reports d'action et les problèmes de concurrence si 2 occurences du pont sont effectives sur le même site
        // cf le constructeur
        internal object[] _ObjsSync;
        /// <summary>
        /// Holds one array of six lock objects per shop URL, shared by every instance in the
        /// process. The constructor fetches it only after the redirect loop has settled the URL, so
        /// two instances that end at the same address share locks. Slot 0 is taken by both
        /// SyncStocks and SyncPromos, so those two exclude each other. Slot 1 guards SyncProducts,
        /// 2 ImportSales, 3 SyncClients and 5 Depublication. Each entry point waits one second with
        /// Monitor.TryEnter, then logs a warning and returns rather than queueing when the slot is
        /// busy.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, object[]> _ObjsSyncByURL = new System.Collections.Concurrent.ConcurrentDictionary<string, object[]>();


        #region Propriétés globales
        /// <summary>
        /// Assigned once, but its contents still change during construction. The constructor may
        /// rewrite _SpecificConfig.URL after a redirect, fill RootCategoryID when it is empty, and
        /// store the two supplier IDs. The same configuration object then carries these values to
        /// every later call and instance.
        /// </summary>
        public readonly PrestaShopWebSiteConfiguration Configuration;
        public System.Version Version { get { return _Version; } }

        private System.Version _Version = new System.Version();
        /// <summary>
        /// Level depth of the root category, taken from the category chosen or loaded in the
        /// constructor. It stays 0 when the lookup fails and dontCheckCategory swallows the error.
        /// </summary>
        private int _RootCategoryDepth = 0;
        public int RootCategoryDepth { get { return this._RootCategoryDepth; } }

        #endregion

        #region constantes

        /// <summary>
        /// Window sizes for the promotion pass. Each pass reads at most the first number of
        /// database rows, then groups them into batches of about the second number before calling
        /// the API. With 10000 and 100, one full pass makes about 100 batches. The cursor is saved
        /// after each batch, so an interrupted run redoes at most the batch it was working on.
        /// </summary>
        private const int SyncPromosPolarisWindowSize = 10000;
        private const int SyncPromosPrestaShopWindowSize = 100;

        /// <summary>
        /// Same pair of limits for SyncStocks and Depublication. There, a new batch opens as soon
        /// as the current one holds 100 rows, whatever codes they carry.
        /// </summary>
        private const int SyncStocksPrestaShopWindowSize = 100;
        private const int SyncStocksPolarisWindowSize = 10000;

        /// <summary>
        /// Version boundaries that pick API resources and field layouts. Below Version15, stock
        /// goes through stock_movements and the tax rate comes from the order line. From Version15
        /// on, stock_availables and tax IDs are used. SyncPromos and Depublication return at once
        /// below Version16.
        /// </summary>
        public static readonly System.Version Version14 = new System.Version("1.4");
        public static readonly System.Version Version15 = new System.Version("1.5");
        public static readonly System.Version Version16 = new System.Version("1.6");

        /// <summary>
        /// Slot numbers in the "globalVar" mapping category where import cursors are stored as
        /// strings: customers, addresses, sales orders, and the start point of the reserved-stock
        /// count. GetLastSalesImport takes the slot as a parameter, so the sales cursor and the
        /// reserved-stock cursor advance separately.
        /// </summary>
        private const int _GLOBAL_VAR_IMPORT_CLIENT = 1;
        private const int _GLOBAL_VAR_IMPORT_ADRESSE = 6;
        private const int _GLOBAL_VAR_IMPORT_ORDER = 7;
        private const int _GLOBAL_VAR_RESERVED_STOCK_START = 8;

        /// <summary>
        /// Lowest accepted build per major line. The constructor first rejects anything below the
        /// first entry. It then rejects a version whose major and minor equal an entry's but which
        /// is older than that entry. Example: 1.5.4 matches the 1.5 entry and is refused, 1.6.1
        /// passes, and 1.7.0 matches no entry so it only has to exceed 1.4.11.
        /// </summary>
        public readonly static System.Version[] MinVersions = new System.Version[] { new System.Version("1.4.11"), new System.Version("1.5.6.2"), new System.Version("1.6.0.14") };

        #endregion

        #region Types internes

        /// <summary>
        /// Bit flags for the permissions of one API resource, built from the
        /// get/put/post/head/delete attributes of the API root listing. The Description texts are
        /// what EnumDescription prints in the error when a right is missing.
        /// </summary>
        [Flags]
        public enum PrestaRights : int
        {
            [System.ComponentModel.Description("Aucun")]
            NONE = 0,
            [System.ComponentModel.Description("Voir (GET)")]
            GET = 1,
            [System.ComponentModel.Description("Modifier (PUT)")]
            UPDATE = 2,
            [System.ComponentModel.Description("Ajouter (POST)")]
            CREATE = 4,
            [System.ComponentModel.Description("Aperçu (HEAD)")]
            HEAD = 8,
            [System.ComponentModel.Description("Suppression (DELETE)")]
            DELETE = 16,
            /// <summary>
            /// Combined values are sums of bits. READ is 9 (GET 1 + HEAD 8), WRITE is 22 (UPDATE 2
            /// + CREATE 4 + DELETE 16), READWRITE is 15 (GET, UPDATE, CREATE and HEAD) and ALL is
            /// 31. The constructor requires every bit of the needed value. A resource granted GET,
            /// PUT and POST only (7) therefore fails a READWRITE check, because HEAD is absent.
            /// </summary>
            [System.ComponentModel.Description("Lecture (GET + HEAD)")]
            READ = 9,
            [System.ComponentModel.Description("Ecriture (POST + PUT + DELETE)")]
            WRITE = 22,
            [System.ComponentModel.Description("Lecture/Ecriture (POST + PUT + GET)")]
            READWRITE = 15,
            [System.ComponentModel.Description("Tous les droits")]
            ALL = 31,
        }

        private class PromoSyncWorkDataSet
        {
            public string t_lastmodif;
            public long last_no;
            public int WorkSize;
            public MapPSProducts todo = new MapPSProducts();
        }

        /// <summary>
        /// Boundaries of a store sale's periods. Each pair of consecutive dates forms one period,
        /// so n dates give n-1 specific prices. The last boundary is the end of the sale's final
        /// day.
        /// </summary>
        private class PlanPromo
        {
            public DateTime[] Dates;
        }

        /// <summary>
        /// One active sale for an article. no_solde is the store sale number, used as the key into
        /// the plan cache. pourcentage holds the six period percentages p1 to p6; index i applies
        /// between Dates[i] and Dates[i+1] of the plan.
        /// </summary>
        private class PromoInfoItem
        {
            public long no_solde;
            public decimal[] pourcentage = new decimal[6];
        }

        /// <summary>
        /// Extends the map item so the same object can go through Map, which fills its shop product
        /// and combination IDs. Promos collects every active sale found for the article.
        /// </summary>
        private class PromoInfoToDo : MapPSProductItem
        {
            public List<PromoInfoItem> Promos = new List<PromoInfoItem>();
        }

        /// <summary>
        /// One batch of the unpublish pass. last_code stays null for a batch that never received a
        /// row, and the processing loop skips such a batch.
        /// </summary>
        private class UnpublishWorkDataSet
        {
            public string t_lastmodif;
            public string last_code;
            public int WorkSize;
            public HashSet<string> todoEAN = new HashSet<string>();
        }

        private class StockSyncWorkDataSet
        {
            public string t_lastmodif;
            public string last_code;
            public int WorkSize;
            public HashSet<string> todoEAN = new HashSet<string>();
            public HashSet<string> todoGENCODE = new HashSet<string>();
        }

        /// <summary>
        /// Pairs values read from the shop (PS_ fields) with values computed from the local
        /// database (P_ fields). PS_Stock against P_Stock decides a stock update. PS_PA and PS_PVHT
        /// against P_PA and P_PVHT or P_PVTTC decide price updates. A null PS_CombinationID marks a
        /// simple product rather than a combination.
        /// </summary>
        private class StockInfoToDo
        {
            public string PS_ProductID;
            public string PS_CombinationID;
            public int PS_Stock;
            public decimal PS_PVHT;
            public decimal PS_PA;
            public int P_Stock;
            public decimal P_PVTTC;
            public decimal P_PVHT;
            public decimal P_PA;
        }

        #endregion

        #region Exporters

        internal readonly EMarque MarqueExporter;
        internal readonly ETaille TailleExporter;
        internal readonly EModeleArticle Modele_ArticleExporter;
        /// <summary>
        /// Three instances of the same exporter in different modes. findNoProductForNoModele and
        /// SyncProducts choose among them, and the per-article model exporter, according to
        /// CatalogMethod.
        /// </summary>
        internal readonly EModele Modele_SimpleExporter, Modele_OneExporter, Modele_MultipleExporter;
        internal readonly ENiveauJumeles NiveauJumele;
        /// <summary>
        /// Four level exporters, one per level number 1 to 4. SyncProducts uses them unless
        /// SyncDirectNiveauJumeleToProduct is set.
        /// </summary>
        internal readonly ENiveau[] NiveauExporter;

        internal readonly EProductOption ProductOptionExporter;

        /// <summary>
        /// This exporter and the collection, season and RFS exporters below are only created when
        /// SyncExtendedInfosToMarque is set. Otherwise they stay null, and SyncProducts skips all
        /// four by testing InformationsEtendues.
        /// </summary>
        internal readonly Objects.EInfosEtendues InformationsEtendues;

        /// <summary>
        /// The first four use a fixed index of 1. CategorieNoExporter uses the configured
        /// CategoryIndex. SyncProducts calls it instead of the rayon, family and RFS exporters when
        /// that index lies between 1 and 4.
        /// </summary>
        internal readonly ECategorie CategorieFixeExporter, CategorieRayonExporter, CategorieFamilleExporter, CategorieRFSExporter, CategorieNoExporter;
        internal readonly ETag TagExporter;

        internal readonly EPays PaysExporter;
        internal readonly ECustomer ClientExporter; // La classe ECustomer sera celle pour remplacer les clients lors de la synchronisation.
        internal readonly EAdresse AdresseExporter;
        internal readonly EArticle ArticleExporter;

        internal readonly EInfosEtenduesCollection CollectionExporter;
        internal readonly EInfosEtenduesSaison SaisonExporter;
        internal readonly EInfosEtenduesRFS RFSExporter;


        #endregion

        #region Mappeur

         /// <summary>
         /// Mapping store named after the site number. Its categories ("clients", "adresses",
         /// "pays", "globalVar" and the "*_syncinfo" cursors) link local numbers to shop IDs or
         /// hold cursor strings. PlanResyncAll and the sync passes read and write them through this
         /// single object.
         /// </summary>
         public readonly MegaMappage Mappage;

        #endregion

        #region Variables publiques de service

        /// <summary>
        /// Context for logs, SQL reads, user parameters and the replicator. Every database access
        /// and every write instruction in the class goes through it.
        /// </summary>
        internal RepGestionBase.ContexteMetier _Ctx;

        /// <summary>
        /// Cache of shop tax rates keyed by tax ID, stored as fractions: a rate of 20 is kept as
        /// 0.20. RefreshTaxes fills it lazily when GetTauxTaxeWithID meets an unknown ID.
        /// </summary>
        internal readonly Dictionary<string, Decimal> _TauxTaxes = new Dictionary<string, Decimal>();

        #endregion

        #region Constructeur
        /// <summary>
        /// Checks the shop before anything else runs, in this order: version, PHP error display,
        /// API rights, then suppliers, exporters and root category. Any failing check throws. The
        /// one exception is that dontCheckCategory swallows errors from the root category block.
        /// </summary>
        public PrestaShopWebService(RepGestionBase.ContexteMetier ctx, PrestaShopWebSiteConfiguration configuration, PrestaShopLog log = null, bool dontCheckCategory = false)
        {
            _Ctx = ctx;
            Configuration = configuration;
            // The mapping store must exist before Configuration.Init runs, because Init receives
            // this half-built instance.
            Mappage = new MegaMappage(ctx, string.Format("PrestaShop-{0}", Configuration.NoSite), MegaMappageMode.UpdateOnExist);

            // Init only runs for a configuration not yet initialised, so several instances built
            // on the same configuration object initialise it once.
            if (!Configuration.Inited)
                Configuration.Init(ctx, this);


            #region Interrogation de la version

            using (_Ctx.Logs.Do("Interrogation version PrestaShop"))
            {
                // Uses a client with automatic redirects off. 301 and 302 answers then reach the
                // loop, and their Location can be written into the configuration URL that every
                // later call uses.
                HttpClient c = CreateWebClient(false);

                // Bounds the redirect chain. The counter is tested before each request, so at most
                // ten requests are sent and an eleventh attempt throws.
                int safetyCounter = 10;
                bool b_ok = false;

                while (!b_ok)
                {
                    if (safetyCounter-- <= 0)
                        throw new Exception("Trop de redirections dans l'appel PrestaShop au serveur");

                    HttpWebRequest webRequest = c.GetWebRequest(Configuration._SpecificConfig.URL);
                    try
                    {
                        WebResponse webResponse = webRequest.GetResponse();
                        try
                        {
                            HttpWebResponse httpWebResponse = webResponse as HttpWebResponse;

                            if (httpWebResponse != null)
                            {
                                // Only 302 and 301 are followed. Any other status returned without
                                // an exception ends the loop and is read as the final answer.
                                if (
                                    httpWebResponse.StatusCode == HttpStatusCode.Found ||
                                    httpWebResponse.StatusCode == HttpStatusCode.MovedPermanently
                                )
                                {

                                    // The first Location value replaces the configured URL, and
                                    // the loop asks again with it. A redirect without a Location
                                    // header throws.
                                    string[] h_locs = httpWebResponse.Headers.GetValues("Location");
                                    if (h_locs.Length < 1)
                                        throw new Exception("Redirection demandée mais non fournie");
                                    Configuration._SpecificConfig.URL = h_locs[0];
                                }
                                else
                                {
                                    b_ok = true;
                                    // PSWS-Version carries the web service version. An absent or
                                    // empty header is read as version 0, which the minimum-version
                                    // check below refuses.
                                    string v = httpWebResponse.Headers.Get("PSWS-Version");
                                    if (v != null
                                        && v != "")
                                        this._Version = new Version(v);
                                    else
                                        this._Version = new Version("0");
                                }
                            }
                        }
                        finally
                        {
                            // Closed in finally, so the response is released on both paths,
                            // including when the redirect branch throws for a missing Location.
                            webResponse.Close();
                        }
                    }
                    catch (WebException e)
                    {
                        // On HTTP errors, the body of the error response is added to the message.
                        // If reading that body fails, the detail stays "aucun" and the original
                        // error text is still reported.
                        string dtl = "aucun";
                        try
                        {
                            HttpWebResponse httpWebResponse = e.Response as HttpWebResponse;
                            if (httpWebResponse != null)
                                dtl = new StreamReader(httpWebResponse.GetResponseStream()).ReadToEnd();
                        }
                        catch {
                            // on protège par exemple si le contenu des messages d'erreurs envoyés n'est pas compatible avec le format'
                        }

                        throw new LException("Erreur {0} lors du contact original du site, êtes-vous sûr d'avoir bien renseigné l'URL ? Traditionnellement, ne mettez pas /api à la fin de l'adresse, le pont l'ajoute de lui-même. Réponse du serveur : {1}", e.Message, dtl);
                    }
                }
                // From here the shared client with automatic redirects is used, now that the URL
                // is final.
                c = GetWebClient();
                string returnValue = null;
                try
                {
                    // Requests a resource that does not exist, on purpose. The body is taken
                    // either from a normal answer or from the error response carried by the
                    // WebException.
                    returnValue = c.DownloadString(Configuration._SpecificConfig.URL + "/ERRORTEST");
                }
                catch (WebException e)
                {
                    HttpWebResponse httpWebResponse = e.Response as HttpWebResponse;
                    if (httpWebResponse != null)
                        returnValue = new StreamReader(httpWebResponse.GetResponseStream()).ReadToEnd();
                }
                
                // When the error body contains the generic text PHP shows while errors are hidden,
                // construction stops with a message asking for PHP error display on the API.
                if (returnValue.ToLower().Contains("to see this error please display the php errors"))
                {
                    throw new LException("Le pont PrestaShop nécessite que vous activiez l'affichage des erreurs PHP sur l'API de PrestaShop");
                }
            }

            // Two-stage version gate (see MinVersions): first the global floor, then the floor of
            // the matching major.minor line.
            if (Version < MinVersions[0])
                throw new LException("Le pont PrestaShop n'est compatible qu'à partir de la version {1} de PrestaShop. Votre système indique qu'il est en version {0}", Version, MinVersions[0]);

            foreach (Version minVersion in MinVersions)
            {
                if (Version.Major == minVersion.Major
                    && Version.Minor == minVersion.Minor
                    )
                    if (Version < minVersion)
                        throw new LException("Le pont PrestaShop n'est compatible qu'à partir de la version {1} de PrestaShop {2}.{3}. Votre système indique qu'il est en version {0}", Version, minVersion, minVersion.Major, minVersion.Minor);
            }

            #endregion

            #region Interrogation des droits d'accès API

            // Reads the API root listing. ReadHeader leaves the reader on the api element, so
            // SkipToXmlElement returns at once. Each resource is an element at depth 2: prestashop
            // is 0 and api is 1. Example: a customers element with get, put and post set to "true"
            // gives GET|UPDATE|CREATE = 7. An element without attributes is stored as NONE.
            Dictionary<string, PrestaRights> rights = new Dictionary<string, PrestaRights>();
            ReadURL("", delegate(XmlReader xmlReader)
            {
                if (!SkipToXmlElement(xmlReader, "api"))
                    throw new LException("Erreur pendant la lecture des droits : réponse non attendue !");
                while (xmlReader.Read())
                {
                    if (xmlReader.NodeType == XmlNodeType.Element
                        && xmlReader.Depth == 2
                        )
                    {
                        string name = xmlReader.LocalName.Trim();
                        PrestaRights val = PrestaRights.NONE;
                        if (xmlReader.HasAttributes)
                        {
                            if (xmlReader.GetAttribute("get") == "true")
                                val = val | PrestaRights.GET;
                            if (xmlReader.GetAttribute("put") == "true")
                                val |= PrestaRights.UPDATE;
                            if (xmlReader.GetAttribute("head") == "true")
                                val |= PrestaRights.HEAD;
                            if (xmlReader.GetAttribute("delete") == "true")
                                val |= PrestaRights.DELETE;
                            if (xmlReader.GetAttribute("post") == "true")
                                val |= PrestaRights.CREATE;
                        }

                        // A resource name seen twice keeps the value of its last occurrence.
                        if (rights.ContainsKey(name))
                            rights[name] = val;
                        else
                            rights.Add(name, val);
                    }
                }
            });


            // Required rights per resource. Sales and reference data only need READ, catalogue and
            // customer resources need READWRITE, and images need ALL.
            Dictionary<string, PrestaRights> needed_rights = new Dictionary<string, PrestaRights>();
            needed_rights.Add("tax_rule_groups", PrestaRights.READ);
            needed_rights.Add("taxes", PrestaRights.READ);
            needed_rights.Add("states", PrestaRights.READ);
            needed_rights.Add("stock_movement_reasons", PrestaRights.READ);
            needed_rights.Add("languages", PrestaRights.READ);
            needed_rights.Add("currencies", PrestaRights.READ);
            needed_rights.Add("configurations", PrestaRights.READ);

            needed_rights.Add("orders", PrestaRights.READ);
            needed_rights.Add("order_details", PrestaRights.READ);
            needed_rights.Add("order_states", PrestaRights.READ);
            needed_rights.Add("order_histories", PrestaRights.READ);

            needed_rights.Add("addresses", PrestaRights.READWRITE);
            needed_rights.Add("categories", PrestaRights.READWRITE);
            needed_rights.Add("combinations", PrestaRights.READWRITE);
            needed_rights.Add("countries", PrestaRights.READWRITE);
            needed_rights.Add("customers", PrestaRights.READWRITE);
            needed_rights.Add("images", PrestaRights.ALL);
            needed_rights.Add("manufacturers", PrestaRights.READWRITE);
            needed_rights.Add("suppliers", PrestaRights.READWRITE);
            needed_rights.Add("price_ranges", PrestaRights.READWRITE);

            needed_rights.Add("product_feature_values", PrestaRights.READWRITE);
            needed_rights.Add("product_features", PrestaRights.READWRITE);
            needed_rights.Add("product_option_values", PrestaRights.READWRITE);
            needed_rights.Add("product_options", PrestaRights.READWRITE);
            needed_rights.Add("products", PrestaRights.READWRITE);
            needed_rights.Add("tags", PrestaRights.READWRITE);

            // Stock resources differ by version. 1.4 shops only need to create stock movements.
            // Later shops need to read and update stock_availables and to manage
            // product_suppliers.
            if (Version < Version15)
            {
                needed_rights.Add("stock_movements", PrestaRights.CREATE);
            }
            else
            {
                needed_rights.Add("stock_availables", PrestaRights.GET | PrestaRights.UPDATE | PrestaRights.HEAD);
                needed_rights.Add("product_suppliers", PrestaRights.READWRITE);
            }


            // A resource absent from the listing counts as NONE. The test keeps only the required
            // bits of what was granted, so extra rights are ignored. Any missing bit throws, and
            // the message describes both the needed and the granted value.
            foreach (KeyValuePair<string, PrestaRights> req in needed_rights)
            {
                PrestaRights fd = PrestaRights.NONE;
                if (rights.ContainsKey(req.Key))
                    fd = rights[req.Key];
                if ((fd & req.Value) != req.Value)
                    throw new LException("Droits d'accès API incorrects : le fichier \"{0}\" doit être disponible en {1} mais est actuellement fourni en {2}", req.Key, EnumDescription.ReturnDescription(req.Value).ToLower(), EnumDescription.ReturnDescription(fd).ToLower());
            }

            #endregion

            // Fetched after the redirect loop, so the key is the final URL. The factory only runs
            // for the first instance on that URL; later instances receive the same six objects.
            _ObjsSync = _ObjsSyncByURL.GetOrAdd(configuration._SpecificConfig.URL, (k) => new object[] { new object(), new object(), new object(), new object(), new object(), new object() });

            #region Interrogation de certaines données générales utilisées avant

            // Creates or finds the two suppliers and stores their shop IDs. Map and Depublication
            // filter product_suppliers by the first; the 1.5+ stock routine filters by both. This
            // comes after the rights check, so a shop without write rights on suppliers has
            // already been refused.
            if (Configuration._SpecificConfig != null && Configuration._SpecificConfig.LangID >= 0)
            {
                Configuration._PrestaShopSupplierID = new ESupplier(this).AssureExistsOnPrestashopFor(1); // Fournisseur Polaris
                Configuration._PrestaShopRecuperationSupplierID = new ESupplier(this).AssureExistsOnPrestashopFor(2); // Fournisseur Polaris - stock de récupération
            }
            #endregion

            #region Import des exportateurs

            MarqueExporter = new EMarque(this);
            TailleExporter = new ETaille(this);

            ProductOptionExporter = new EProductOption(this);
            Modele_ArticleExporter = new EModeleArticle(this);
            Modele_SimpleExporter = new EModele(this, EModele.Mode.Normal);
            Modele_OneExporter = new EModele(this, EModele.Mode.OneReferenceOnly);
            Modele_MultipleExporter = new EModele(this, EModele.Mode.MultiReferenceOnly);
            NiveauJumele = new ENiveauJumeles(this);
            NiveauExporter = new ENiveau[4];
            for (int ni = 0; ni < NiveauExporter.Length; ni++)
                NiveauExporter[ni] = new ENiveau(this, ni + 1);
            TagExporter = new ETag(this);
            PaysExporter = new EPays(this);
            ClientExporter = new ECustomer(this);
            AdresseExporter = new EAdresse(this);
            ArticleExporter = new EArticle(this);

            CategorieFixeExporter = new ECategorie(this, ECategorie.Mode.Fixe, 1);
            CategorieRayonExporter = new ECategorie(this, ECategorie.Mode.Rayon, 1);
            CategorieFamilleExporter = new ECategorie(this, ECategorie.Mode.Famille, 1);
            CategorieRFSExporter = new ECategorie(this, ECategorie.Mode.RFS, 1);
            CategorieNoExporter = new ECategorie(this, ECategorie.Mode.Categorie, Configuration.Config.CategoryIndex);

            try
            {
                // With no configured root, the root is searched and then stored in the
                // configuration. Before 1.6 it is the first category whose parent is 0. From 1.6
                // on, that category is found first and the search repeats below it. The root then
                // becomes its first child, and RootCategoryDepth takes the child's depth.
                if (Configuration._SpecificConfig.RootCategoryID == null || Configuration._SpecificConfig.RootCategoryID == "")
                {
                    string rootCategoryID = null;
                    if (this._Version < Version16)
                    {
                        rootCategoryID = CatchRootCategory("0");
                    }
                    else if (this._Version >= Version16)
                    {
                        rootCategoryID = CatchRootCategory("0");
                        rootCategoryID = CatchRootCategory(rootCategoryID);
                    }

                    // An empty result means neither scan of CatchRootCategory found a match.
                    if (rootCategoryID == null || rootCategoryID == "")
                        throw new LException("Aucune catégorie parente trouvée sur le système, merci de créer une catégorie 'accueil'");
                    Configuration._SpecificConfig.RootCategoryID = rootCategoryID;
                }
                else
                {
                    // With a configured root, the category is loaded only to confirm it exists and
                    // to read its depth.
                    Objects.Category cat_root = new Objects.Category(this);
                    if (!cat_root.Load(Configuration._SpecificConfig.RootCategoryID))
                        throw new LException("La catégorie racine n'a pas été trouvée sur le système !");
                    this._RootCategoryDepth = cat_root.LevelDepth.Value;
                }
            }
            catch {
                // Any exception from this block is swallowed when dontCheckCategory is true.
                // RootCategoryID and RootCategoryDepth then keep whatever values they had when the
                // error occurred.
                if (!dontCheckCategory)
                    throw;
            }

            // Option flags are tested with a bitwise AND greater than 0, as they are throughout
            // the class.
            if ((Configuration.Config.Options & PrestaShopSyncOptions.SyncExtendedInfosToMarque) > 0)
            {
                InformationsEtendues = new Objects.EInfosEtendues(this);
                CollectionExporter = new EInfosEtenduesCollection(this);
                SaisonExporter = new EInfosEtenduesSaison(this);
                RFSExporter = new EInfosEtenduesRFS(this);
            }

            #endregion


        }



        /// <summary>
        /// Met à jour la liste des taux de taxes
        /// </summary>
        private void RefreshTaxes()
        {
            // Reloads every shop tax from scratch. ForEach reuses the same Taxe object, so the
            // delegate reads the current record's ID and rate each time. A duplicate ID keeps its
            // first rate. Rates are divided by 100, so 5.5 becomes 0.055.
            _TauxTaxes.Clear();
            Objects.Taxe taxe = new Objects.Taxe(this);
            taxe.ForEach(delegate()
            {
                if (!_TauxTaxes.ContainsKey(taxe.ID))
                    _TauxTaxes.Add(taxe.ID, taxe.Rate.Value / 100);
            });
        }

        /// <summary>
        /// Retourne le taux de taxe ayant le no identifiant.
        /// </summary>
        /// <param name="idTaxe"></param>
        /// <returns></returns>
        public decimal GetTauxTaxeWithID(string idTaxe)
        {
            // Null or empty IDs, and IDs still unknown after one refresh, give 0; ImportIntoVte
            // then uses a multiplier of 1 for that line. Each miss forces a full reload of the tax
            // list, so repeated unknown IDs each cost one listing call.
            if (idTaxe == null || idTaxe == "")
                return 0;
            if (!_TauxTaxes.ContainsKey(idTaxe))
            {
                RefreshTaxes();
                if (!_TauxTaxes.ContainsKey(idTaxe))
                    return 0;
            }
            return _TauxTaxes[idTaxe];
        }

        /// <summary>
        /// Returns the first category whose id_parent equals parentCat. When none does, it returns
        /// the first category that is its own parent, or null if both scans find nothing. Each
        /// match also sets RootCategoryDepth. ForEach keeps iterating after a match, and the found
        /// flag makes later rows ignored.
        /// </summary>
        private string CatchRootCategory(string parentCat)
        {
            string rootCategoryID = null;
            bool found = false;
            Objects.Category category = new Objects.Category(this);
            category.ForEach(delegate () {
                if (!found)
                {
                    rootCategoryID = category.ID;
                    this._RootCategoryDepth = category.LevelDepth.Value;
                    found = true;
                }
            }, new IFilter[] { new FilterRange("id_parent", parentCat) });

            if (!found)
            {
                category.ForEach(delegate () {
                    if (!found
                        && category.ID == category.ParentCategoryID.Value)
                    {
                        rootCategoryID = category.ID;
                        this._RootCategoryDepth = category.LevelDepth.Value;
                        found = true;
                    }
                });
            }

            return rootCategoryID;
        }

        #endregion

        #region Infrastructure Web

        /// <summary>
        /// Service dédié à la gestion des contenus de catalogue
        /// </summary>
        private PrestaShopHttpClient _WebClient;

        /// <summary>
        /// Each call builds a new client for the host of the configured URL. The API key is the
        /// user name and the password is empty.
        /// </summary>
        private PrestaShopHttpClient CreateWebClient(bool autoRedirect = true)
        {
            PrestaShopHttpClient c = new PrestaShopHttpClient();
            Uri uri = new Uri(Configuration._SpecificConfig.URL);
            c.SetCredentials(uri.Host, Configuration._SpecificConfig.APIKey, "");

            if (autoRedirect == false)
                c.AllowAutoRedirect = false;
            return c;
        }

        /// <summary>
        /// Lazily creates one client shared by all reads; later calls reuse it unchanged.
        /// ReadHeader passes _WebClient into its exceptions, which is this same object.
        /// </summary>
        public HttpClient GetWebClient()
        {
            if (_WebClient == null)
            {
                _WebClient = CreateWebClient();
            }

            return _WebClient;
        }

        /// <summary>
        /// Copie le contenu d'un stream in progress dans un MemoryStream en suivi de la progression.
        /// </summary>
        /// <param name="sourceStream"></param>
        /// <returns></returns>
        public Stream CopyAndCloseToTmpStream(Stream sourceStream)
        {
            // Buffers the whole response in a temporary stream before XML parsing and logs
            // progress in kilobytes. Example: a 150000-byte answer with the 64 KB buffer logs 64,
            // 128 and 146 ko. The copy is rewound so the caller reads from the start, and the
            // source is closed after the full copy. On a read error the temporary stream is closed
            // and the exception rethrown.
            Stream fd = TmpStream.CreateWithMb(10);

            // Transfert avec gestion de la progression
            using (_Ctx.Logs.Do("rappatriement réponse"))
            {
                try
                {
                    Byte[] buf = new byte[0x10000]; // buffer 64ko
                    int lu;
                    long total = 0;
                    do
                    {
                        lu = sourceStream.Read(buf, 0, buf.Length);
                        if (lu > 0)
                        {
                            total += lu;
                            _Ctx.Logs.DoStep("{0}ko", total / 1024);
                            fd.Write(buf, 0, lu);
                        }
                    }
                    while (lu > 0);
                }
                catch
                {
                    fd.Close();
                    throw;
                }

                fd.Seek(0, SeekOrigin.Begin);

                sourceStream.Close();
                return fd;
            }
        }

        /// <summary>
        /// Settings for XML sent to the shop: UTF-8 without a byte-order mark, output stream left
        /// open for the caller, tab indentation with CRLF line ends. ConformanceLevel.Auto allows
        /// both a fragment and a full document to be written.
        /// </summary>
        public XmlWriterSettings GetDefaultXmlWriterSettings()
        {
            return new XmlWriterSettings { Encoding = new UTF8Encoding(false), CloseOutput = false, Indent = true, NewLineChars = "\r\n", IndentChars = "\t", ConformanceLevel = ConformanceLevel.Auto };
        }

        /// <summary>
        /// Picks the text of a localized value in the language set by Config.LangID.
        /// </summary>
        public string GetCurrentLangOf(PrestaShopLocalizedString str)
        {
            return str.GetValue(Configuration.Config.LangID);
        }


        #region Outils de lecture XML

        /// <summary>
        /// URLReaderHandler receives the reader already positioned on the response node.
        /// URLSimpleReaderHandler receives the field values of one element, keyed by field name.
        /// </summary>
        public delegate void URLReaderHandler(XmlReader xmlReader);
        public delegate void URLSimpleReaderHandler(Dictionary<string, string> xmlValues);

        /// <summary>
        /// Lists one resource with only the requested fields. Example: listName "orders",
        /// valuesName {"id"} and urlAddon "&amp;sort=[id_DESC]&amp;limit=1" give the base URL
        /// followed by orders/?display=[id]&amp;sort=[id_DESC]&amp;limit=1. Filters append their
        /// query parts before urlAddon, and sorts adds &amp;sort=[...] last. A duplicate field name
        /// is sent once.
        /// </summary>
        public void ReadValues(string listName, string elementName, IEnumerable<string> valuesName, URLSimpleReaderHandler xmlReaderHandler
            , string urlAddon = null, IEnumerable<IFilter> filters = null, string sorts = null)
        {
            HttpClient c = GetWebClient();
            System.Text.StringBuilder url = new System.Text.StringBuilder();

            url.Append(Configuration._SpecificConfig.URL);
            url.Append(listName);
            url.Append("/?display=[");

            // The same dictionary is handed to the handler for every element, so a handler must
            // copy any value it wants to keep. Keys are the names as given, but element names are
            // lowercased before matching. Field names must therefore be passed in lower case to be
            // filled.
            Dictionary<string, string> data = new Dictionary<string, string>();
            foreach (string nfd in valuesName)
            {
                if (!data.ContainsKey(nfd))
                {
                    if (data.Count > 0)
                        url.Append(",");
                    url.Append(nfd);
                    data.Add(nfd, null);
                }
            }
            url.Append("]");

            if (filters != null)
                foreach (IFilter filter in filters)
                    filter.CompleteQuery(url);

            if (urlAddon != null)
                url.Append(urlAddon);

            if (sorts != null)
            {
                url.Append("&sort=[");
                url.Append(sorts);
                url.Append("]");
            }

            try
            {
                using (Stream inputStream = CopyAndCloseToTmpStream(c.OpenRead(url.ToString())))
                {


                    XmlReaderSettings settings = new XmlReaderSettings();
                    settings.IgnoreWhitespace = true;
                    settings.IgnoreComments = true;
                    using (XmlReader reader = XmlReader.Create(inputStream, settings))
                    {
                        ReadHeader(reader, inputStream);

                        // Each matching element starts with all fields reset to null, so a field
                        // missing from one record never shows the previous record's value.
                        while (SkipToXmlElement(reader, elementName))
                        {
                            #region Réinitialisation
                            foreach (string nfd in valuesName)
                            {
                                data[nfd] = null;
                            }
                            #endregion

                            // Walks the children until the element's own end tag.
                            // ReadElementContentAsString moves the reader past the field it reads,
                            // which is why the loop continues without another Read. Nested
                            // elements that are not requested fields are passed one node at a
                            // time.
                            while (reader.NodeType != XmlNodeType.EndElement
                                || reader.LocalName != elementName) // On sort si c'est la fin du noeud
                            {
                                #region Lectures
                                if (reader.NodeType == XmlNodeType.Element)
                                {
                                    string name = reader.LocalName.ToLower().Trim();
                                    if (data.ContainsKey(name))
                                    {
                                        data[name] = reader.ReadElementContentAsString();
                                        continue;
                                    }
                                }
                                #endregion

                                // End of input inside an element stops the walk. The handler still
                                // receives what was collected, and the outer loop then finds no
                                // further element.
                                if (!reader.Read()) break; // Element suivant
                            }
                            xmlReaderHandler(data);
                        }
                    }
                }
            }
            catch (WebException e)
            {
                // Only WebException is wrapped in PrestaShopException. XML and handler errors,
                // including PrestaShopReponseNonAttendue from ReadHeader, propagate as they are.
                throw new PrestaShopException(e, null);
            }
        }

        /// <summary>
        /// Raw counterpart of ReadValues. The URL is appended to the configured base as given. The
        /// handler receives the reader after ReadHeader and must do its own navigation.
        /// </summary>
        public void ReadURL(string url, URLReaderHandler xmlReaderHandler)
        {
            HttpClient c = GetWebClient();
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            sb.Append(Configuration._SpecificConfig.URL);
            sb.Append(url);

            try
            {
                using (Stream inputStream = CopyAndCloseToTmpStream(c.OpenRead(sb.ToString())))
                {
                    XmlReaderSettings settings = new XmlReaderSettings();
                    settings.IgnoreWhitespace = true;
                    settings.IgnoreComments = true;
                    using (XmlReader reader = XmlReader.Create(inputStream, settings))
                    {
                        ReadHeader(reader, inputStream);

                        xmlReaderHandler(reader);

                    }
                }
            }
            catch (WebException e)
            {
                throw new PrestaShopException(e, null);
            }
        }


        /// <summary>
        /// Saute jusqu'au prochain élément fourni par le lecteur : vérifie que l'élément actuel n'est pas celui qu'on cherche. S'il l'est, renvoie true.
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="localName"></param>
        /// <returns>Renvoie true si l'élément a été trouvé. Ce dernier n'est pas traité (on ne lit pas son contenu)</returns>
        public bool SkipToXmlElement(XmlReader reader, string localName)
        {
            // Accepts the current node when it already matches. A loop that calls this right after
            // ReadHeader therefore does not skip the first record, whereas SkipToNextXmlElement
            // always reads first.
            if (reader != null
                && reader.NodeType == XmlNodeType.Element
                && reader.LocalName == localName
                )
                    return true;
            return SkipToNextXmlElement(reader, localName);
        }

        /// <summary>
        /// Saute jusqu'au prochain élément fourni par le lecteur
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="localName"></param>
        ///  <returns>Renvoie true si l'élément a été trouvé. Ce dernier n'est pas traité (on ne lit pas son contenu)</returns>
        public bool SkipToNextXmlElement(XmlReader reader, string localName = null)
        {
            // Reads at least one node before testing, so calling this on a matching element moves
            // to the next one. A null localName stops on any element. Returning false means the
            // input ended.
            do
            {
                if (!reader.Read())
                    return false;
            } while (reader.NodeType != XmlNodeType.Element || (localName != null && reader.LocalName != localName));
            return true;
        }

        /// <summary>
        /// Permet de se caler sur la lecture du bon noeud
        /// </summary>
        /// <param name="reader"></param>
        /// <exception cref="FormatException"/>
        public void ReadHeader(XmlReader reader, Stream inputStream)
        {
            // Moves past the XML declaration to the first element, which must be named prestashop
            // in any case. It then moves onto the next element, the actual response node such as
            // api or a resource list. A read error while looking for the first element, such as a
            // non-XML error page, becomes PrestaShopReponseNonAttendue with the buffered stream
            // attached.
            while (reader.NodeType != XmlNodeType.Element)
            {
                try
                {
                    if (!reader.Read())
                        throw new PrestaShopReponseNonAttendue("Réponse prestashop erronée : noeud principal XML introuvable", _WebClient, inputStream);
                }
                catch
                {
                    throw new PrestaShopReponseNonAttendue("Le serveur a répondu de manière inattendue", _WebClient, inputStream);
                }
            }
            if (reader.LocalName.ToLower() != "prestashop")
                throw new PrestaShopReponseNonAttendue("Réponse prestashop erronée : noeud 'prestashop' attendu, non trouvé", _WebClient, inputStream);

            if (!this.SkipToNextXmlElement(reader))
                throw new PrestaShopReponseNonAttendue("Réponse prestashop erronée : noeud de réponse introuvable", _WebClient, inputStream);
        }

        #endregion

        #endregion

        #region Les filtres
        /// <summary>
        /// Returns a new array holding the given filters plus deleted=0, leaving the input array
        /// untouched.
        /// </summary>
        internal static IFilter[] GetFiltersDeleted(IFilter[] filters = null, string filterName = "deleted")
        {
            List<IFilter> fltrs = new List<IFilter>();
            if (filters != null)
                fltrs.AddRange(filters);
            fltrs.Add(new FilterRange(filterName, "0"));
            return fltrs.ToArray();
        }

        /// <summary>
        /// Renvoie l'outil de filtration nécessaire pour ne récupérer que les données modifiées depuis D - <paramref name="maxDaysLength"/> et <paramref name="lastImport"/>
        /// </summary>
        /// <param name="lastImport">Date du dernier import reçu</param>
        /// <param name="filterName">Nom du champ à filtrer</param>
        /// <param name="maxDaysLength">Nombre de jours maximal de recul pour importation</param>
        /// <returns></returns>
        internal static IFilter[] GetFiltersDateUpdate(string lastImport, string filterName = "date_upd", int maxDaysLength = 360)
        {
            DateTime minimumDate;
            DateTime now = DateTime.UtcNow;
            minimumDate = now.AddDays(-maxDaysLength);

            DateTime tst;
            if (lastImport != null && lastImport != ""
            && DateTime.TryParse(lastImport, out tst)
            )
            {
                tst = tst.AddSeconds(1);
                if (tst > minimumDate)
                    minimumDate = tst;
            }

            return new IFilter[] { new DateFilterRange(filterName, minimumDate) };
        }

        /// <summary>
        /// Returns false in the shown code. Callers therefore send no sort parameter and save their
        /// cursor once after the whole listing, not after each record.
        /// </summary>
        public bool canServerSupportBigSort()
        {
            return false;
        }
        #endregion

        #region Catalogue

        /// <summary>
        /// Recherche l'ID de produit affilié à un modèle de fiche expertes, en fonction des fiches articles offertes
        /// </summary>
        /// <param name="no_modele"></param>
        /// <param name="no_articles"></param>
        /// <returns></returns>
        public string findNoProductForNoModele(long no_modele, params long[] no_articles)
        {
            // Looks up the shop product for a model according to CatalogMethod. Natural tries the
            // multi-reference exporter, then falls back to the one-reference exporter. Strict uses
            // the simple exporter. Unstrict takes the first article whose mapping is not null. "0"
            // and "" both mean none and become null; in Unstrict a "0" still ends the article
            // loop, so later articles are not tried.
            string productID = null;
            switch (Configuration._SpecificConfig.CatalogMethod)
            {
                case PrestaShopCatalogMethod.Natural:
                    productID = Modele_MultipleExporter.FindPrestaShopIDFor(no_modele);
                    if (productID == null || productID == "0" || productID == "")
                        productID = Modele_OneExporter.FindPrestaShopIDFor(no_modele);
                    break;

                case PrestaShopCatalogMethod.Strict:
                    productID = Modele_SimpleExporter.FindPrestaShopIDFor(no_modele);
                    break;

                case PrestaShopCatalogMethod.Unstrict:
                    if (no_articles != null)
                        foreach (long no_article in no_articles)
                        {
                            productID = Modele_ArticleExporter.FindPrestaShopIDFor(no_article);
                            if (productID != null)
                                break;
                        }
                    break;
            }

            if (productID == "0" || productID == "")
                return null;
            return productID;
        }

        /// <summary>
        /// Recherche les produits PrestaShop correspondant aux articles fournis (par référence fournisseur puis par code EAN)
        /// </summary>
        /// <param name="productsMap"></param>
        public void Map(MapPSProducts productsMap)
        {
            // Fills shop product and combination IDs for items not yet mapped. It searches by
            // supplier reference in product_suppliers for the configured supplier first. Then,
            // unless DontUseGENCODEToSync is set, it searches by ean13 on combinations and finally
            // on simple products. Items already mapped are left unchanged, and an empty map
            // returns at once.
            if (productsMap.Count == 0)
                return;

            using (_Ctx.Logs.Do("Recherche correspondance Article Polaris / Article PrestaShop"))
            {
                // Splits the work into batches. A new set opens when the current one holds more
                // than 100 articles, so sets hold up to 101. Example: 250 unmapped articles give
                // 101, 101 and 48. Mapped items are not added but can still open a set, which then
                // stays empty and is skipped.
                Queue<HashSet<long>> batches = new Queue<HashSet<long>>();
                HashSet<long> currentArticlesToDo = null;
                foreach (MapPSProductItem item in productsMap.Values)
                {
                    if (currentArticlesToDo == null || currentArticlesToDo.Count > 100)
                    {
                        currentArticlesToDo = new HashSet<long>();
                        batches.Enqueue(currentArticlesToDo);
                    }
                    if (item.PS_ProductID == null)
                        currentArticlesToDo.Add(item.P_NoArticle);
                }

                while (batches.Count > 0)
                {
                    currentArticlesToDo = batches.Dequeue();
                    if (currentArticlesToDo.Count > 0)
                    {
                        Dictionary<string, MapPSProductItem> productsByEAN = new Dictionary<string, MapPSProductItem>();
                        Dictionary<string, MapPSProductItem> productsByGENCODE = new Dictionary<string, MapPSProductItem>();

                        // Reads every code of each article in the batch. Type 0 codes are indexed
                        // for the supplier-reference search, other types for the ean13 search.
                        // When two articles share a code, the first row read keeps it.
                        _Ctx.SQLReader(string.Format(@"SELECT cco.type, TRIM(cco.code)::VARCHAR, a.no_article
                                                            FROM article AS a 
                                                            LEFT JOIN critcode AS cc ON (cc.no_critmod = a.no_critmod AND cc.no_libtaille = a.no_libtaille)
                                                            LEFT JOIN code AS cco ON (cco.no_code = cc.no_code)
                                                            WHERE a.no_article IN ({0})", StringSQL.GenerationIN((IEnumerable<long>)currentArticlesToDo)), delegate(SQLReaderResult result)
                        {
                            string code = result.DataReader.GetString(1);
                            if (code != null)
                                code = code.Trim();
                            long no_article = result.DataReader.GetInt64(2);
                            if (currentArticlesToDo.Contains(no_article))
                            {
                                if (result.DataReader.GetInt32(0) == 0)
                                {
                                    if (!productsByEAN.ContainsKey(code))
                                        productsByEAN.Add(code, productsMap[no_article]);
                                }
                                else if (!productsByGENCODE.ContainsKey(code))
                                    productsByGENCODE.Add(code, productsMap[no_article]);
                            }
                        });

                        // A match sets the product ID. When the shop gives a non-zero attribute it
                        // also sets the combination ID; a zero or empty attribute leaves a
                        // product-level mapping.
                        if (productsByEAN.Count > 0)
                        {
                            ReadValues("product_suppliers", "product_supplier", new string[] { "product_supplier_reference", "id_product", "id_product_attribute" }, delegate(Dictionary<string, string> values)
                            {
                                string reference = values["product_supplier_reference"];
                                if (productsByEAN.ContainsKey(reference))
                                {
                                    MapPSProductItem item = productsByEAN[reference];
                                    item.PS_ProductID = values["id_product"];
                                    if (values["id_product_attribute"] != null && values["id_product_attribute"] != "" && values["id_product_attribute"] != "0")
                                        item.PS_CombinationID = values["id_product_attribute"];
                                }
                            }, null, new IFilter[] { new FilterRange("id_supplier", Configuration.PrestaShopSupplierID), new FilterValues("product_supplier_reference", productsByEAN.Keys) });
                        }

                        // Codes whose article was already mapped by supplier reference are dropped
                        // before the ean13 searches, so those searches never override that
                        // mapping.
                        if ((Configuration._SpecificConfig.Options & PrestaShopSyncOptions.DontUseGENCODEToSync) == 0)
                        {
                            foreach (string code in new List<string>(productsByGENCODE.Keys))
                            {
                                if (productsByGENCODE[code].PS_ProductID != null)
                                    productsByGENCODE.Remove(code);
                            }

                            if (productsByGENCODE.Count > 0)
                            {
                                // Combinations are searched first, and each hit removes its code.
                                // The product search below therefore only sees codes still
                                // unmatched, and it accepts only products without a default
                                // combination.
                                ReadValues("combinations", "combination", new string[] { "ean13", "id", "id_product" }, delegate(Dictionary<string, string> values)
                                {
                                    string ean = values["ean13"];
                                    if (productsByGENCODE.ContainsKey(ean))
                                    {
                                        MapPSProductItem item = productsByGENCODE[ean];
                                        if (item.PS_ProductID == null)
                                        {
                                            item.PS_CombinationID = values["id"];
                                            item.PS_ProductID = values["id_product"];
                                        }
                                        productsByGENCODE.Remove(ean);
                                    }
                                }, null, new IFilter[] { new FilterValues("ean13", productsByGENCODE.Keys) });
                            }

                            if (productsByGENCODE.Count > 0)
                            {
                                ReadValues("products", "product", new string[] { "ean13", "quantity", "id", "id_default_combination" }, delegate(Dictionary<string, string> values)
                                {
                                    string defaultCombination = values["id_default_combination"];
                                    if (defaultCombination == null || defaultCombination == "")
                                    {
                                        string ean = values["ean13"];
                                        if (productsByGENCODE.ContainsKey(ean))
                                        {
                                            MapPSProductItem item = productsByGENCODE[ean];
                                            if (item.PS_ProductID == null)
                                                item.PS_ProductID = values["id"];
                                            productsByGENCODE.Remove(ean);
                                        }
                                    }
                                }, null, new IFilter[] { new FilterValues("ean13", productsByGENCODE.Keys) });
                            }
                        }
                    }
                }

                productsMap.InvalideCache();
            }
        }
        #endregion

        #region Mapping

        /// <summary>
        /// Forces a full resync of every resumable pass of this site. It blanks the stored value of
        /// each item in this map's categories whose name ends in _syncinfo. The promotion,
        /// unpublish and stock passes then restart from their default cursor, 2000-01-01 and 0. The
        /// update goes through the replicator, and ResetCache drops in-process copies so the next
        /// read does not return the old cursor.
        /// </summary>
        public void PlanResyncAll()
        {
            Instruction i = new InstructionUpdateWithCondition("mega_mappage_item", new Field[] { new Field("no_externe", "") }
                , string.Format("no_mega_mappage_category IN (SELECT no_mega_mappage_category FROM mega_mappage_category WHERE no_mega_mappage_map = {0} AND nom LIKE '%_syncinfo' )", Mappage.MappageID)
                , false);
            _Ctx.SendToReplicateur(i, RepCommon.Constantes.RepPriorities.Deboguage, RepCommon.Constantes.JobTypes.Mandatory); ;
            Mappage.ResetCache();
        }
        #endregion

        #region Synchronisation catalogues

        /// <summary>
        /// Exports the catalogue under lock slot 1, giving up with a warning when another export
        /// holds it. Order: brands, categories, extended infos, levels, sizes, tags, models, then
        /// articles. resyncAll reaches every exporter except brands, which never resync all, and
        /// tags, which always do.
        /// </summary>
        public void SyncProducts(bool resyncAll = false)
        {
            object syncObj = _ObjsSync[1];
            if (!Monitor.TryEnter(syncObj, 1000))
            {
                _Ctx.Logs.Warning(LoadPack.Translate("L'exportation du catalogue est annulée car une autre est déjà en cours"));
                return;
            }
            try
            {
                PrestaShopXmlConfig configXml = Configuration._SpecificConfig;

                MarqueExporter.SyncChanges(false, false);
                if ((Configuration._SpecificConfig.Options & PrestaShopSyncOptions.SyncCategories) > 0)
                {
                    // A CategoryIndex from 1 to 4 selects the single configurable category
                    // exporter. Any other value runs the rayon, family and RFS exporters.
                    if (configXml.CategoryIndex > 0 && configXml.CategoryIndex < 5)
                        CategorieNoExporter.SyncChanges(false, resyncAll);
                    else
                    {
                        CategorieRayonExporter.SyncChanges(false, resyncAll);
                        CategorieFamilleExporter.SyncChanges(false, resyncAll);
                        CategorieRFSExporter.SyncChanges(false, resyncAll);
                    }
                }

                if (InformationsEtendues != null)
                {
                    InformationsEtendues.SyncChanges(true, resyncAll);
                    CollectionExporter.SyncChanges(false, resyncAll);
                    SaisonExporter.SyncChanges(false, resyncAll);
                    RFSExporter.SyncChanges(false, resyncAll);
                }

                // SyncDirectNiveauJumeleToProduct replaces the four level exporters with the
                // combined one.
                if ((Configuration._SpecificConfig.Options & PrestaShopSyncOptions.SyncDirectNiveauJumeleToProduct) > 0)
                    NiveauJumele.SyncChanges(false, resyncAll);
                else
                    for (int ni = 0; ni < NiveauExporter.Length; ni++)
                        NiveauExporter[ni].SyncChanges(true, resyncAll);

                TailleExporter.SyncChanges(false, resyncAll);
                if ((Configuration._SpecificConfig.Options & PrestaShopSyncOptions.SynchroniseTags) > 0)
                    TagExporter.SyncChanges(false, true);

                // Model export follows CatalogMethod. Natural runs the multi-reference pass before
                // the one-reference pass.
                switch (Configuration._SpecificConfig.CatalogMethod)
                {
                    case PrestaShopCatalogMethod.Natural:
                        Modele_MultipleExporter.SyncChanges(false, resyncAll);
                        Modele_OneExporter.SyncChanges(true, resyncAll);
                        break;
                    case PrestaShopCatalogMethod.Strict:
                        Modele_SimpleExporter.SyncChanges(false, resyncAll);
                        break;
                    case PrestaShopCatalogMethod.Unstrict:
                        Modele_ArticleExporter.SyncChanges(true, resyncAll);
                        break;
                }

                // Articles get their own pass for Natural and Strict only.
                if (Configuration._SpecificConfig.CatalogMethod != PrestaShopCatalogMethod.Unstrict)
                {
                    ArticleExporter.InitPhotoCache(); // Trigger l'initialisation du cache des photos pour sinon arrêter la synchronisation des articles
                    ArticleExporter.SyncChanges(true, resyncAll);
                }
            }
            finally
            {
                Monitor.Exit(syncObj);
            }
        }


        #region Gestion des variables complémentaires par mappage
        /// <summary>
        /// Category holding the import cursors. The overload below reads one slot and returns
        /// defaultValue when nothing is stored.
        /// </summary>
        MegaMappageCategory __GetGlobalVar()
        {
            return Mappage.GetCategory(_Ctx, "globalVar");
        }
        string __GetGlobalVar(long no_globalVar, string defaultValue = null)
        {
            string ret = __GetGlobalVar().Interne2Externe(_Ctx, no_globalVar);
            if (ret == null) return defaultValue;
            return ret;
        }
        #endregion


        #region Sync clients / adresses

        /// <summary>
        /// Per-instance lock. Concurrent imports on the same instance wait for each other instead
        /// of being skipped. Two instances for the same URL do not share this lock.
        /// </summary>
        object _ImportCustomerSyncObj = new object();

        /// <summary>
        /// Imports shop customers changed since the stored cursor, or all of them when deepImport
        /// is set. Each customer is matched by existing mapping or by e-mail, sent to the member
        /// import request, and mapped when new. The cursor is the largest SyncMark seen, saved once
        /// after the listing and only if at least one customer was imported. If an exception ends
        /// the listing, nothing is saved and the same window is read again next time.
        /// </summary>
        public void ImportCustomers(bool deepImport = false)
        {
            lock (_ImportCustomerSyncObj)
            {
             string lastImport = __GetGlobalVar(_GLOBAL_VAR_IMPORT_CLIENT, "");
                IFilter[] filters = deepImport ? null : GetFiltersDateUpdate(lastImport, "date_upd");
                using (lastImport == null || lastImport == "" ?
                    _Ctx.Logs.Do("Revue de tous les clients pour importation") :
                    _Ctx.Logs.Do("Importation des clients depuis le {0}", lastImport))
                {
                    bool canServerSupportBigSort = this.canServerSupportBigSort();
                    string lastSavedImportDate = null;
                    MegaMappageCategory mappageClient = Mappage.GetCategory(_Ctx, "clients");
                    Customer client = new Customer(this);
                    client.ForEach(delegate()
                    {
                        _Ctx.Logs.DoStep(client.Email.Value);

                        // The cursor follows the largest SyncMark by string comparison. It moves
                        // for every customer read, including the ones skipped below.
                        if (string.Compare(client.SyncMark.Value, lastImport) > 0)
                        {
                            lastImport = client.SyncMark.Value;
                        }

                        string recMail = client.Email.Value.Trim().ToLower();

                        // Inactive customers, and customers without an e-mail or a last name, are
                        // not imported.
                        if (client.Active.Value && recMail != "" && client.LastName.Value != "")
                        {

                            long existingNo = mappageClient.Externe2Interne(_Ctx, client.ID);

                            // With no mapping, an existing member is looked up by e-mail. Rows
                            // arrive in ascending member order and each one overwrites existingNo,
                            // so the highest matching number is kept.
                            if (existingNo == 0)
                            {
                                _Ctx.SQLReader(String.Format("SELECT no_membre FROM membre WHERE mail = '{0}' OR LOWER(TRIM(mail)) = '{0}' ORDER BY no_membre ASC", FormatString.SqlEscape(recMail)), delegate (RepGestionSQL.SQLReaderResult result)
                    {
                        existingNo = result.DataReader.GetInt64(0);
                    });
                                if (existingNo != 0)
                                {
                                    mappageClient.Set(_Ctx, existingNo, client.ID);
                                }
                            }
                            else
                            {
                                // A mapping to a member that no longer exists locally is deleted,
                                // and the customer is imported as new.
                                bool exists = false;
                                _Ctx.SQLReader(String.Format("SELECT no_membre FROM membre WHERE no_membre = '{0}'", existingNo), delegate (RepGestionSQL.SQLReaderResult result)
                    {
                        exists = true;
                    });
                                if (!exists)
                                {
                                    mappageClient.Delete(_Ctx, existingNo);
                                    existingNo = 0;
                                }
                            }

                            if (existingNo != 0)
                                _Ctx.Logs.Info(string.Format("Importation des mises à jour du client Prestashop #{0} - {1} (Client Polaris #{2})", client.ID, recMail, existingNo));
                            else
                                _Ctx.Logs.Info(string.Format("Importation du client Prestashop #{0} - {1}", client.ID, recMail));

                            sydaZo.Importation.Requests.SOAPRequestMembre request = new sydaZo.Importation.Requests.SOAPRequestMembre();
                            request.IsFromPush = true;
                            request.IdSite = Configuration.NoSite.ToString();

                            if (existingNo != 0)
                                request.NoMembre = existingNo.ToString();

                            request.Nom = client.LastName.Value;
                            request.Prenom = client.FirstName.Value;

                            request.Mail = recMail;
                            request.OldMail = recMail;
                            // GenderID "2" maps to the female title and sex. Any other value,
                            // including empty, maps to the male ones.
                            switch (client.GenderID.Value)
                            {
                                case "2":
                                    request.Ident = "Mme";
                                    request.Sexe = RepCommon.Sexe.Madame;
                                    break;
                                default:
                                    request.Ident = "M";
                                    request.Sexe = RepCommon.Sexe.Monsieur;
                                    break;
                            }

                            request.Newsletter = client.Newsletter.Value;

                            string noretour = request.Process(_Ctx, new StringBuilder());

                            // Only a customer imported as new is mapped to the returned member
                            // number; updates keep their existing mapping.
                            if (noretour != null && noretour != ""
                            && existingNo == 0)
                                mappageClient.Set(_Ctx, Convert.ToInt64(noretour), client.ID);

                            // With canServerSupportBigSort false, this only records that something
                            // was imported; the cursor itself is written after the loop.
                            if (lastSavedImportDate == null) lastSavedImportDate = lastImport;
                            if (canServerSupportBigSort)
                            {
                                if (lastSavedImportDate != lastImport)
                                {
                                    __GetGlobalVar().Set(_Ctx, _GLOBAL_VAR_IMPORT_CLIENT, lastImport);
                                    lastSavedImportDate = lastImport;
                                }
                            }
                            else
                            {
                                lastSavedImportDate = lastImport;
                            }
                        }
                    }, filters, canServerSupportBigSort ? "date_upd_ASC" : null);

                    if (lastSavedImportDate != null)
                        __GetGlobalVar().Set(_Ctx, _GLOBAL_VAR_IMPORT_CLIENT, lastImport);

                }
            }
        }


        #endregion

        #region Sync adresses

        /// <summary>
        /// Imports shop addresses changed since the address cursor, or all of them with deepImport,
        /// skipping deleted ones. Each address needs a mapped country and a mapped customer. If
        /// either is missing, countries are exported once or customers imported once per call, then
        /// the lookup is retried. Matching, import and cursor saving follow the same scheme as
        /// ImportCustomers.
        /// </summary>
        protected void ImportAddresses(bool deepImport = false)
        {
            string lastImport = __GetGlobalVar(_GLOBAL_VAR_IMPORT_ADRESSE, "");
            IFilter[] filters = deepImport ? null : GetFiltersDateUpdate(lastImport, "date_upd");
            using (lastImport == null || lastImport == "" ?
                _Ctx.Logs.Do("Revue de toutes les adresses pour importation") :
                _Ctx.Logs.Do("Importation des adresses depuis le {0}", lastImport))
            {
                filters = GetFiltersDeleted(filters);
                string lastSavedImportDate = null;
                bool paysImported = false;
                bool clientImported = false;
                MegaMappageCategory mappageAdresse = Mappage.GetCategory(_Ctx, "adresses");
                MegaMappageCategory mappagePays = Mappage.GetCategory(_Ctx, "pays");
                MegaMappageCategory mappageClient = Mappage.GetCategory(_Ctx, "clients");
                bool canServerSupportBigSort = this.canServerSupportBigSort();
                Address adresse = new Address(this);
                adresse.ForEach(delegate()
                {
                    _Ctx.Logs.DoStep("PS #" + adresse.ID);

                    if (string.Compare(adresse.SyncMark.Value, lastImport) > 0)
                    {
                        lastImport = adresse.SyncMark.Value;
                    }

                    long no_membre = 0;

                    long pays = mappagePays.Externe2Interne(_Ctx, adresse.CountryID.Value);

                    // The country export runs at most once per call, triggered by the first
                    // unmapped country. Any further unknown country is then skipped.
                    if (pays == 0 && !paysImported)
                    {
                        PaysExporter.SyncChanges(false, true);
                        paysImported = true;
                        pays = mappagePays.Externe2Interne(_Ctx, adresse.CountryID.Value);
                    }

                    if (pays != 0)
                    {
                        #region Recherche client
                        no_membre = mappageClient.Externe2Interne(_Ctx, adresse.CustomerID.Value);
                        // Customers likewise get one ImportCustomers call per run. That call waits
                        // on the customer lock if another import holds it.
                        if (no_membre == 0 && !clientImported)
                        {
                            clientImported = true;
                            ImportCustomers(false);
                            no_membre = mappageClient.Externe2Interne(_Ctx, adresse.CustomerID.Value);
                            if (no_membre == 0)
                            {
                                no_membre = mappageClient.Externe2Interne(_Ctx, adresse.CustomerID.Value);
                            }
                        }
                        #endregion
                    }

                    if (pays != 0
                        && no_membre != 0
                        )
                    {
                        long existingNo = mappageAdresse.Externe2Interne(_Ctx, adresse.ID);

                        // An unmapped address is matched against the member's own addresses and
                        // its client family's addresses. The match uses lowercased street,
                        // postcode and city plus the country, and the last matching row wins.
                        if (existingNo == 0)
                        {
                            _Ctx.SQLReader(String.Format(@"
                                                    SELECT no_adresses
                                                    FROM adresses
                                                    WHERE
                                                      (no_membre = {0} OR no_adresses IN (SELECT fc.no_adresses FROM membre AS m LEFT JOIN familleclient AS fc ON (fc.no_familleclient = m.no_familleclient) WHERE m.no_membre = {0}))
                                                      AND adresse1 = '{1}' AND code_postal = '{2}' AND ville = '{3}' AND no_pays = '{4}'",
                                                                no_membre,
                                                                FormatString.SqlEscape(adresse.Address1.Value.ToLower()),
                                                                FormatString.SqlEscape(adresse.PostCode.Value.ToLower()),
                                                                FormatString.SqlEscape(adresse.City.Value.ToLower()),
                                                                pays),
                                                                delegate (RepGestionSQL.SQLReaderResult result)
                                                                {
                                                                    existingNo = result.DataReader.GetInt64(0);
                                                                });
                            if (existingNo != 0)
                            {
                                mappageAdresse.Set(_Ctx, existingNo, adresse.ID);
                            }
                        }

                        _Ctx.Logs.Info(string.Format("Importation de l'adresse #{0} - {1}", adresse.ID, adresse.Alias.Value));
                        sydaZo.Importation.Requests.SOAPRequestAddress soap = new sydaZo.Importation.Requests.SOAPRequestAddress();
                        soap.IsFromPush = true;
                        soap.IdSite = Configuration.NoSite.ToString();
                        if (existingNo != 0)
                            soap.NoAdresse = existingNo.ToString();
                        // Text fields are sent lowercased. The company name is sent only when it
                        // is not empty.
                        if (adresse.Company.Value != "")
                            soap.RaisonSociale = adresse.Company.Value.ToLower();
                        soap.Adresse1 = adresse.Address1.Value.ToLower();
                        soap.Adresse2 = adresse.Address2.Value.ToLower();
                        soap.Adresse3 = "";
                        soap.CodePostal = adresse.PostCode.Value.ToLower();
                        soap.Ville = adresse.City.Value.ToLower();
                        soap.Tel = adresse.Phone.Value.ToLower();
                        soap.NoPays = pays.ToString();
                        soap.Libelle = adresse.Alias.Value.ToLower();
                        soap.NoMembre = no_membre.ToString();

                        string noretour = soap.Process(_Ctx, new StringBuilder());

                        if (noretour != null && noretour != ""
                        && existingNo == 0)
                            mappageAdresse.Set(_Ctx, Convert.ToInt64(noretour), adresse.ID);

                        if (lastSavedImportDate == null) lastSavedImportDate = lastImport;
                        if (canServerSupportBigSort)
                        {
                            if (lastSavedImportDate != lastImport)
                            {
                                __GetGlobalVar().Set(_Ctx, _GLOBAL_VAR_IMPORT_ADRESSE, lastImport);
                                lastSavedImportDate = lastImport;
                            }
                        }
                        else
                        {
                            lastSavedImportDate = lastImport;
                        }
                    }
                }, filters, canServerSupportBigSort ? "date_upd_ASC" : null);

                if (lastSavedImportDate != null)
                    __GetGlobalVar().Set(_Ctx, _GLOBAL_VAR_IMPORT_ADRESSE, lastImport);

            }
        }

        #endregion


        #endregion

        #region Importation des ventes

        /// <summary>
        /// Rounds to cents with Math.Round's default banker's rounding: 2.345 gives 2.34 and 2.355
        /// gives 2.36.
        /// </summary>
        private decimal _Arrondi(decimal prix)
        {
            return Math.Round(prix, 2);
        }

        /// <summary>
        /// Turns a null reference into "" and trims all others, so codes compare the same way on
        /// both sides.
        /// </summary>
        internal string _AssureCleanRef(string value)
        {
            if (value == null)
                return "";
            return value.Trim();
        }

        /// <summary>
        /// Applique les prix et la taxe sur la ligne de vente, renvoie l'écart de prix dû à la détaxe
        /// </summary>
        private decimal DealWithTaxes(TDetVte detailVte, decimal tvaNormale, decimal tvaPrestaShop, decimal pvuttc, decimal pvttc)
        {
            // Both tax arguments are multipliers such as 1.2. When the shop applied no tax
            // (tvaPrestaShop is 1), the line is grossed up with the local normal rate, taxed at
            // it, and the added amount is returned. Example: unit 10, total 20 and normal rate 1.2
            // give PV 12, PVT 24 and a return of 4. Otherwise prices and the shop rate are kept
            // and 0 is returned. ImportIntoVte books the sum of these returns as a separate
            // "detaxe" payment.
            if (tvaPrestaShop == 1)
            {
                detailVte.PV = _Arrondi(pvuttc * tvaNormale);
                detailVte.PVT = _Arrondi(pvttc * tvaNormale);
                detailVte.Taxe1 = tvaNormale;
            }
            else
            {
                detailVte.PV = pvuttc;
                detailVte.PVT = pvttc;
                detailVte.Taxe1 = tvaPrestaShop;
            }
            detailVte.Taxe2 = 1;
            return detailVte.PVT - pvttc;
        }

        /// <summary>
        /// Turns one shop order into a local sale. It skips orders already marked imported or
        /// already present. It finds or creates the day's sales header for the reference store and
        /// register, then builds the lines, shipping, wrapping, payments and a balancing entry.
        /// Everything is sent to the replicator, and the order may then be moved to the imported
        /// state. orderDate comes from the order history, not from the order record.
        /// </summary>
        private void ImportIntoVte(Order order, DateTime orderDate)
        {
            // The imported state counts as configured only when it is not null, not empty and not
            // "0".
            bool markImported = Configuration._SpecificConfig.ImportedOrderState != null
                && Configuration._SpecificConfig.ImportedOrderState != ""
                && Configuration._SpecificConfig.ImportedOrderState != "0";
            if (markImported && order.CurrentState.Value.ToString() == Configuration._SpecificConfig.ImportedOrderState)
                return;

            // This label is the duplicate key. A sale line with the same text, dated on or after
            // the order's creation date, blocks a second import. GetReservedStock cuts the order
            // ID back out of this same text.
            string libelle = string.Format("Commande PrestaShop {0} n°{1}", Configuration.CodedNoSite, order.ID);

            bool okToImport = true;
            _Ctx.SQLReader(string.Format("SELECT l.no_ligvte FROM ligvte AS l LEFT JOIN entvte AS e ON (e.no_entvte = l.no_entvte) WHERE e.date_vte >= '{1}' AND l.libelle = '{0}'", FormatString.SqlEscape(libelle), StringSQL.FormatSQLDate(order.DateAdd.Value)), delegate(SQLReaderResult result)
            {
                okToImport = false;
            });
            if (!okToImport)
                return;

            _Ctx.Logs.Info(string.Format("Importation de la commande #{0} du {1} en date du {2}", order.ID, order.DateAdd.Value.ToShortDateString(), orderDate.ToShortDateString()));

            Instruction entVteInstruction = null;
            decimal detaxe = 0;
            SQLDirectReader doVte;
            TModReg new_reg;

            TLigVte debit = new TLigVte(
                new TLigVte.TInfoEntete(orderDate, Configuration.NoMagasinRef.ToString(), Configuration.CodeCaisse, Configuration.CodeMagasinRef, Configuration.NoVendeur.ToString()),
                new TLigVte.TOptionMaj(_Ctx.UserParam.GetBool("ParamsMajVenteAuto"), _Ctx.UserParam.GetBool("ParamsMajNegatif"), _Ctx.UserParam.GetBool("ParamsRbRemise"), _Ctx.UserParam.GetDateTime("ParamsRbRemiseDate"), _Ctx.UserParam.GetInt32("ParamTailleDecimal")));
            debit.No_EntVte = null;
            // Looks for the sales header of the store, register and order date. When none exists,
            // a header creation instruction is prepared, and the sale instructions are nested
            // inside it further down.
            _Ctx.SQLReader(string.Format("SELECT no_entvte FROM entvte WHERE no_magasin = '{0}' AND caisse = '{1}' AND date_vte = '{2}'", Configuration.NoMagasinRef, FormatString.SqlEscape(Configuration.CodeCaisse.ToString()), StringSQL.FormatSQLDate(orderDate)), delegate(SQLReaderResult result)
            {
                debit.No_EntVte = result.DataReader.GetString(0);
            });
            if (debit.No_EntVte == null)
                entVteInstruction = GestionBase.Add.EntVte(orderDate, Configuration.NoMagasinRef.ToString(), Configuration.CodeCaisse, "", new List<GestionBase.ChampsFondCaisse>());

            debit.Libelle = libelle;
            debit.VenteInternet = true;
            debit.DebitEnAttente = false;

            #region Client et vendeur
            InfosClient clientInfos = null;
            // The customer comes from the clients mapping. An unmapped customer leaves clientInfos
            // null, and the sale then carries no loyalty card.
            long no_membre = Mappage.GetCategory(_Ctx, "clients").Externe2Interne(_Ctx, order.CustomerID.Value);
            if (no_membre != 0)
                clientInfos = InfosClient.CreateFromNo(_Ctx.ProgressTraitment, _Ctx.Pool, no_membre.ToString());

            doVte = new SQLDirectReader(_Ctx.Pool);
            // The configured salesperson must exist locally; otherwise the import of this order
            // throws.
            doVte.RawTraitement += delegate(SQLDirectReader reader)
            {
                LVendeur vendeur = LVendeur.CreateOnVendeur(Configuration.NoVendeur.ToString(), reader);
                if (((TClassWrite)vendeur).No_Interne == "")
                    throw new LException("Vendeur non trouvé !");
                debit.SetVendeur(vendeur);
            };
            doVte.Execute();

            if ((object)clientInfos != null)
            {
                LCarte carte = clientInfos.SelectCarteFidelite(_Ctx, Configuration.NoMagasinRef.ToString(), Configuration.NoTypeCarte.ToString());
                debit.SetCarte(carte);
            }
            #endregion

            #region Lignes de la commande
            decimal totalTTC = 0;
            OrderDetail detail = new OrderDetail(this);
            detail.ForEach(delegate()
            {
                TDetVte newDetVte = new TDetVte();
                ((TClassWrites<TDetVte>)debit.DetVtes).Add(newDetVte);
                string no_critmod = null;
                string no_libtaille = null;
                decimal taxeNormale = 0;
                int eantype = -1;
                string code_found = null;

                // Looks the line up by supplier reference as a type 0 code, or by EAN13 as a type
                // 1 code, restricted to real sizes. Rows keep overwriting until a type 0 row has
                // been read, so a reference match always wins over an EAN13 match. The last column
                // is the local normal tax rate for the model's tax group and the reference
                // country, turned into a multiplier: 0.2 gives 1.2.
                _Ctx.SQLReader(string.Format(@"SELECT c.type, c.code, cc.no_critmod, cc.no_libtaille,
                                            (SELECT tt.taux FROM tauxtaxe AS tt LEFT JOIN taxe AS t ON (t.no_taxe = tt.no_taxe AND t.ordre = 1 AND t.quarantaine = 0) WHERE NOW() >= tt.date_debut AND NOW() < tt.date_fin AND t.no_pays = {2} AND t.no_groupe_taxe = m.no_groupe_taxe)
                                            FROM code AS c
                                            LEFT JOIN critcode AS cc ON (cc.no_code = c.no_code)
                                            LEFT JOIN libtaille AS lt USING(no_libtaille)
                                            LEFT JOIN critmod AS cr ON (cr.no_critmod = cc.no_critmod)
                                            LEFT JOIN modele AS m ON (m.no_modele = cr.no_modele)
                                            WHERE ((c.type = 0 AND c.code = '{0}') OR (c.type = 1 AND c.code = '{1}')) AND cc.no_critmod IS NOT NULL AND cc.no_libtaille IS NOT NULL AND lt.libelle <> '.' AND lt.libelle <> ''",
                    FormatString.SqlEscape(_AssureCleanRef(detail.ProductSupplierReference.Value)),
                    FormatString.SqlEscape(_AssureCleanRef(detail.CodeEAN.Value)),
                    Configuration.NoPaysMagRef), delegate(SQLReaderResult result)
                {
                    if (eantype != 0)
                    {
                        eantype = result.DataReader.GetInt16(0);
                        code_found = _AssureCleanRef(result.DataReader.GetString(1));
                        no_critmod = result.DataReader.GetString(2);
                        no_libtaille = result.DataReader.GetString(3);
                        taxeNormale = 1 + result.DataReader.GetDecimal(4);
                    }
                });

                SQLDirectReader articleReader = new SQLDirectReader(_Ctx.Pool);
                articleReader.RawTraitement += delegate(SQLDirectReader reader)
                {
                    // A found article is sold as itself. Otherwise the line falls back to the
                    // configured miscellaneous sub-family and takes its tax rate.
                    if (no_critmod != null && no_libtaille != null)
                    {
                        newDetVte.SetArticle((LArticle)TarificationArticle.CreateOnArticle(no_critmod, no_libtaille, Configuration.NoMagasinRef.ToString(), DateTime.Now, reader));
                        newDetVte.Code = code_found;
                        newDetVte.No_Critmod = no_critmod;
                    }
                    else
                    {
                        newDetVte.SetSousFamille(VSous_Famille.CreateToSousFamille(Configuration.RFS_Divers.No.ToString(), Configuration.NoPaysMagRef.ToString(), orderDate, reader));
                        taxeNormale = Configuration.RFS_Divers.TauxTaxe;
                    }
                };
                articleReader.Execute();

                newDetVte.QT_Vte = detail.ProductQty.Value;
                decimal tauxPrestaShop = 1;
                // Before 1.5, the line gives a net unit price, a tax percent and reductions.
                // Example: price 10 and tax 20 give rate 1.2 and unit 12. A 10 % reduction adds
                // 1.2 to any fixed reduction amount. With quantity 2 the total is 2 × round(12 −
                // 1.2) = 21.60.
                if (_Version < Version15)
                {
                    tauxPrestaShop = 1 + detail.TauxTaxes.Value / 100;
                    decimal pvuttc = detail.ProductPrice.Value * tauxPrestaShop;
                    decimal reduction = 0;
                    if (detail.ReductionAmount.Value != 0)
                        reduction += detail.ReductionAmount.Value;
                    if (detail.ReductionPercent.Value != 0)
                        reduction += pvuttc * detail.ReductionPercent.Value / 100;
                    detaxe += DealWithTaxes(newDetVte, taxeNormale, tauxPrestaShop, Math.Round(pvuttc, 2), detail.ProductQty.Value * Math.Round(pvuttc - reduction, 2));
                }
                else
                {
                    // From 1.5 on, the rate comes from the line's first tax ID, or stays 1 when
                    // the line has none. The total including tax is taken as the shop gives it.
                    if (detail.Associations.TaxesID.Count > 0)
                        tauxPrestaShop = 1 + GetTauxTaxeWithID(detail.Associations.TaxesID[0]);
                    detaxe += DealWithTaxes(newDetVte, taxeNormale, tauxPrestaShop, detail.ProductPrice.Value * tauxPrestaShop, detail.PVTTTC.Value);
                }

                newDetVte.No_Vendeur = Configuration.NoVendeur.ToString();
                newDetVte.TypeVente = default(TTypeVente);
                newDetVte.Heure = orderDate;
                newDetVte.No_LigVte = ((TClassWrite)debit).No_Interne;
                // totalTTC adds up line totals after DealWithTaxes; the payments are balanced
                // against this sum.
                totalTTC += newDetVte.PVT;
            }, new IFilter[] { new FilterRange("id_order", order.ID) });
            #endregion

            #region Frais de port
            // Shipping is booked under the shipping sub-family at its shop amount and the order's
            // shipping tax rate. It does not go through DealWithTaxes, so it adds nothing to the
            // detaxe amount.
            if (order.TotalShipping.Value != 0)
            {
                TDetVte detVte = new TDetVte();
                ((TClassWrites<TDetVte>)debit.DetVtes).Add(detVte);
                doVte = new SQLDirectReader(_Ctx.Pool);
                doVte.RawTraitement += delegate(SQLDirectReader reader)
                {
                    detVte.SetSousFamille(VSous_Famille.CreateToSousFamille(Configuration.RFS_FraisDePort.No.ToString(), Configuration.NoPaysMagRef.ToString(), orderDate, reader));
                };
                doVte.Execute();
                detVte.QT_Vte = 1;
                detVte.PV = order.TotalShipping.Value;
                detVte.PVT = order.TotalShipping.Value;
                detVte.Taxe1 = 1 + order.ShipTauxTaxe.Value / 100;
                detVte.Taxe2 = 1;
                detVte.PAMP = detVte.PVS;
                detVte.No_Vendeur = Configuration.NoVendeur.ToString();
                detVte.TypeVente = default(TTypeVente);
                detVte.Heure = orderDate;
                detVte.No_LigVte = ((TClassWrite)debit).No_Interne;
                totalTTC += detVte.PVT;
            }
            #endregion

            #region Emballage
            // Wrapping goes through DealWithTaxes, with the wrapping sub-family's rate as normal
            // rate and the shipping tax as shop rate.
            if (order.TotalWrapping.Value != 0)
            {
                TDetVte detVte = new TDetVte();
                ((TClassWrites<TDetVte>)debit.DetVtes).Add(detVte);
                doVte = new SQLDirectReader(_Ctx.Pool);
                doVte.RawTraitement += delegate(SQLDirectReader reader)
                {
                    detVte.SetSousFamille(VSous_Famille.CreateToSousFamille(Configuration.RFS_Emballage.No.ToString(), Configuration.NoPaysMagRef.ToString(), orderDate, reader));
                };
                doVte.Execute();
                detVte.QT_Vte = 1;
                detaxe += DealWithTaxes(detVte, Configuration.RFS_Emballage.TauxTaxe, 1 + order.ShipTauxTaxe.Value / 100, order.TotalWrapping.Value, order.TotalWrapping.Value);
                detVte.PAMP = detVte.PVS;
                detVte.No_Vendeur = Configuration.NoVendeur.ToString();
                detVte.TypeVente = default(TTypeVente);
                detVte.Heure = orderDate;
                detVte.No_LigVte = ((TClassWrite)debit).No_Interne;
                totalTTC += detVte.PVT;
            }
            #endregion

            #region Règlements
            // Payments are the detaxe amount, the amount paid, and discounts booked as a voucher
            // payment, all dated on the invoice date.
            decimal totalRegle = 0;
            DateTime date_regl = order.InvoiceDate.Value;

            if (detaxe != 0)
            {
                new_reg = new TModReg();
                new_reg.No_LigVte = ((TClassWrite)debit).No_Interne;
                new_reg.Date_Reg = date_regl;
                new_reg.Rg = detaxe;
                new_reg.ValeurDevise = 0;
                new_reg.TransacId = "";
                doVte = new SQLDirectReader(_Ctx.Pool);
                doVte.RawTraitement += delegate(SQLDirectReader reader)
                {
                    new_reg.SetReglement(TReglement.CreateOnReglement(Configuration.GetNoReglementFor(_Ctx, "detaxe", true, true).ToString(), date_regl, reader));
                };
                doVte.Execute();
                ((TClassWrites<TModReg>)debit.ModRegs).Add(new_reg);
                totalRegle += detaxe;
            }

            decimal totalPaid = order.TotalPaid.Value;
            long no_typeref = Configuration.GetNoReglementFor(_Ctx, order.Payment.Value, false, false);
            // An unknown payment module name is logged, then booked through the substitute mode
            // returned by the second lookup.
            if (no_typeref == 0)
            {
                _Ctx.Logs.Warning(string.Format("Règlement PrestaShop type '{0}' inconnu, utilisation du mode RG en substitut.", order.Payment.Value));
                no_typeref = Configuration.GetNoReglementFor(_Ctx, order.Payment.Value, true, false);
            }

            new_reg = new TModReg();
            new_reg.No_LigVte = ((TClassWrite)debit).No_Interne;
            new_reg.Date_Reg = date_regl;
            new_reg.Rg = totalPaid;
            new_reg.ValeurDevise = 0;
            new_reg.TransacId = "";
            doVte = new SQLDirectReader(_Ctx.Pool);
            doVte.RawTraitement += delegate(SQLDirectReader reader)
            {
                new_reg.SetReglement(TReglement.CreateOnReglement(no_typeref.ToString(), date_regl, reader));
            };
            doVte.Execute();
            totalRegle += totalPaid;
            ((TClassWrites<TModReg>)debit.ModRegs).Add(new_reg);

            if (order.TotalDiscounts.Value != 0)
            {
                new_reg = new TModReg();
                new_reg.No_LigVte = ((TClassWrite)debit).No_Interne;
                new_reg.Date_Reg = date_regl;
                new_reg.Rg = order.TotalDiscounts.Value;
                new_reg.ValeurDevise = 0;
                new_reg.TransacId = "";
                doVte = new SQLDirectReader(_Ctx.Pool);
                doVte.RawTraitement += delegate(SQLDirectReader reader)
                {
                    new_reg.SetReglement(TReglement.CreateOnReglement(Configuration.GetNoReglementFor(_Ctx, "voucher", true, false).ToString(), date_regl, reader));
                };
                doVte.Execute();
                totalRegle += order.TotalDiscounts.Value;
                ((TClassWrites<TModReg>)debit.ModRegs).Add(new_reg);
            }
            #endregion

            #region Equilibrage
            // Both sides are rounded to cents before comparing. Example: lines of 50.00 against
            // payments of 45.00 add a 5.00 payment of the till-discount kind. Lines of 50.00
            // against payments of 52.00 add a 2.00 miscellaneous line taxed at the shipping rate.
            totalTTC = _Arrondi(totalTTC);
            totalRegle = _Arrondi(totalRegle);
            if (totalTTC != totalRegle)
            {
                if (totalRegle < totalTTC)
                {
                    new_reg = new TModReg();
                    new_reg.No_LigVte = ((TClassWrite)debit).No_Interne;
                    new_reg.Date_Reg = date_regl;
                    new_reg.Rg = totalTTC - totalRegle;
                    new_reg.ValeurDevise = 0;
                    new_reg.TransacId = "";
                    doVte = new SQLDirectReader(_Ctx.Pool);
                    doVte.RawTraitement += delegate(SQLDirectReader reader)
                    {
                        new_reg.SetReglement(TReglement.CreateOnReglement(Configuration.GetNoReglementFor(_Ctx, "remise_caisse", true, true).ToString(), date_regl, reader));
                    };
                    doVte.Execute();
                    ((TClassWrites<TModReg>)debit.ModRegs).Add(new_reg);
                }
                else
                {
                    TDetVte detVte = new TDetVte();
                    ((TClassWrites<TDetVte>)debit.DetVtes).Add(detVte);
                    doVte = new SQLDirectReader(_Ctx.Pool);
                    doVte.RawTraitement += delegate(SQLDirectReader reader)
                    {
                        detVte.SetSousFamille(VSous_Famille.CreateToSousFamille(Configuration.RFS_Divers.No.ToString(), Configuration.NoPaysMagRef.ToString(), orderDate, reader));
                    };
                    doVte.Execute();
                    detVte.QT_Vte = 1;
                    detVte.PV = totalRegle - totalTTC;
                    detVte.PVS = detVte.PV;
                    detVte.PAMP = detVte.PV;
                    detVte.No_Vendeur = Configuration.NoVendeur.ToString();
                    detVte.TypeVente = default(TTypeVente);
                    detVte.Heure = orderDate;
                    detVte.Taxe1 = 1 + order.ShipTauxTaxe.Value / 100;
                    detVte.Taxe2 = 1;
                    detVte.No_LigVte = ((TClassWrite)debit).No_Interne;
                    totalTTC += detVte.PVT;
                }
            }
            #endregion

            // Loyalty card checks run with the current time, not the order date.
            DateTime controlDate = DateTime.Now;
            debit.ListeControleCarte(_Ctx.ProgressTraitment, _Ctx.Pool, _Ctx.UserParam, debit.Carte, Configuration.NoMagasinRef.ToString(), controlDate);

            Instructions instructions;
            // When a header is being created, the sale is nested inside its instruction so both
            // are sent as one. Otherwise the sale is sent alone. The job is addressed only to the
            // reference store.
            if (entVteInstruction != null)
            {
                entVteInstruction.Instructions.Add(((TClassWrite)debit).InstructionWrite());
                instructions = new Instructions();
                instructions.Add(entVteInstruction);
            }
            else
            {
                instructions = ((TClassWrite)debit).InstructionWrite();
            }
            _Ctx.SendToReplicateur(instructions, RepCommon.Constantes.RepPriorities.Deboguage, RepCommon.Constantes.JobTypes.Mandatory, new string[] { Configuration.NoMagasinRef.ToString() }, false);

            // Moving the order to the imported state makes the early check skip it on the next
            // run.
            if (markImported)
            {
                order.CurrentState.Value = Convert.ToInt32(Configuration._SpecificConfig.ImportedOrderState);
                order.Store();
            }
        }

        /// <summary>
        /// Renvoie la date du dernier import de commandes mémorisée, ou l'initialise sur la dernière commande du site
        /// </summary>
        private string GetLastSalesImport(int dataIndex = _GLOBAL_VAR_IMPORT_ORDER)
        {
            // When the slot holds no value, the cursor is started at the newest order. The highest
            // order ID is read, then orders updated after it are scanned for the largest date_upd,
            // and that value is stored. A first run therefore imports nothing older than that
            // point. With no order at all, "" is returned and nothing is stored.
            string lastImport = __GetGlobalVar(dataIndex, "");
            if (lastImport == "" || lastImport == null)
            {
                string lastId = null;
                ReadValues("orders", "order", new string[] { "id" }, delegate(Dictionary<string, string> data)
                {
                    lastId = data["id"];
                }, "&sort=[id_DESC]&limit=1");

                if (lastId != null && lastId != "")
                {
                    Order lastOrder = new Order(this);
                    if (lastOrder.Load(lastId))
                    {
                        lastImport = lastOrder.DateUpdate.StringValue;
                        lastOrder.ForEach(delegate()
                        {
                            if (string.Compare(lastOrder.DateUpdate.StringValue, lastImport) > 0)
                                lastImport = lastOrder.DateUpdate.StringValue;
                        }, GetFiltersDateUpdate(lastOrder.DateUpdate.StringValue));
                        __GetGlobalVar().Set(_Ctx, dataIndex, lastImport);
                    }
                }
            }
            return lastImport;
        }

        /// <summary>
        /// Imports orders that reached the import state, under lock slot 2. Customers are imported
        /// first so orders find their customer mapping. Histories entering ImportOrderState after
        /// the cursor, and no more than 93 days back, give the orders to do and each one's sale
        /// date. Orders are loaded 50 IDs at a time. The cursor is the largest history date seen,
        /// saved only when every order went through.
        /// </summary>
        public void ImportSales()
        {
            using (_Ctx.Logs.Do("Importation des ventes"))
            {
                object syncObj = _ObjsSync[2];
                if (!Monitor.TryEnter(syncObj, 1000))
                {
                    _Ctx.Logs.Warning("L'importation des ventes est annulée car une autre est déjà en cours");
                    return;
                }
                try
                {
                    ImportCustomers(false);
                    string lastImport = GetLastSalesImport(_GLOBAL_VAR_IMPORT_ORDER);
                    bool canServerSupportBigSort = this.canServerSupportBigSort();

                    Dictionary<string, DateTime> datesStates = new Dictionary<string, DateTime>();
                    Queue<string> orderID_to_do = new Queue<string>();
                    List<IFilter> filters = new List<IFilter>();
                    filters.AddRange(GetFiltersDateUpdate(lastImport, "date_add", 93));
                    filters.Add(new FilterRange("id_order_state", Configuration._SpecificConfig.ImportOrderState));
                    string maxLookedDate = lastImport;

                    _Ctx.Logs.DoStep("Interrogation travail à faire");
                    ReadValues("order_histories", "order_history", new string[] { "id_order", "date_add" }, delegate(Dictionary<string, string> data)
                    {
                        DateTime dateState = PrestaShopDateTime.ConvertFromPrestaShopFormat(data["date_add"]);
                        // Dates in year 2000 or earlier are ignored and do not move the cursor.
                        if (dateState.Year > 2000)
                        {
                            string id_order = data["id_order"];
                            // Only the first history row of an order is kept. As no sort is sent,
                            // "first" means first in the response.
                            if (!datesStates.ContainsKey(id_order))
                            {
                                datesStates.Add(id_order, dateState);
                                orderID_to_do.Enqueue(id_order);
                            }
                            if (data["date_add"].CompareTo(maxLookedDate) > 0)
                                maxLookedDate = data["date_add"];
                        }
                    }, null, filters, canServerSupportBigSort ? "date_add_ASC" : null);

                    while (orderID_to_do.Count > 0)
                    {
                        List<string> ids = new List<string>();
                        while (orderID_to_do.Count > 0 && ids.Count < 50)
                            ids.Add(orderID_to_do.Dequeue());

                        filters = new List<IFilter>();
                        if (Version > Version15)
                            filters.Add(new FilterRange("id_shop", Configuration._SpecificConfig.ShopID));
                        filters.Add(new FilterValues("id", ids));

                        _Ctx.Logs.DoStep("Tirage commandes");
                        Order order = new Order(this);
                        order.ForEach(delegate()
                        {
                            _Ctx.Logs.DoStep("Commande #{0}", order.ID);
                            try
                            {
                                // Orders returned by the listing but absent from the history set
                                // are skipped.
                                if (datesStates.ContainsKey(order.ID))
                                    ImportIntoVte(order, datesStates[order.ID]);
                            }
                            catch (Exception e)
                            {
                                // Any failure is rethrown with the order ID and ends the run
                                // before the cursor is saved, so the window is read again next
                                // time. Orders already imported in that window are then skipped by
                                // the label check in ImportIntoVte.
                                throw new Exception(string.Format("Erreur dans l'importation de la vente PrestaShop #{0}", order.ID), e);
                            }
                        }, filters);
                    }

                    if (maxLookedDate != null)
                        __GetGlobalVar().Set(_Ctx, _GLOBAL_VAR_IMPORT_ORDER, maxLookedDate);
                }
                finally
                {
                    Monitor.Exit(syncObj);
                }
            }
        }

        /// <summary>
        /// Calcule le stock réservé par les commandes valides du site non encore importées en vente
        /// </summary>
        public PrestaShopReservedStock GetReservedStock()
        {
            // Sums the quantities of valid orders created since the later of one month ago and the
            // reserved-stock cursor, counting only orders that have no sale line yet. Already
            // imported orders are recognised by the sale-line label prefix, searching lines dated
            // from the day before the cursor. Example: a cursor 3 days old starts from 3 days ago;
            // a cursor 2 months old starts from one month ago.
            PrestaShopReservedStock reservedStock = new PrestaShopReservedStock();
            string lastImport = GetLastSalesImport(_GLOBAL_VAR_RESERVED_STOCK_START);
            if (lastImport == null || lastImport == "")
                return reservedStock;

            DateTime minDate = DateTime.UtcNow.AddMonths(-1);
            DateTime lastImportDate = DateTime.UtcNow;
            DateTime.TryParse(lastImport, out lastImportDate);
            if (lastImportDate > minDate)
                minDate = lastImportDate;

            string startWith = string.Format("Commande PrestaShop {0} n°", Configuration.CodedNoSite);
            int startWithLen = startWith.Length;
            HashSet<string> alreadyImportedSales = new HashSet<string>();
            _Ctx.SQLReader(string.Format("SELECT l.libelle FROM ligvte AS l LEFT JOIN entvte AS e ON (e.no_entvte = l.no_entvte) WHERE e.date_vte >= '{0}' AND l.libelle <> ''", StringSQL.FormatSQLDate(lastImportDate.ToLocalTime().AddDays(-1))), delegate(SQLReaderResult result)
            {
                string libelle = result.DataReader.GetString(0);
                if (libelle.StartsWith(startWith))
                    alreadyImportedSales.Add(libelle.Substring(startWithLen));
            });

            // Only orders flagged valid count, and orders created before minDate are ignored.
            IFilter[] filters = new IFilter[] { new FilterRange("valid", "1"), new DateFilterRange("date_add", minDate) };
            Queue<string> toReserve = new Queue<string>();
            ReadValues("orders", "order", new string[] { "id" }, delegate(Dictionary<string, string> data)
            {
                string id = data["id"];
                if (!alreadyImportedSales.Contains(id))
                    toReserve.Enqueue(id);
            }, null, filters);

            // Orders are loaded 50 IDs at a time, and every row is added per product and
            // combination. An item that appears in several orders accumulates its quantities.
            Order order = new Order(this);
            while (toReserve.Count > 0)
            {
                List<string> ids = new List<string>();
                while (toReserve.Count > 0 && ids.Count < 50)
                    ids.Add(toReserve.Dequeue());

                if (ids.Count > 0)
                    order.ForEach(delegate()
                    {
                        foreach (PrestaShopOrderRows.Row row in order.OrderDetails.OrderRows)
                            reservedStock.Add(row.ProductId, row.CombinaisonId, row.Qty);
                    }, new IFilter[] { new FilterValues("id", ids) });
            }
            return reservedStock;
        }

        #endregion

        #region Synchro de stocs et de prix à la fois

        /// <summary>
        /// Pushes active store sales to the shop as percentage specific prices, only for 1.6+ shops
        /// and when price sync is on. Holds lock slot 0, shared with SyncStocks. Each pass reads up
        /// to 10000 changed sale-price rows after the cursor, ordered by modification time then
        /// sale-price number. It resolves their articles, rewrites their specific prices batch by
        /// batch and saves the cursor after each batch. Passes repeat until one reads nothing.
        /// </summary>
        public void SyncPromos(bool resyncAll = false)
        {
            if (Version < Version16)
                return;
            if ((Configuration._SpecificConfig.Options & PrestaShopSyncOptions.NoPriceSync) > 0)
                return;

            object syncObj = _ObjsSync[0];
            if (!Monitor.TryEnter(syncObj, 1000))
            {
                _Ctx.Logs.Warning("La synchronisation des soldes et promotions est annulée car une autre est déjà en cours");
                return;
            }
            try
            {
                using (_Ctx.Logs.Do("Synchronisation des soldes et promotions"))
                {
                    MegaMappageCategory syncInfo = Mappage.GetCategory(_Ctx, "promos_syncinfo");
                    if (resyncAll)
                    {
                        // resyncAll blanks both cursor slots, which the loop then reads as
                        // 2000-01-01 and 0.
                        syncInfo.Set(_Ctx, 1, "");
                        syncInfo.Set(_Ctx, 2, "");
                    }

                    // These three collections live across passes. Sale plans, shop IDs and
                    // articles missing from the shop are each looked up at most once per run.
                    Dictionary<long, PlanPromo> plansPromo = new Dictionary<long, PlanPromo>();
                    MapPSProducts generalProductMap = new MapPSProducts();
                    HashSet<long> articlesNotFound = new HashSet<long>();
                    int totalToDo = 0;
                    int done = 0;
                    bool somethingHasBeenDone = true;

                    while (somethingHasBeenDone)
                    {
                        somethingHasBeenDone = false;
                        string lastModif = syncInfo.Interne2Externe(_Ctx, 1);
                        string lastNo = syncInfo.Interne2Externe(_Ctx, 2);
                        if (lastModif == null || lastModif == "")
                            lastModif = "2000-01-01";
                        if (lastNo == null || lastNo == "")
                            lastNo = "0";

                        PromoSyncWorkDataSet currentDS = null;
                        List<PromoSyncWorkDataSet> todoList = new List<PromoSyncWorkDataSet>();
                        Dictionary<long, PromoInfoToDo> todoListByArticle = new Dictionary<long, PromoInfoToDo>();
                        int workSize = 0;

                        string sqlFrom = string.Format(@"FROM soldeprix AS sp
                                                             LEFT JOIN soldemagasin AS sm ON (sm.no_soldemagasin = sp.no_soldemagasin)
                                                             LEFT JOIN soldeentete AS se ON (se.no_soldeentete = sm.no_soldeentete)
                                                             LEFT JOIN article AS a ON (a.no_article = sp.no_article)
                                                             LEFT JOIN libtaille AS lt ON (lt.no_libtaille = a.no_libtaille)
                                                             LEFT JOIN critmod AS c ON (c.no_critmod = a.no_critmod)
                                                             LEFT JOIN modele AS m ON (m.no_modele = c.no_modele)
                                                           WHERE 
                                                                a.quarantaine = 0 AND c.quarantaine = 0 AND m.quarantaine = 0 AND
                                                                lt.libelle <> '.' AND lt.libelle <> '' AND a.no_magasin = {2} AND 
                                                                (GREATEST(sp.t_lastmodif, sm.t_lastmodif, se.t_lastmodif)::VARCHAR > '{0}' OR (GREATEST(sp.t_lastmodif, sm.t_lastmodif, se.t_lastmodif)::VARCHAR = '{0}' AND sp.no_soldeprix > '{1}'))
                                                           ", FormatString.SqlEscape(lastModif), FormatString.SqlEscape(lastNo), Configuration.NoMagasinRef);

                        _Ctx.SQLReader(string.Format(@"SELECT a.no_article, sp.no_soldeprix, GREATEST(sp.t_lastmodif, sm.t_lastmodif, se.t_lastmodif)::VARCHAR
                                                                {0}
                                                                ORDER BY GREATEST(sp.t_lastmodif, sm.t_lastmodif, se.t_lastmodif)::VARCHAR ASC, sp.no_soldeprix ASC
                                                                LIMIT {1}", sqlFrom, SyncPromosPolarisWindowSize), delegate(SQLReaderResult result)
                        {
                            long no_article = result.DataReader.GetInt64(0);
                            if (currentDS == null)
                            {
                                currentDS = new PromoSyncWorkDataSet();
                                todoList.Add(currentDS);
                            }
                            if (!currentDS.todo.ContainsKey(no_article))
                            {
                                if (currentDS.WorkSize >= SyncPromosPrestaShopWindowSize)
                                {
                                    currentDS = new PromoSyncWorkDataSet();
                                    todoList.Add(currentDS);
                                }
                                PromoInfoToDo info = null;
                                if (!todoListByArticle.ContainsKey(no_article))
                                {
                                    info = new PromoInfoToDo();
                                    info.P_NoArticle = no_article;
                                    if (generalProductMap.ContainsKey(no_article))
                                    {
                                        MapPSProductItem known = generalProductMap[no_article];
                                        info.PS_ProductID = known.PS_ProductID;
                                        info.PS_CombinationID = known.PS_CombinationID;
                                    }
                                    todoListByArticle.Add(no_article, info);
                                }
                                else
                                    info = todoListByArticle[no_article];
                                currentDS.todo.Add(no_article, info);
                            }
                            somethingHasBeenDone = true;
                            currentDS.t_lastmodif = result.DataReader.GetString(2);
                            currentDS.last_no = result.DataReader.GetInt64(1);
                            currentDS.WorkSize++;
                            workSize++;
                        });

                        // Refreshes the progress total only when the counts go past it. Example:
                        // on the first pass the total is 0 and 10000 rows are read, so COUNT might
                        // return 25000 and done restarts at 0. On the next pass, 10000 + 10000
                        // does not exceed 25000, so there is no recount.
                        if (workSize + done > totalToDo)
                        {
                            totalToDo = 0;
                            done = 0;
                            _Ctx.SQLReader("SELECT COUNT(*) " + sqlFrom, delegate(SQLReaderResult result)
                            {
                                totalToDo = result.DataReader.GetInt32(0);
                            });
                        }

                        #region Lecture des promotions des articles
                        HashSet<long> soldesManquants = new HashSet<long>();
                        if (todoListByArticle.Count > 0)
                        {
                            // Loads every current sale for the window's articles: not quarantined,
                            // ending today or later, marked internet, and with an empty code.
                            // Sales whose plan is not cached yet are collected for the next query.
                            _Ctx.SQLReader(string.Format(@"SELECT sp.no_article, sm.no_soldemagasin, sp.no_soldeprix, sp.p1, sp.p2, sp.p3, sp.p4, sp.p5, sp.p6
                                                                  FROM soldeprix AS sp 
                                                                    LEFT JOIN soldemagasin AS sm ON (sm.no_soldemagasin = sp.no_soldemagasin)
                                                                    LEFT JOIN soldeentete AS se ON (se.no_soldeentete = sm.no_soldeentete)
                                                                  WHERE 
                                                                    sp.no_article IN ({0}) AND
                                                                    se.quarantaine = 0 AND sp.quarantaine = 0 AND sm.quarantaine = 0 AND sm.date_fin >= CURRENT_DATE AND 
                                                                    se.internet AND se.code = ''
                                                                    ", StringSQL.GenerationIN((IEnumerable<long>)todoListByArticle.Keys)), delegate(SQLReaderResult result)
                            {
                                PromoInfoItem promo = new PromoInfoItem();
                                promo.no_solde = result.DataReader.GetInt64(1);
                                if (!plansPromo.ContainsKey(promo.no_solde))
                                    soldesManquants.Add(promo.no_solde);
                                for (int ni = 0; ni < promo.pourcentage.Length; ni++)
                                    promo.pourcentage[ni] = result.DataReader.GetDecimal(3 + ni);
                                todoListByArticle[result.DataReader.GetInt64(0)].Promos.Add(promo);
                            });
                        }
                        todoListByArticle = null;

                        if (soldesManquants.Count > 0)
                        {
                            // Builds a plan from the non-null dates 1 to 6, plus the end of the
                            // last day (date_fin + 1 day − 1 s). The first boundary is moved to
                            // 08:00 of its day. Example: date1 Monday, date2 Wednesday and end
                            // Friday give Monday 08:00, Wednesday 00:00 and Friday 23:59:59, which
                            // is two periods using p1 and p2.
                            _Ctx.SQLReader(string.Format(@"SELECT sm.no_soldemagasin, sm.date1, sm.date2, sm.date3, sm.date4, sm.date5, sm.date6, sm.date_fin
                                                        FROM soldemagasin AS sm
                                                        WHERE sm.no_soldemagasin IN ({0})
                                                        ", StringSQL.GenerationIN((IEnumerable<long>)soldesManquants)), delegate(SQLReaderResult result)
                            {
                                long no_solde = result.DataReader.GetInt64(0);
                                PlanPromo plan = new PlanPromo();
                                List<DateTime> dates = new List<DateTime>();
                                for (int nd = 0; nd < 6; nd++)
                                {
                                    if (result.DataReader.GetString(nd + 1) != null)
                                        dates.Add(result.DataReader.GetDateTime(nd + 1));
                                }
                                dates.Add(result.DataReader.GetDateTime(7).AddDays(1).AddSeconds(-1));
                                plan.Dates = dates.ToArray();
                                if (plan.Dates.Length != 0)
                                    plan.Dates[0] = plan.Dates[0].Date.AddHours(8);
                                plansPromo[no_solde] = plan;
                            });
                        }
                        #endregion

                        foreach (PromoSyncWorkDataSet ds in todoList)
                        {
                            // Batches without rows are skipped. Each processed batch saves its
                            // last row as the cursor, even when none of its articles exist in the
                            // shop.
                            if (ds.last_no != 0 && ds.todo.Count > 0)
                            {
                                _Ctx.Logs.DoStep("{0}/{1} ({2}%)", done, totalToDo, done * 100 / (totalToDo == 0 ? 1 : totalToDo));

                                // articlesNotFound is applied to the batch before Map and handed
                                // to DeleteAllNotFound after it. The same set is kept across
                                // batches and passes, so missing articles are not searched again.
                                ds.todo.Delete(articlesNotFound);
                                Map(ds.todo);
                                ds.todo.DeleteAllNotFound(articlesNotFound);

                                // Found mappings are copied into generalProductMap. Later passes
                                // prefill the IDs for the same article, and Map then leaves those
                                // items alone.
                                foreach (MapPSProductItem item in ds.todo.Values)
                                {
                                    if (!generalProductMap.ContainsKey(item.P_NoArticle))
                                    {
                                        MapPSProductItem known = new MapPSProductItem(item.P_NoArticle);
                                        known.PS_ProductID = item.PS_ProductID;
                                        known.PS_CombinationID = item.PS_CombinationID;
                                        generalProductMap.Add(known);
                                    }
                                }

                                if (ds.todo.Count > 0)
                                {
                                    Queue<string> reuseID = new Queue<string>();
                                    // Collects the site's base specific prices for the batch's
                                    // products, meaning those with no cart, currency, country,
                                    // group, customer or rule and a from quantity of 1.
                                    // Product-level ones are always taken; combination-level ones
                                    // only for combinations in the batch. All are deleted right
                                    // away, so the queue is empty when periods are written and
                                    // each period is stored as a new specific price.
                                    ReadValues("specific_prices", "specific_price", new string[] { "id", "id_product_attribute" }, delegate(Dictionary<string, string> values)
                                    {
                                        if (values["id_product_attribute"] != null && values["id_product_attribute"] != "0" && values["id_product_attribute"] != "")
                                        {
                                            if (ds.todo.GetByCombinationID(values["id_product_attribute"]) != null)
                                                reuseID.Enqueue(values["id"]);
                                        }
                                        else
                                            reuseID.Enqueue(values["id"]);
                                    }, null, new IFilter[] {
                                        new FilterRange("id_shop", Configuration._SpecificConfig.ShopID),
                                        new FilterRange("id_cart", "0"),
                                        new FilterRange("id_currency", "0"),
                                        new FilterRange("id_country", "0"),
                                        new FilterRange("id_group", "0"),
                                        new FilterRange("id_customer", "0"),
                                        new FilterRange("id_specific_price_rule", "0"),
                                        new FilterRange("from_quantity", "1"),
                                        new FilterValues("id_product", ds.todo.GetPSProductsIDList()) });

                                    while (reuseID.Count > 0)
                                    {
                                        SpecificPrice oldPrice = new SpecificPrice(this);
                                        oldPrice.__SetPrestaShopID(reuseID.Dequeue());
                                        oldPrice.Delete();
                                    }

                                    foreach (PromoInfoToDo info in ds.todo.Values)
                                    {
                                        foreach (PromoInfoItem promo in info.Promos)
                                        {
                                            if (plansPromo.ContainsKey(promo.no_solde))
                                            {
                                                PlanPromo plan = plansPromo[promo.no_solde];
                                                if (plan != null)
                                                {
                                                    // Writes one specific price per period, from
                                                    // Dates[nd] to Dates[nd + 1] at pourcentage[nd], tax
                                                    // included. It applies to the combination, or to the
                                                    // whole product when CombinationID is "0".
                                                    for (int nd = 0; nd < plan.Dates.Length - 1; nd++)
                                                    {
                                                        SpecificPrice price = new SpecificPrice(this);
                                                        if (reuseID.Count > 0)
                                                            price.Load(reuseID.Dequeue());
                                                        price.ScratchFromZero();
                                                        price.ProductID.Value = info.PS_ProductID;
                                                        price.CombinationID.Value = info.PS_CombinationID == null ? "0" : info.PS_CombinationID;
                                                        price.ReductionType.Value = "percentage";
                                                        price.Reduction.Value = promo.pourcentage[nd];
                                                        price.ReductionTax.Value = true;
                                                        price.From.Value = plan.Dates[nd];
                                                        price.To.Value = plan.Dates[nd + 1];
                                                        price.Store();
                                                    }
                                                }
                                            }
                                        }
                                    }

                                    while (reuseID.Count > 0)
                                    {
                                        SpecificPrice unusedPrice = new SpecificPrice(this);
                                        if (unusedPrice.Load(reuseID.Dequeue()))
                                            unusedPrice.Delete();
                                    }
                                }

                                done += ds.WorkSize;
                                syncInfo.Set(_Ctx, 1, ds.t_lastmodif);
                                syncInfo.Set(_Ctx, 2, ds.last_no.ToString());
                            }
                        }
                    }
                }
            }
            finally
            {
                Monitor.Exit(syncObj);
            }
        }

        /// <summary>
        /// Removes from the shop the catalogue entries of articles that are quarantined at article,
        /// model or critmod level, or unpublished for this site. They are found by their type 0
        /// codes through the first supplier's references. Runs only for 1.6+ shops, under lock slot
        /// 5. It uses the same cursor and batch scheme as SyncStocks, stored in unpublish_syncinfo.
        /// </summary>
        public void Depublication(bool resyncAll = false)
        {
            if (Version < Version16)
                return;

            object syncObj = _ObjsSync[5];
            if (!Monitor.TryEnter(syncObj, 1000))
            {
                _Ctx.Logs.Warning("La dépublication des produits catalogue est annulée car une autre est déjà en cours");
                return;
            }
            try
            {
                using (_Ctx.Logs.Do("Dépublication des produits catalogue"))
                {
                    MegaMappageCategory syncInfo = Mappage.GetCategory(_Ctx, "unpublish_syncinfo");
                    if (resyncAll)
                    {
                        syncInfo.Set(_Ctx, 1, "");
                        syncInfo.Set(_Ctx, 2, "");
                    }

                    int totalToDo = 0;
                    int done = 0;
                    bool somethingHasBeenDone = true;
                    while (somethingHasBeenDone)
                    {
                        somethingHasBeenDone = false;
                        string lastModif = syncInfo.Interne2Externe(_Ctx, 1);
                        string lastCode = syncInfo.Interne2Externe(_Ctx, 2);
                        if (lastModif == null || lastModif == "")
                            lastModif = "2000-01-01";
                        if (lastCode == null || lastCode == "")
                            lastCode = "0";

                        UnpublishWorkDataSet currentDS = null;
                        List<UnpublishWorkDataSet> todoList = new List<UnpublishWorkDataSet>();
                        // The cursor time is the latest change among the site publication row, the
                        // article, the model and the critmod. A change to any of them brings the
                        // code back into the pass.
                        string lastModifExpr = "GREATEST(sic.t_lastmodif, a.t_lastmodif, m.t_lastmodif, c.t_lastmodif)::VARCHAR";
                        int workSize = 0;

                        string sqlFrom = string.Format(@"FROM article AS a 
                                                                LEFT JOIN libtaille AS lt ON (lt.no_libtaille = a.no_libtaille)
                                                                LEFT JOIN critcode AS cc ON (cc.no_critmod = a.no_critmod AND cc.no_libtaille = a.no_libtaille)
                                                                LEFT JOIN code AS cco ON (cco.no_code = cc.no_code)
                                                                LEFT JOIN critmod AS c ON (c.no_critmod = cc.no_critmod)
                                                                LEFT JOIN modele AS m ON (m.no_modele = c.no_modele)
                                                                LEFT JOIN si_critmod AS sic ON (sic.no_critmod = c.no_critmod AND sic.no_si_site = {4})
                                                                WHERE cco.type = 0 
                                                                        AND ({5} > '{1}' OR ({5} = '{1}' AND TRIM(cco.code::VARCHAR) > '{2}'))
                                                                        AND (lt.libelle <> '.' AND lt.libelle <> '')
                                                                        AND (c.quarantaine <> 0 OR m.quarantaine <> 0 OR a.quarantaine <> 0 OR sic.published = 0)
                                                                ", SyncStocksPolarisWindowSize, FormatString.SqlEscape(lastModif), FormatString.SqlEscape(lastCode), StringSQL.GenerationIN(Configuration.NosMagasinStock), Configuration.NoSite, lastModifExpr);

                        _Ctx.SQLReader(string.Format(@"SELECT TRIM(cco.code::VARCHAR),
                                                                    {2}
                                                                {0}
                                                                ORDER BY {2} ASC, TRIM(cco.code::VARCHAR) ASC
                                                                LIMIT {1}", sqlFrom, SyncStocksPolarisWindowSize, lastModifExpr), delegate(SQLReaderResult result)
                        {
                            string code = result.DataReader.GetString(0);
                            if (code != null)
                                code = code.Trim();
                            if (currentDS == null || currentDS.WorkSize >= SyncStocksPrestaShopWindowSize)
                            {
                                currentDS = new UnpublishWorkDataSet();
                                todoList.Add(currentDS);
                            }
                            currentDS.t_lastmodif = result.DataReader.GetString(1);
                            currentDS.last_code = code;
                            currentDS.todoEAN.Add(code);
                            somethingHasBeenDone = true;
                            currentDS.WorkSize++;
                            workSize++;
                        });

                        // Same progress recount as in SyncPromos.
                        if (workSize + done > totalToDo)
                        {
                            totalToDo = 0;
                            done = 0;
                            _Ctx.SQLReader("SELECT COUNT(*) " + sqlFrom, delegate(SQLReaderResult result)
                            {
                                totalToDo = result.DataReader.GetInt32(0);
                            });
                        }

                        foreach (UnpublishWorkDataSet ds in todoList)
                        {
                            if (ds.last_code != null)
                            {
                                _Ctx.Logs.DoStep("{0}/{1} ({2}%)", done, totalToDo, done * 100 / (totalToDo == 0 ? 1 : totalToDo));
                                if (ds.todoEAN.Count > 0)
                                {
                                    // A reference on a combination deletes that combination. When
                                    // it was the default, the first combination still listed on
                                    // the parent is made default. The loop stops after the first
                                    // listed ID, even when that ID fails to load.
                                    ReadValues("product_suppliers", "product_supplier", new string[] { "id_product", "id_product_attribute" }, delegate(Dictionary<string, string> values)
                                    {
                                        if (values["id_product_attribute"] != null && values["id_product_attribute"] != "" && values["id_product_attribute"] != "0")
                                        {
                                            Combination combination = new Combination(this);
                                            if (combination.Load(values["id_product_attribute"]))
                                            {
                                                bool wasDefault = combination.IsDefault.Value;
                                                combination.Delete();
                                                if (wasDefault)
                                                {
                                                    // La déclinaison par défaut a été supprimée : on en désigne une autre
                                                    Product parent = new Product(this);
                                                    if (parent.Load(values["id_product"]))
                                                    {
                                                        foreach (string combinationID in parent.Associations.CombinationsID)
                                                        {
                                                            Combination newDefault = new Combination(this);
                                                            if (newDefault.Load(combinationID))
                                                            {
                                                                newDefault.IsDefault.Value = true;
                                                                newDefault.Store();
                                                            }
                                                            break;
                                                        }
                                                    }
                                                }
                                            }
                                        }

                                        // The product itself is then deleted once it has no
                                        // combinations left; a simple product with the reference
                                        // is deleted here directly.
                                        Product product = new Product(this);
                                        if (product.Load(values["id_product"]) && product.Associations.CombinationsID.Count == 0)
                                            product.Delete();
                                    }, null, new IFilter[] { new FilterValues("id_supplier", new string[] { Configuration.PrestaShopSupplierID }), new FilterValues("product_supplier_reference", ds.todoEAN) });
                                }

                                done += ds.WorkSize;
                                syncInfo.Set(_Ctx, 1, ds.t_lastmodif);
                                syncInfo.Set(_Ctx, 2, ds.last_code);
                            }
                        }
                    }
                }
            }
            finally
            {
                Monitor.Exit(syncObj);
            }
        }

        /// <summary>
        /// Parses shop numbers in invariant culture first, then falls back to Convert.ToDecimal
        /// with the current culture, which throws on text neither accepts. Example: "12.50" gives
        /// 12.50 whatever the machine culture. NumberStyles.Any also reads "1,234.5" as 1234.5.
        /// </summary>
        private decimal ConvertToDecimal(string value)
        {
            decimal result;
            if (decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out result))
                return result;
            return Convert.ToDecimal(value);
        }

        /// <summary>
        /// Synchronisation des stocks et prix pour PrestaShop 1.4 (mouvements de stock)
        /// </summary>
        private void _SyncStocksV4(StockSyncWorkDataSet ds, PrestaShopReservedStock reservedStock, Dictionary<string, StockInfoToDo> stocksByEAN, Dictionary<string, StockInfoToDo> stocksByGENCODE)
        {
            // Stock and price sync for 1.4 shops on one batch. Codes are matched on combination
            // and product supplier references, then on ean13 unless that is disabled. Each hit is
            // removed from the shared code dictionaries, so a code matched in an earlier batch or
            // on a combination is not matched again. Stock differences become stock movements,
            // prices go to the combination or product, and activation is then rechecked per
            // product.
            Dictionary<string, StockInfoToDo> psWorkOnCombinations = new Dictionary<string, StockInfoToDo>();
            Dictionary<string, StockInfoToDo> psWorkOnProducts = new Dictionary<string, StockInfoToDo>();
            Dictionary<string, bool> psProductActivated = new Dictionary<string, bool>();
            PrestaShopSyncOptions options = Configuration._SpecificConfig.Options;
            bool syncStocks = (options & PrestaShopSyncOptions.NoStockSync) == 0;
            bool manageActivation = (options & PrestaShopSyncOptions.ManageProductActivationByStock) > 0 && syncStocks;

            #region Recherche par référence fournisseur
            if (ds.todoEAN.Count > 0)
            {
                ReadValues("combinations", "combination", new string[] { "supplier_reference", "quantity", "id", "id_product", "wholesale_price", "price" }, delegate(Dictionary<string, string> values)
                {
                    string reference = values["supplier_reference"];
                    if (stocksByEAN.ContainsKey(reference))
                    {
                        StockInfoToDo info = stocksByEAN[reference];
                        info.PS_CombinationID = values["id"];
                        info.PS_ProductID = values["id_product"];
                        info.PS_Stock = Convert.ToInt32(values["quantity"]);
                        info.PS_PVHT = ConvertToDecimal(values["price"]);
                        info.PS_PA = ConvertToDecimal(values["wholesale_price"]);
                        stocksByEAN.Remove(reference);
                        if (!psWorkOnCombinations.ContainsKey(info.PS_CombinationID))
                            psWorkOnCombinations.Add(info.PS_CombinationID, info);
                    }
                }, null, new IFilter[] { new FilterValues("supplier_reference", ds.todoEAN) });
            }

            // Only products without a default combination are matched here.
            if (ds.todoEAN.Count > 0)
            {
                ReadValues("products", "product", new string[] { "supplier_reference", "quantity", "id", "wholesale_price", "price", "id_default_combination", "active" }, delegate(Dictionary<string, string> values)
                {
                    string defaultCombination = values["id_default_combination"];
                    if (defaultCombination == null || defaultCombination == "")
                    {
                        string reference = values["supplier_reference"];
                        if (stocksByEAN.ContainsKey(reference))
                        {
                            StockInfoToDo info = stocksByEAN[reference];
                            info.PS_ProductID = values["id"];
                            info.PS_Stock = Convert.ToInt32(values["quantity"]);
                            info.PS_PVHT = ConvertToDecimal(values["price"]);
                            info.PS_PA = ConvertToDecimal(values["wholesale_price"]);
                            psProductActivated[info.PS_ProductID] = Convert.ToInt32(values["active"]) != 0;
                            stocksByEAN.Remove(reference);
                            if (!psWorkOnProducts.ContainsKey(info.PS_ProductID))
                                psWorkOnProducts.Add(info.PS_ProductID, info);
                        }
                    }
                }, null, new IFilter[] { new FilterValues("supplier_reference", ds.todoEAN) });
            }
            #endregion

            #region Recherche par code EAN
            if ((options & PrestaShopSyncOptions.DontUseGENCODEToSync) == 0)
            {
                if (ds.todoGENCODE.Count > 0)
                {
                    ReadValues("combinations", "combination", new string[] { "ean13", "quantity", "id", "id_product", "wholesale_price", "price" }, delegate(Dictionary<string, string> values)
                    {
                        string ean = values["ean13"];
                        if (stocksByGENCODE.ContainsKey(ean))
                        {
                            StockInfoToDo info = stocksByGENCODE[ean];
                            info.PS_CombinationID = values["id"];
                            info.PS_ProductID = values["id_product"];
                            info.PS_Stock = Convert.ToInt32(values["quantity"]);
                            info.PS_PVHT = ConvertToDecimal(values["price"]);
                            info.PS_PA = ConvertToDecimal(values["wholesale_price"]);
                            stocksByGENCODE.Remove(ean);
                            if (!psWorkOnCombinations.ContainsKey(info.PS_CombinationID))
                                psWorkOnCombinations.Add(info.PS_CombinationID, info);
                        }
                    }, null, new IFilter[] { new FilterValues("ean13", ds.todoGENCODE) });
                }

                if (ds.todoGENCODE.Count > 0)
                {
                    ReadValues("products", "product", new string[] { "ean13", "quantity", "id", "wholesale_price", "price", "id_default_combination", "active" }, delegate(Dictionary<string, string> values)
                    {
                        string defaultCombination = values["id_default_combination"];
                        if (defaultCombination == null || defaultCombination == "")
                        {
                            string ean = values["ean13"];
                            if (stocksByGENCODE.ContainsKey(ean))
                            {
                                StockInfoToDo info = stocksByGENCODE[ean];
                                info.PS_ProductID = values["id"];
                                info.PS_Stock = Convert.ToInt32(values["quantity"]);
                                info.PS_PVHT = ConvertToDecimal(values["price"]);
                                info.PS_PA = ConvertToDecimal(values["wholesale_price"]);
                                psProductActivated[info.PS_ProductID] = Convert.ToInt32(values["active"]) != 0;
                                stocksByGENCODE.Remove(ean);
                                if (!psWorkOnProducts.ContainsKey(info.PS_ProductID))
                                    psWorkOnProducts.Add(info.PS_ProductID, info);
                            }
                        }
                    }, null, new IFilter[] { new FilterValues("ean13", ds.todoGENCODE) });
                }
            }
            #endregion

            List<StockInfoToDo> toDo = new List<StockInfoToDo>();
            Dictionary<string, int> productStockActivationCheckList = new Dictionary<string, int>();
            toDo.AddRange(psWorkOnProducts.Values);
            toDo.AddRange(psWorkOnCombinations.Values);

            // With activation management on, the active flag of every parent of a matched
            // combination is read, because combination rows do not carry it.
            if (manageActivation && psWorkOnCombinations.Count > 0)
            {
                HashSet<string> productIDs = new HashSet<string>();
                foreach (StockInfoToDo info in psWorkOnCombinations.Values)
                    productIDs.Add(info.PS_ProductID);
                ReadValues("products", "product", new string[] { "id", "active" }, delegate(Dictionary<string, string> values)
                {
                    psProductActivated[values["id"]] = Convert.ToInt32(values["active"]) != 0;
                }, null, new IFilter[] { new FilterValues("id", productIDs) });
            }

            if (toDo.Count > 0)
            {
                foreach (StockInfoToDo info in toDo)
                {
                    if (syncStocks)
                    {
                        // Reserved quantities of orders not yet imported are taken off the local
                        // stock before comparing.
                        if (reservedStock != null)
                            info.P_Stock -= reservedStock.GetReservedStocksFor(info.PS_ProductID, info.PS_CombinationID);

                        if (info.P_Stock != info.PS_Stock)
                        {
                            // 1.4 stock changes through a movement equal to the difference. Local
                            // 5 against shop 8 gives a movement of −3 with the configured reason.
                            StockMovement movement = new StockMovement(this);
                            if (info.PS_CombinationID != null)
                                movement.CombinationID.Value = info.PS_CombinationID;
                            movement.ProductID.Value = info.PS_ProductID;
                            movement.MvtReasonID.Value = Configuration._SpecificConfig.StockMvtReason;
                            movement.Quantity.Value = info.P_Stock - info.PS_Stock;
                            movement.Store();
                        }
                    }

                    if (info.PS_CombinationID != null)
                    {
                        // A combination's purchase price is updated only with SyncPurchasePrice.
                        // Its price is compared with the net local price and is left alone when
                        // NoPriceSync is set.
                        bool updatePA = (options & PrestaShopSyncOptions.SyncPurchasePrice) > 0 && info.P_PA != info.PS_PA;
                        bool updatePV = info.PS_PVHT != info.P_PVHT;
                        if ((options & PrestaShopSyncOptions.NoPriceSync) > 0)
                            updatePV = false;

                        if (updatePA | updatePV)
                        {
                            Combination combination = new Combination(this);
                            if (combination.Load(info.PS_CombinationID))
                            {
                                if (updatePA)
                                    combination.PAHT.Value = info.P_PA;
                                if (updatePV)
                                    combination.PVHT.Value = info.P_PVHT;
                                combination.Store();
                            }
                        }

                        // The activation check only reads the state of products whose state is
                        // known.
                        if (manageActivation
                            && psProductActivated.ContainsKey(info.PS_ProductID)
                            && (info.P_Stock != info.PS_Stock || (info.P_Stock > 0 && !psProductActivated[info.PS_ProductID] || info.P_Stock <= 0 && psProductActivated[info.PS_ProductID]))
                            && !productStockActivationCheckList.ContainsKey(info.PS_ProductID))
                            productStockActivationCheckList.Add(info.PS_ProductID, 0);
                    }
                    else
                    {
                        bool updateActive = false;
                        if (manageActivation && psProductActivated.ContainsKey(info.PS_ProductID))
                        {
                            if (info.P_Stock > 0 && !psProductActivated[info.PS_ProductID] || info.P_Stock <= 0 && psProductActivated[info.PS_ProductID])
                                updateActive = true;
                        }
                        bool updatePA = (options & PrestaShopSyncOptions.SyncPurchasePrice) > 0 && info.P_PA != info.PS_PA;
                        bool updatePV = info.PS_PVHT != info.P_PVTTC && (options & PrestaShopSyncOptions.DontManagePrice) == 0;

                        if (updateActive | updatePA | updatePV)
                        {
                            Product product = new Product(this);
                            if (product.Load(info.PS_ProductID))
                            {
                                if (updateActive)
                                    product.Active.Value = info.P_Stock > 0;
                                if (updatePA)
                                    product.PAHT.Value = info.P_PA;
                                if (updatePV)
                                    product.BasePrice.Value = info.P_PVHT;
                                product.Store();
                            }
                        }
                    }
                }

                // For each product collected above, shop stock is summed over the product quantity
                // and all its combinations. The product is activated when the sum is positive and
                // deactivated at 0 or less, but only when that differs from its current flag.
                if (productStockActivationCheckList != null && productStockActivationCheckList.Count > 0)
                {
                    ReadValues("products", "product", new string[] { "id", "quantity" }, delegate(Dictionary<string, string> values)
                    {
                        string productID = values["id"];
                        if (productStockActivationCheckList.ContainsKey(productID))
                            productStockActivationCheckList[productID] += Convert.ToInt32(values["quantity"]);
                    }, null, new IFilter[] { new FilterValues("id", productStockActivationCheckList.Keys) });

                    ReadValues("combinations", "combination", new string[] { "id_product", "quantity" }, delegate(Dictionary<string, string> values)
                    {
                        string productID = values["id_product"];
                        if (productStockActivationCheckList.ContainsKey(productID))
                            productStockActivationCheckList[productID] += Convert.ToInt32(values["quantity"]);
                    }, null, new IFilter[] { new FilterValues("id_product", productStockActivationCheckList.Keys) });

                    foreach (KeyValuePair<string, int> check in productStockActivationCheckList)
                    {
                        if (psProductActivated.ContainsKey(check.Key))
                        {
                            if (psProductActivated[check.Key] && check.Value <= 0 || !psProductActivated[check.Key] && check.Value > 0)
                            {
                                Product product = new Product(this);
                                if (product.Load(check.Key))
                                {
                                    product.Active.Value = check.Value > 0;
                                    product.Store();
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Synchronisation des stocks et prix pour PrestaShop 1.5 et plus (stocks disponibles)
        /// </summary>
        private void _SyncStocksV5(StockSyncWorkDataSet ds, PrestaShopReservedStock reservedStock, Dictionary<string, StockInfoToDo> stocksByEAN, Dictionary<string, StockInfoToDo> stocksByGENCODE)
        {
            // Stock and price sync for 1.5+ shops on one batch. Supplier references of both
            // suppliers decide whether each code is a combination or a simple product.
            // Combinations and products are then read for shop prices, and ean13 matching follows
            // as in the 1.4 path. Stock is read from and written to the shop's stock_available
            // rows, prices to combinations or products, and activation is rechecked from the
            // summed combination stock.
            Dictionary<string, StockInfoToDo> psWorkOnCombinations = new Dictionary<string, StockInfoToDo>();
            Dictionary<string, StockInfoToDo> psWorkOnProducts = new Dictionary<string, StockInfoToDo>();
            Dictionary<string, bool> psProductActivated = new Dictionary<string, bool>();
            PrestaShopSyncOptions options = Configuration._SpecificConfig.Options;
            bool syncStocks = (options & PrestaShopSyncOptions.NoStockSync) == 0;
            bool manageActivation = (options & PrestaShopSyncOptions.ManageProductActivationByStock) > 0 && syncStocks;

            #region Recherche par référence fournisseur
            if (ds.todoEAN.Count > 0)
            {
                // Both suppliers' references are searched. The attribute of each row decides
                // whether the entry goes to the combination or the product work list, and the
                // listings below fill shop stock and prices.
                ReadValues("product_suppliers", "product_supplier", new string[] { "product_supplier_reference", "id_product", "id_product_attribute" }, delegate(Dictionary<string, string> values)
                {
                    string reference = values["product_supplier_reference"];
                    if (stocksByEAN.ContainsKey(reference))
                    {
                        StockInfoToDo info = stocksByEAN[reference];
                        string combinationID = values["id_product_attribute"];
                        if (combinationID != "" && combinationID != null && combinationID != "0")
                            info.PS_CombinationID = combinationID;
                        info.PS_ProductID = values["id_product"];
                        if (info.PS_CombinationID == null)
                        {
                            if (!psWorkOnProducts.ContainsKey(info.PS_ProductID))
                                psWorkOnProducts.Add(info.PS_ProductID, info);
                        }
                        else if (!psWorkOnCombinations.ContainsKey(info.PS_CombinationID))
                            psWorkOnCombinations.Add(info.PS_CombinationID, info);
                    }
                }, null, new IFilter[] { new FilterValues("id_supplier", new string[] { Configuration.PrestaShopSupplierID, Configuration.PrestaShopRecuperationSupplierID }), new FilterValues("product_supplier_reference", ds.todoEAN) });

                if (psWorkOnCombinations.Count > 0)
                {
                    ReadValues("combinations", "combination", new string[] { "id", "quantity", "wholesale_price", "price" }, delegate(Dictionary<string, string> values)
                    {
                        string combinationID = values["id"];
                        if (psWorkOnCombinations.ContainsKey(combinationID))
                        {
                            StockInfoToDo info = psWorkOnCombinations[combinationID];
                            info.PS_Stock = Convert.ToInt32(values["quantity"]);
                            info.PS_PVHT = ConvertToDecimal(values["price"]);
                            info.PS_PA = ConvertToDecimal(values["wholesale_price"]);
                        }
                    }, null, new IFilter[] { new FilterValues("id", psWorkOnCombinations.Keys) });
                }

                if (psWorkOnProducts.Count > 0)
                {
                    ReadValues("products", "product", new string[] { "id", "quantity", "wholesale_price", "price", "id_default_combination", "active" }, delegate(Dictionary<string, string> values)
                    {
                        string productID = values["id"];
                        if (psWorkOnProducts.ContainsKey(productID))
                        {
                            string defaultCombination = values["id_default_combination"];
                            // A product with a default combination is dropped from the product
                            // work list, so it is neither compared nor updated as a simple
                            // product.
                            if (defaultCombination == null || defaultCombination == "")
                            {
                                StockInfoToDo info = psWorkOnProducts[productID];
                                info.PS_Stock = Convert.ToInt32(values["quantity"]);
                                info.PS_PVHT = ConvertToDecimal(values["price"]);
                                info.PS_PA = ConvertToDecimal(values["wholesale_price"]);
                                psProductActivated[info.PS_ProductID] = Convert.ToInt32(values["active"]) != 0;
                            }
                            else
                                psWorkOnProducts.Remove(productID);
                        }
                    }, null, new IFilter[] { new FilterValues("id", psWorkOnProducts.Keys) });
                }
            }
            #endregion

            #region Recherche par code EAN
            if ((options & PrestaShopSyncOptions.DontUseGENCODEToSync) == 0)
            {
                if (ds.todoGENCODE.Count > 0)
                {
                    ReadValues("combinations", "combination", new string[] { "ean13", "quantity", "id", "id_product", "wholesale_price", "price" }, delegate(Dictionary<string, string> values)
                    {
                        string ean = values["ean13"];
                        if (stocksByGENCODE.ContainsKey(ean))
                        {
                            StockInfoToDo info = stocksByGENCODE[ean];
                            info.PS_CombinationID = values["id"];
                            info.PS_ProductID = values["id_product"];
                            info.PS_Stock = Convert.ToInt32(values["quantity"]);
                            info.PS_PVHT = ConvertToDecimal(values["price"]);
                            info.PS_PA = ConvertToDecimal(values["wholesale_price"]);
                            stocksByGENCODE.Remove(ean);
                            if (!psWorkOnCombinations.ContainsKey(info.PS_CombinationID))
                                psWorkOnCombinations.Add(info.PS_CombinationID, info);
                        }
                    }, null, new IFilter[] { new FilterValues("ean13", ds.todoGENCODE) });
                }

                if (ds.todoGENCODE.Count > 0)
                {
                    ReadValues("products", "product", new string[] { "ean13", "quantity", "id", "wholesale_price", "price", "id_default_combination", "active" }, delegate(Dictionary<string, string> values)
                    {
                        string defaultCombination = values["id_default_combination"];
                        if (defaultCombination == null || defaultCombination == "")
                        {
                            string ean = values["ean13"];
                            if (stocksByGENCODE.ContainsKey(ean))
                            {
                                StockInfoToDo info = stocksByGENCODE[ean];
                                info.PS_ProductID = values["id"];
                                info.PS_Stock = Convert.ToInt32(values["quantity"]);
                                info.PS_PVHT = ConvertToDecimal(values["price"]);
                                info.PS_PA = ConvertToDecimal(values["wholesale_price"]);
                                psProductActivated[info.PS_ProductID] = Convert.ToInt32(values["active"]) != 0;
                                stocksByGENCODE.Remove(ean);
                                if (!psWorkOnProducts.ContainsKey(info.PS_ProductID))
                                    psWorkOnProducts.Add(info.PS_ProductID, info);
                            }
                        }
                    }, null, new IFilter[] { new FilterValues("ean13", ds.todoGENCODE) });
                }
            }
            #endregion

            List<StockInfoToDo> toDo = new List<StockInfoToDo>();
            Dictionary<string, int> productStockActivationCheckList = new Dictionary<string, int>();
            toDo.AddRange(psWorkOnProducts.Values);
            toDo.AddRange(psWorkOnCombinations.Values);

            if (manageActivation && psWorkOnCombinations.Count > 0)
            {
                HashSet<string> productIDs = new HashSet<string>();
                foreach (StockInfoToDo info in psWorkOnCombinations.Values)
                    productIDs.Add(info.PS_ProductID);
                ReadValues("products", "product", new string[] { "id", "active" }, delegate(Dictionary<string, string> values)
                {
                    psProductActivated[values["id"]] = Convert.ToInt32(values["active"]) != 0;
                }, null, new IFilter[] { new FilterValues("id", productIDs) });
            }

            if (toDo.Count > 0)
            {
                HashSet<string> productIDs = new HashSet<string>();
                foreach (StockInfoToDo info in toDo)
                    productIDs.Add(info.PS_ProductID);

                if (syncStocks)
                {
                    // The shop's stock_available quantities replace those read from products and
                    // combinations. Rows are matched by attribute ID, or by product ID when the
                    // attribute is 0 or empty.
                    ReadValues("stock_availables", "stock_available", new string[] { "id_product", "id_product_attribute", "quantity" }, delegate(Dictionary<string, string> values)
                    {
                        StockInfoToDo info = null;
                        string combinationID = values["id_product_attribute"];
                        if (combinationID != null && combinationID != "" && combinationID != "0")
                        {
                            if (psWorkOnCombinations.ContainsKey(combinationID))
                                info = psWorkOnCombinations[combinationID];
                        }
                        else
                        {
                            string productID = values["id_product"];
                            if (productID != null && psWorkOnProducts.ContainsKey(productID))
                                info = psWorkOnProducts[productID];
                        }
                        if (info != null)
                            info.PS_Stock = Convert.ToInt32(values["quantity"]);
                    }, null, new IFilter[] { new FilterRange("id_shop", Configuration._SpecificConfig.ShopID), new FilterValues("id_product", productIDs) });
                }

                foreach (StockInfoToDo info in toDo)
                {
                    if (syncStocks)
                    {
                        if (reservedStock != null)
                            info.P_Stock -= reservedStock.GetReservedStocksFor(info.PS_ProductID, info.PS_CombinationID);

                        if (info.P_Stock != info.PS_Stock)
                        {
                            // Every stock_available row of the shop for the product, narrowed to
                            // the combination when there is one, is set to the local quantity.
                            IFilter[] stockFilters = null;
                            if (info.PS_CombinationID != null)
                                stockFilters = new IFilter[] { new FilterRange("id_shop", Configuration._SpecificConfig.ShopID), new FilterRange("id_product", info.PS_ProductID), new FilterRange("id_product_attribute", info.PS_CombinationID) };
                            else
                                stockFilters = new IFilter[] { new FilterRange("id_shop", Configuration._SpecificConfig.ShopID), new FilterRange("id_product", info.PS_ProductID) };

                            StockAvailable stockAvailable = new StockAvailable(this);
                            stockAvailable.ForEach(delegate()
                            {
                                stockAvailable.Quantity.Value = info.P_Stock;
                                stockAvailable.Store();
                            }, stockFilters);
                        }
                    }

                    if (info.PS_CombinationID != null)
                    {
                        bool updatePA = (options & PrestaShopSyncOptions.SyncPurchasePrice) > 0 && info.P_PA != info.PS_PA;
                        // Unlike the 1.4 path, DontManagePrice, not NoPriceSync, stops combination
                        // price updates here.
                        bool updatePV = info.PS_PVHT != info.P_PVHT && (options & PrestaShopSyncOptions.DontManagePrice) == 0;

                        if (updatePA | updatePV)
                        {
                            Combination combination = new Combination(this);
                            if (combination.Load(info.PS_CombinationID))
                            {
                                if (updatePA)
                                    combination.PAHT.Value = info.P_PA;
                                if (updatePV)
                                    combination.PVHT.Value = info.P_PVHT;
                                combination.Store();
                            }
                        }

                        if (manageActivation
                            && psProductActivated.ContainsKey(info.PS_ProductID)
                            && (info.P_Stock != info.PS_Stock || (info.P_Stock > 0 && !psProductActivated[info.PS_ProductID] || info.P_Stock <= 0 && psProductActivated[info.PS_ProductID]))
                            && !productStockActivationCheckList.ContainsKey(info.PS_ProductID))
                            productStockActivationCheckList.Add(info.PS_ProductID, 0);
                    }
                    else
                    {
                        bool updateActive = false;
                        if (manageActivation && psProductActivated.ContainsKey(info.PS_ProductID))
                        {
                            if (info.P_Stock > 0 && !psProductActivated[info.PS_ProductID] || info.P_Stock <= 0 && psProductActivated[info.PS_ProductID])
                                updateActive = true;
                        }
                        bool updatePA = (options & PrestaShopSyncOptions.SyncPurchasePrice) > 0 && info.P_PA != info.PS_PA;
                        bool updatePV;
                        if (_Version > Version16)
                            updatePV = info.PS_PVHT != info.P_PVHT && (options & PrestaShopSyncOptions.DontManagePrice) == 0;
                        else
                            updatePV = info.PS_PVHT != info.P_PVTTC && (options & PrestaShopSyncOptions.DontManagePrice) == 0;

                        if (updateActive | updatePA | updatePV)
                        {
                            Product product = new Product(this);
                            if (product.Load(info.PS_ProductID))
                            {
                                if (updateActive)
                                    product.Active.Value = info.P_Stock > 0;
                                if (updatePA)
                                    product.PAHT.Value = info.P_PA;
                                if (updatePV)
                                    product.BasePrice.Value = info.P_PVHT;
                                product.Store();
                            }
                        }
                    }
                }

                if (productStockActivationCheckList != null && productStockActivationCheckList.Count > 0)
                {
                    // Only combination rows are summed here. Activation then follows the sum, as
                    // in the 1.4 path.
                    ReadValues("stock_availables", "stock_available", new string[] { "id_product", "id_product_attribute", "quantity" }, delegate(Dictionary<string, string> values)
                    {
                        if (values["id_product_attribute"] != null && values["id_product_attribute"] != "" && values["id_product_attribute"] != "0")
                        {
                            string productID = values["id_product"];
                            if (productStockActivationCheckList.ContainsKey(productID))
                                productStockActivationCheckList[productID] += Convert.ToInt32(values["quantity"]);
                        }
                    }, null, new IFilter[] { new FilterRange("id_shop", Configuration._SpecificConfig.ShopID), new FilterValues("id_product", productStockActivationCheckList.Keys) });

                    foreach (KeyValuePair<string, int> check in productStockActivationCheckList)
                    {
                        if (psProductActivated.ContainsKey(check.Key))
                        {
                            if (psProductActivated[check.Key] && check.Value <= 0 || !psProductActivated[check.Key] && check.Value > 0)
                            {
                                Product product = new Product(this);
                                if (product.Load(check.Key))
                                {
                                    product.Active.Value = check.Value > 0;
                                    product.Store();
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stock and price pass under lock slot 0, shared with SyncPromos. Reserved stock is
        /// computed once per run and used for every batch. Each pass reads up to 10000 article rows
        /// changed after the cursor, ordered by article modification time then trimmed code, and
        /// cuts them into batches of 100. Each batch goes to the 1.5+ or 1.4 routine, and its last
        /// row is saved in stocks_syncinfo. Passes repeat until one reads nothing.
        /// </summary>
        public void SyncStocks(bool resyncAll = false)
        {
            object syncObj = _ObjsSync[0];
            if (!Monitor.TryEnter(syncObj, 1000))
            {
                _Ctx.Logs.Warning("La synchronisation des stocks et des prix est annulée car une autre est déjà en cours");
                return;
            }
            try
            {
                using (_Ctx.Logs.Do("Synchronisation des stocks"))
                {
                    bool useStockAvailables = Version >= Version15;
                    PrestaShopReservedStock reservedStock = GetReservedStock();
                    MegaMappageCategory syncInfo = Mappage.GetCategory(_Ctx, "stocks_syncinfo");
                    if (resyncAll)
                    {
                        syncInfo.Set(_Ctx, 1, "");
                        syncInfo.Set(_Ctx, 2, "");
                    }

                    int totalToDo = 0;
                    int done = 0;
                    bool somethingHasBeenDone = true;
                    while (somethingHasBeenDone)
                    {
                        somethingHasBeenDone = false;
                        string lastModif = syncInfo.Interne2Externe(_Ctx, 1);
                        string lastCode = syncInfo.Interne2Externe(_Ctx, 2);
                        if (lastModif == null || lastModif == "")
                            lastModif = "2000-01-01";
                        if (lastCode == null || lastCode == "")
                            lastCode = "0";

                        StockSyncWorkDataSet currentDS = null;
                        List<StockSyncWorkDataSet> todoList = new List<StockSyncWorkDataSet>();
                        Dictionary<string, StockInfoToDo> stocksByEAN = new Dictionary<string, StockInfoToDo>();
                        Dictionary<string, StockInfoToDo> stocksByGENCODE = new Dictionary<string, StockInfoToDo>();

                        StringBuilder sqlFrom = new StringBuilder();
                        sqlFrom.AppendFormat(@"FROM article AS a 
                                        LEFT JOIN libtaille AS lt ON (lt.no_libtaille = a.no_libtaille)
                                        LEFT JOIN critcode AS cc ON (cc.no_critmod = a.no_critmod AND cc.no_libtaille = a.no_libtaille)
                                        LEFT JOIN code AS cco ON (cco.no_code = cc.no_code)
                                        LEFT JOIN critmod AS c ON (c.no_critmod = cc.no_critmod)
                                        LEFT JOIN modele AS m ON (m.no_modele = c.no_modele)
                                        WHERE
                                            a.quarantaine = 0 AND c.quarantaine = 0 AND m.quarantaine = 0 AND
                                            a.no_magasin IN ({2}) AND 
                                            lt.libelle <> '.' AND lt.libelle <> '' AND
                                            (a.t_lastmodif > '{0}' OR (a.t_lastmodif = '{0}' AND TRIM(cco.code::VARCHAR) > '{1}'))
                                        ", FormatString.SqlEscape(lastModif), FormatString.SqlEscape(lastCode), StringSQL.GenerationIN(Configuration.NosMagasinStock));
                        // OnlyUseEANToSync keeps type 0 codes only, which leaves the ean13
                        // matching with nothing to do.
                        if ((Configuration._SpecificConfig.Options & PrestaShopSyncOptions.OnlyUseEANToSync) > 0)
                            sqlFrom.Append(" AND cco.type = 0");

                        int workSize = 0;
                        // Per row, stock is the sum of stock minus qrev over all stock stores for
                        // the same critmod and size. Purchase price and price including tax come
                        // from the reference store. The last column is the current normal tax
                        // rate.
                        _Ctx.SQLReader(string.Format(@"SELECT cco.type, TRIM(cco.code::VARCHAR),
                                                                    a.t_lastmodif::VARCHAR,
                                                                    (SELECT SUM(stock-qrev) FROM article LEFT JOIN libtaille AS lt USING(no_libtaille) WHERE no_critmod = a.no_critmod AND article.no_libtaille = a.no_libtaille AND lt.libelle <> '.' AND lt.libelle <> '' AND  article.quarantaine = 0 AND no_magasin IN ({2})),
                                                                    (SELECT pa FROM article WHERE no_magasin = {4} AND no_critmod = a.no_critmod AND no_libtaille = a.no_libtaille),
                                                                    (SELECT pva FROM article WHERE no_magasin = {4} AND no_critmod = a.no_critmod AND no_libtaille = a.no_libtaille),
                                                                    (SELECT tt.taux FROM tauxtaxe AS tt LEFT JOIN taxe AS t ON (t.no_taxe = tt.no_taxe AND t.ordre = 1 AND t.quarantaine = 0) WHERE NOW() >= tt.date_debut AND NOW() < tt.date_fin AND t.no_pays = {3} AND t.no_groupe_taxe = m.no_groupe_taxe)
                                                                {0}
                                                                ORDER BY a.t_lastmodif ASC, TRIM(cco.code::VARCHAR) ASC
                                                                LIMIT {1}", sqlFrom.ToString(), SyncStocksPolarisWindowSize, StringSQL.GenerationIN(Configuration.NosMagasinStock), Configuration.NoPaysMagRef, Configuration.NoMagasinRef), delegate(SQLReaderResult result)
                        {
                            // Rows without a reference-store price are skipped entirely and do not
                            // move the cursor.
                            if (result.DataReader.GetString(5) != null)
                            {
                                string code = result.DataReader.GetString(1);
                                if (code != null)
                                    code = code.Trim();
                                if (currentDS == null || currentDS.WorkSize >= SyncStocksPrestaShopWindowSize)
                                {
                                    currentDS = new StockSyncWorkDataSet();
                                    todoList.Add(currentDS);
                                }
                                currentDS.t_lastmodif = result.DataReader.GetString(2);
                                currentDS.last_code = code;

                                decimal tauxTaxe = result.DataReader.GetDecimal(6);
                                StockInfoToDo info = new StockInfoToDo();
                                info.P_Stock = result.DataReader.GetInt32(3);
                                info.P_PA = result.DataReader.GetDecimal(4);
                                info.P_PVTTC = result.DataReader.GetDecimal(5);
                                // The net price is derived from the price including tax. At a rate
                                // of 0.2, 24 gives 20.0000 and 19.99 gives 16.6583; a rate of −1
                                // gives 0.
                                info.P_PVHT = tauxTaxe != -1 ? Math.Round(info.P_PVTTC / (1 + tauxTaxe), 4) : 0;

                                if (result.DataReader.GetInt32(0) == 0)
                                {
                                    currentDS.todoEAN.Add(code);
                                    // A code already seen in this pass keeps its first info,
                                    // although every batch that meets it still lists the code.
                                    if (!stocksByEAN.ContainsKey(code))
                                        stocksByEAN.Add(code, info);
                                }
                                else
                                {
                                    currentDS.todoGENCODE.Add(code);
                                    if (!stocksByGENCODE.ContainsKey(code))
                                        stocksByGENCODE.Add(code, info);
                                }
                                somethingHasBeenDone = true;
                                currentDS.WorkSize++;
                                workSize++;
                            }
                        });

                        // Same progress recount as in SyncPromos.
                        if (workSize + done > totalToDo)
                        {
                            totalToDo = 0;
                            done = 0;
                            _Ctx.SQLReader("SELECT COUNT(*) " + sqlFrom.ToString(), delegate(SQLReaderResult result)
                            {
                                totalToDo = result.DataReader.GetInt32(0);
                            });
                        }

                        foreach (StockSyncWorkDataSet ds in todoList)
                        {
                            if (ds.last_code != null)
                            {
                                // The percentage divides by 1 instead of by a total of zero.
                                _Ctx.Logs.DoStep("{0}/{1} ({2}%)", done, totalToDo, done * 100 / (totalToDo == 0 ? 1 : totalToDo));
                                if (useStockAvailables)
                                    _SyncStocksV5(ds, reservedStock, stocksByEAN, stocksByGENCODE);
                                else
                                    _SyncStocksV4(ds, reservedStock, stocksByEAN, stocksByGENCODE);

                                done += ds.WorkSize;
                                syncInfo.Set(_Ctx, 1, ds.t_lastmodif);
                                syncInfo.Set(_Ctx, 2, ds.last_code);
                            }
                        }
                    }
                }
            }
            finally
            {
                Monitor.Exit(syncObj);
            }
        }

        /// <summary>
        /// Customer round trip under lock slot 3: customer import, customer export, full address
        /// import, then address export, in that order.
        /// </summary>
        public void SyncClients()
        {
            object syncObj = _ObjsSync[3];
            if (!Monitor.TryEnter(syncObj, 1000))
            {
                _Ctx.Logs.Warning("La synchronisation des données clientèle est annulée car une autre est déjà en cours");
                return;
            }
            try
            {
                ImportCustomers(false); // On gère en premier car ECustomer ne gère pas les adresses
                ClientExporter.SyncChanges(true, false);
                // Attention, ça ne synchro pas en cascade !
                ImportAddresses(true);
                AdresseExporter.SyncChanges(true, false);
            }
            finally
            {
                Monitor.Exit(syncObj);
            }
        }
        

        #endregion

    }
}
