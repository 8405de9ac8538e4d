/*
 * Exercises the PrestaShop bridge against a ServeurPrestaShop on a free local port: catalogue
 * export and update, order import into till sales, IPS address tables, the cron refusal without
 * its licence option, stock, unpublishing, customer exchange and internet sale prices. AvecSite
 * creates a BaseDeTest from the shop schema, the shared Catalogue rows, the test's own rows and a
 * si_site row 1 whose config points at the server; it then builds a ReplicationDaemon on that
 * database, borrows one pooled connection for a ContexteReplicateur and returns it after the test.
 * Tests call PrestaShopWebService methods in order, product sync first where combinations are
 * needed, and read back the server's Donnees and the database.
 */
using System;
using System.Linq;
using global::RepGestionBase;
using global::RepGestionBase.Replication;
using global::RepGestionSQL;
using Magasin.Tests.RepGestionSQL;
using Stubs.PrestaShop;
using sydaZo.PrestaShop;
using sydaZo.PrestaShop.Cron;
using TemplateObjet;
using TemplateObjet.ParamsControl;
using Xunit;

namespace Magasin.Tests.sydaZo
{
    public class PrestaShopTests
    {
        /// <summary>
        /// Contexte d'un poste : chaque lecture prend sa connexion au pool (lectures imbriquées possibles),
        /// les écritures passent par le contexte du service.
        /// </summary>
        private sealed class ContexteDuPoste : ContexteMetier
        {
            private readonly ContexteReplicateur _Service;
            /// <summary>
            /// Shares the service's progress, SQL pool, user parameters, rights and licence; the
            /// remaining base arguments are fixed values.
            /// </summary>
            public ContexteDuPoste(ContexteReplicateur Service)
                : base(Service.ProgressTraitment, Service.RepEnvironment.Daemon.SqlPool, Service.UserParam, Service.Rights, false, "1", 0, Service.IOLicence, 0, false, false, 0, false, "")
            { _Service = Service; }
            /// <summary>
            /// Sends, file transfers and queued work are passed on unchanged to the service
            /// context.
            /// </summary>
            public override NoReturns SendToReplicateur(global::RepGestionBase.Replication.Instructions i, RepCommon.Constantes.RepPriorities p = RepCommon.Constantes.RepPriorities.Normal, RepCommon.Constantes.JobTypes j = RepCommon.Constantes.JobTypes.Standard, string[] m = null, bool d = false) { return _Service.SendToReplicateur(i, p, j, m, d); }
            public override NoReturns SendToReplicateur(global::RepGestionBase.Replication.RepJob Job) { return _Service.SendToReplicateur(Job); }
            public override string SendFilesToReplicateur(string f, string t = null) { return _Service.SendFilesToReplicateur(f, t); }
            public override string SendFilesToReplicateur(System.IO.Stream f, string t = null) { return _Service.SendFilesToReplicateur(f, t); }
            public override void EnqueueWork(RepCommon.RepQueuedWork w, DateTime d = default(DateTime)) { _Service.EnqueueWork(w, d); }
            /// <summary>
            /// Reports no transaction of its own, while Transaction, Commit and RollBack act on the
            /// service context's.
            /// </summary>
            public override bool IsTransaction { get { return false; } }
            public override ContexteTransaction Transaction() { return _Service.Transaction(); }
            public override NoReturns Commit() { return _Service.Commit(); }
            public override void RollBack() { _Service.RollBack(); }
            /// <summary>
            /// Locking hands back this same object and UnLock does nothing, so no lock is ever
            /// taken.
            /// </summary>
            public override ContexteMetier LockContexteMetier() { return this; }
            public override void UnLock() { }
        }

        /// <summary>Un magasin (1, caisse 9), un modèle « Pull » rouge en taille M publié sur le site 1, TVA 20 %.</summary>
        private const string Catalogue =
            "INSERT INTO pays (no_pays, codeiso, pays) VALUES (1, 'FR', 'France');" +
            "INSERT INTO magasin (no_magasin, code_magasin, no_pays, no_societe, nom, quarantaine) VALUES (1, 7, 1, 1, 'Lyon', 0);" +
            "INSERT INTO groupe_taxe (no_groupe_taxe, libelle) VALUES (1, 'Normal');" +
            "INSERT INTO taxe (no_taxe, no_groupe_taxe, no_pays, ordre, quarantaine) VALUES (1, 1, 1, 1, 0);" +
            "INSERT INTO tauxtaxe (no_tauxtaxe, no_taxe, taux, date_debut, date_fin, quarantaine) VALUES (1, 1, 0.2, '2000-01-01', '2100-01-01', 0);" +
            "INSERT INTO sous_famille (no_sous_famille, libelle, no_groupe_taxe, quarantaine) VALUES (1, 'Pulls', 1, 0), (2, 'Port', 1, 0);" +
            "INSERT INTO marque (no_marque, nom) VALUES (1, 'Laine et Cie');" +
            "INSERT INTO modele (no_modele, code_modele, libelle, no_marque, no_sous_famille, no_groupe_taxe, quarantaine, t_lastmodif) VALUES (1, 'M1', 'Pull', 1, 1, 1, 0, now());" +
            "INSERT INTO critmod (no_critmod, libelle, no_modele, quarantaine, t_lastmodif) VALUES (1, 'Rouge', 1, 0, now());" +
            "INSERT INTO si_critmod (no_critmod, no_si_site, published, t_lastmodif) VALUES (1, 1, 1, now());" +
            "INSERT INTO libtaille (no_libtaille, libelle, ordre) VALUES (1, 'M', 1);" +
            "INSERT INTO article (no_article, no_critmod, no_magasin, no_libtaille, pa, pva, stock, qrev, quarantaine, t_lastmodif) VALUES (1, 1, 1, 1, 20, 59.9, 5, 0, 0, now());" +
            "INSERT INTO code (no_code, code, type) VALUES (901, '3000000000017', 1), (902, '2000000000015', 0);" +
            "INSERT INTO critcode (no_code, no_critmod, no_libtaille) VALUES (901, 1, 1), (902, 1, 1);" +
            "INSERT INTO vendeur (no_vendeur, code_vendeur, nom, quarantaine) VALUES (1, 1, 'Web', 0);";

        /// <summary>
        /// Licence defaults to one without options or passphrase; tests pass another when they need
        /// it.
        /// </summary>
        private static void AvecSite(string Donnees, PrestaShopCatalogMethod Methode, Action<ContexteReplicateur, ServeurPrestaShop, BaseDeTest> Action, string Licence = "<licence id='t'></licence>")
        {
            // The port is taken first because both the server and the site config's URL need it.
            int port = Magasin.Tests.PortLibre.Donner();
            using (var serveur = new ServeurPrestaShop(port, "CLE"))
            {
                // Vendor 1 is the catalogue's only vendor; sub-family 2 ("Port" in Catalogue)
                // serves for shipping, miscellaneous and wrapping, and the order test finds the
                // shipping line on it.
                var config = new PrestaShopXmlConfig { URL = "http://127.0.0.1:" + port + "/", APIKey = "CLE", CatalogMethod = Methode, NoVendeur = 1, NoSousFamilleFraisDePort = 2, NoSousFamilleDivers = 2, NoSousFamilleEmballage = 2 };
                // Site 1 belongs to shop 1 with till 9, and its config XML has its quotes doubled
                // to fit the SQL literal.
                using (var b = new BaseDeTest(Cron.ExportComptaTests.SchemaMagasin() + Catalogue + Donnees
                    + "INSERT INTO si_site (no_si_site, no_magasin, caisse, quarantaine, config) VALUES (1, 1, 9, 0, '" + config.ToXml().Replace("'", "''") + "');"))
                {
                    var daemon = new ReplicationDaemon(new SqlConnectionsPool(b.ConnectionString)) { Licence = global::IOLicence.IOLicence.CreateLicenceFromString(Licence) };
                    var pt = new ProgressTraitment(null, "prestashop");
                    // One connection is borrowed for the whole test and handed back with Delock
                    // even when an assertion throws.
                    var conn = daemon.SqlPool.GetConnection(pt);
                    try { Action(new ContexteReplicateur(pt, new RepEnvironment(daemon, new ParamsValues(), "1"), conn), serveur, b); }
                    finally { daemon.SqlPool.Delock(conn); }
                }
            }
        }

        [Fact]
        public void Article_ExporteVersLaBoutique_PuisRelu()
        {
            AvecSite("", PrestaShopCatalogMethod.Strict, (ctx, serveur, b) =>
            {
                var ws = new PrestaShopWebService(ctx, new PrestaShopWebSiteConfiguration(ctx, 1));
                ws.SyncProducts();
                // The collected log entries become the failure message.
                Assert.False(ctx.Logs.HasErrors, string.Join("\n", ctx.Logs.Entries.Select(e => e.ToString())));
                // One model with one critmod in one size gives exactly one product and one
                // combination.
                Assert.Single(serveur.Donnees["products"]);
                Assert.Single(serveur.Donnees["combinations"]);
                // Relu de la boutique : le produit du modèle, sa déclinaison par le gencod.
                var produit = new global::sydaZo.PrestaShop.Objects.Product(ws);
                // The shop product is looked up by model number 1 and must load.
                Assert.True(produit.Load(ws.findNoProductForNoModele(1)));
                // Name in the current language, reference from code_modele and active flag are
                // joined into one string to compare at once.
                Assert.Equal("Pull|M1|True", ws.GetCurrentLangOf(produit.Name) + "|" + produit.Reference.Value + "|" + produit.Active.Value);
                // The combination takes code 901's gencod (type 1, not 902 of type 0), and its
                // price is the tax-free sale price: 59.9 / 1.2 = 49.916666..., written to six
                // decimals as 49.916667.
                Assert.Equal("3000000000017|49.916667", serveur.Lire("combinations", 1, "ean13") + "|" + serveur.Lire("combinations", 1, "price"));

                // Modèle renommé : le même produit est mis à jour, sans doublon.
                b.Scalaire("UPDATE modele SET libelle = 'Pull col V', t_lastmodif = now() + interval '1 minute'");
                ws.SyncProducts();
                Assert.Single(serveur.Donnees["products"]);
                Assert.Equal("Pull col V", serveur.Lire("products", 1, "name"));
            });
        }

        [Fact]
        public void CommandeWeb_ImporteeEnVenteDeCaisse()
        {
            // Payment 5 is the one the config below maps the shop's "Carte" payment to.
            AvecSite("INSERT INTO reglement (no_reglement, libelle, libellecourt, flag, quarantaine) VALUES (5, 'PrestaShop Carte', 'Carte', 0, 0);",
                PrestaShopCatalogMethod.Strict, (ctx, serveur, b) =>
            {
                // Two days ago and yesterday: the first order predates the second, so each import
                // pass has its own order.
                string hier = DateTime.Now.AddDays(-2).ToString("yyyy-MM-dd"), jour = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd");
                serveur.Ajouter("customers", "<customer><id_gender>2</id_gender><lastname>Durand</lastname><firstname>Ana</firstname><email>ana@example.org</email><newsletter>0</newsletter><active>1</active><date_upd>" + hier + " 09:00:00</date_upd></customer>");
                serveur.Ajouter("taxes", "<tax><rate>20.000</rate><active>1</active><name><language id=\"1\">TVA FR 20%</language></name></tax>");
                // Une commande (n°1) et ses détails : au premier passage, seule la date de la dernière commande est retenue.
                Func<string, int> commande = date =>
                {
                    // Totals: 2 × 59.90 tax included = 119.80 for the line, plus 5.00 shipping,
                    // gives 124.80 paid; state 2 is the state the import looks for.
                    int id = serveur.Ajouter("orders", "<order><id_customer>1</id_customer><id_shop>1</id_shop><current_state>2</current_state><payment>Carte</payment><invoice_date>" + date + " 10:05:00</invoice_date>"
                        + "<date_add>" + date + " 10:00:00</date_add><date_upd>" + date + " 10:05:00</date_upd><total_discounts>0</total_discounts><total_paid>124.80</total_paid>"
                        + "<total_shipping>5.00</total_shipping><carrier_tax_rate>20</carrier_tax_rate><total_wrapping>0</total_wrapping></order>");
                    // The detail line carries the combination's gencod, by which the article is
                    // found, and the tax-free unit price 49.916667.
                    serveur.Ajouter("order_details", "<order_detail><id_order>" + id + "</id_order><product_quantity>2</product_quantity><product_price>49.916667</product_price><reduction_percent>0</reduction_percent>"
                        + "<reduction_amount>0</reduction_amount><product_ean13>3000000000017</product_ean13><product_supplier_reference></product_supplier_reference><tax_rate>20</tax_rate><total_price_tax_incl>119.80</total_price_tax_incl><associations><taxes><tax><id>1</id></tax></taxes></associations></order_detail>");
                    // A history entry puts the order into state 2 at invoice time.
                    serveur.Ajouter("order_histories", "<order_history><id_order>" + id + "</id_order><id_order_state>2</id_order_state><date_add>" + date + " 10:05:00</date_add></order_history>");
                    return id;
                };
                commande(hier);
                var config = new PrestaShopWebSiteConfiguration(ctx, 1);
                // Orders in state 2 are imported and then set to state 4; the shop payment name
                // "Carte" maps to payment 5.
                config._SpecificConfig.ImportOrderState = "2";
                config._SpecificConfig.ImportedOrderState = "4";
                config._SpecificConfig.Reglements.Add(new PrestaShopReglement { Nom = "Carte", NoReglement = 5 });
                var ws = new PrestaShopWebService(ctx, config);
                ws.ImportSales();
                Assert.Equal(0L, b.Scalaire("SELECT count(*) FROM ligvte"));

                // The second order is dated after the first, so the next pass takes it.
                int no = commande(jour);
                ws.ImportSales();
                Assert.False(ctx.Logs.HasErrors, string.Join("\n", ctx.Logs.Entries.Select(e => e.ToString())));
                // The sale is on shop 1 and till 9 from si_site, dated on the order's day.
                Assert.Equal("1|9|" + jour, b.Scalaire("SELECT no_magasin || '|' || caisse || '|' || date_vte FROM entvte"));
                // The label joins the site number 1 and the order's id on the server.
                Assert.Equal("Commande PrestaShop 1 n°" + no, b.Scalaire("SELECT libelle FROM ligvte"));
                // L'article retrouvé par son gencod, puis les frais de port sur leur sous-famille ; la carte en règlement.
                Assert.Equal("2|1|119.80,1|2|5.00", b.Scalaire("SELECT string_agg(qt_vte || '|' || coalesce(no_critmod, no_sous_famille) || '|' || round(pvt, 2), ',' ORDER BY no_detvte) FROM detvte"));
                // The payments on method 5 add up to the order total, 119.80 + 5.00.
                Assert.Equal("124.80", b.Scalaire("SELECT round(sum(rg), 2)::text FROM modreg WHERE no_reglement = 5"));
                // The server's order now carries ImportedOrderState 4.
                Assert.Equal("4", serveur.Lire("orders", no, "current_state"));

                // Relancée, l'importation ne reprend pas la commande déjà passée en vente.
                ws.ImportSales();
                Assert.Equal(1L, b.Scalaire("SELECT count(*) FROM ligvte"));
            });
        }

        [Fact]
        public void SiteIPS_AdressesConvertiesVersPrestaShop_TablesSigneesRecues()
        {
            // Le site IPS 2 publie le modèle et nomme sa marque « laine-et-cie » ; le site PrestaShop 1 a reçu le catalogue.
            AvecSite("INSERT INTO si_site (no_si_site, quarantaine, main_domain_name) VALUES (2, 0, 'http://ips.example/');" +
                "INSERT INTO si_critmod (no_critmod, no_si_site, published) VALUES (1, 2, 1);" +
                "INSERT INTO si_marque (no_marque, no_si_site, smart_url) VALUES (1, 2, 'laine-et-cie');",
                PrestaShopCatalogMethod.Strict, (ctx, serveur, b) =>
            {
                // Products are synced first so that model 1 has a product id on site 1 to map to.
                new PrestaShopWebService(ctx, new PrestaShopWebSiteConfiguration(ctx, 1)).SyncProducts();
                // The station context wraps the service context for ConvertURL2PrestaShop.
                var poste = new ContexteDuPoste(ctx);
                // The server checks the host and signing phrase; "phrase" matches the passphrase
                // in the licence given below to AvecSite.
                serveur.HoteIPS = "ips.example";
                serveur.PhraseIPS = "phrase";
                // Maps IPS site 2 to PrestaShop site 1: the product key "1" and the brand's
                // smart_url "laine-et-cie" must both map to id "1".
                global::sydaZo.IPSIO.ipsSite.ConvertURL2PrestaShop(poste, 2, 1);
                Assert.Equal("1", serveur.CartesIPS["products"]["1"]);
                Assert.Equal("1", serveur.CartesIPS["manufacturers"]["laine-et-cie"]);

                // Signée d'une autre phrase, la table est refusée par le site.
                serveur.PhraseIPS = "autre";
                Assert.ThrowsAny<Exception>(() => global::sydaZo.IPSIO.ipsSite.ConvertURL2PrestaShop(poste, 2, 1));
            }, "<licence id='t' passphrase='phrase'></licence>");
        }

        [Fact]
        public void TacheCron_SansOptionPontPrestaShop_RefuseSansContacterLeSite()
        {
            AvecSite("", PrestaShopCatalogMethod.Strict, (ctx, serveur, b) =>
            {
                // The default licence has no options, so Execute returns an error result for site
                // 1, and the empty journal shows no request reached the server.
                var res = new PrestaShopCron().Execute(ctx, new PrestaShopCronArgs { No_Site = 1 }.ToXml(), "");
                Assert.True(res.IsError);
                Assert.Empty(serveur.Journal);
            });
        }

        [Fact]
        public void Stock_EnvoyeSurLaDeclinaison()
        {
            AvecSite("", PrestaShopCatalogMethod.Strict, (ctx, serveur, b) =>
            {
                var ws = new PrestaShopWebService(ctx, new PrestaShopWebSiteConfiguration(ctx, 1));
                ws.SyncProducts();
                // Stock goes after product sync, since it is written on the combination that sync
                // created.
                ws.SyncStocks();
                Assert.False(ctx.Logs.HasErrors, string.Join("\n", ctx.Logs.Entries.Select(e => e.ToString())));
                // The stock row of combination 1 must carry quantity 5, the article's stock in
                // Catalogue.
                var stock = serveur.Donnees["stock_availables"].Values.Single(x => x["id_product_attribute"].InnerText == "1");
                Assert.Equal("5", stock["quantity"].InnerText);
            });
        }

        [Fact]
        public void DeclinaisonDepubliee_RetireeDeLaBoutique()
        {
            AvecSite("", PrestaShopCatalogMethod.Strict, (ctx, serveur, b) =>
            {
                var ws = new PrestaShopWebService(ctx, new PrestaShopWebSiteConfiguration(ctx, 1));
                ws.SyncProducts();
                Assert.Single(serveur.Donnees["combinations"]);
                // Unpublished with a later modification time so Depublication picks the change up.
                b.Scalaire("UPDATE si_critmod SET published = 0, t_lastmodif = now() + interval '1 minute'");
                ws.Depublication();
                Assert.False(ctx.Logs.HasErrors, string.Join("\n", ctx.Logs.Entries.Select(e => e.ToString())));
                // Sa dernière déclinaison partie, le produit l'est aussi.
                Assert.Empty(serveur.Donnees["combinations"]);
                Assert.Empty(serveur.Donnees["products"]);
            });
        }

        [Fact]
        public void ClientDuSite_Importe_PuisSaModificationRenvoyee()
        {
            AvecSite("", PrestaShopCatalogMethod.Strict, (ctx, serveur, b) =>
            {
                // Customer updated yesterday, with the newsletter flag set.
                serveur.Ajouter("customers", "<customer><id_gender>2</id_gender><lastname>Durand</lastname><firstname>Ana</firstname><email>ana@example.org</email><newsletter>1</newsletter><active>1</active><date_upd>" + DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd HH:mm:ss") + "</date_upd></customer>");
                var ws = new PrestaShopWebService(ctx, new PrestaShopWebSiteConfiguration(ctx, 1));
                ws.SyncClients();
                // The imported customer becomes a member in a family of shop 1.
                Assert.Equal("Durand|ana@example.org|1", b.Scalaire("SELECT m.nom || '|' || m.mail || '|' || f.no_magasin FROM membre AS m JOIN familleclient AS f USING (no_familleclient)"));

                // Le nom changé en caisse repart (en capitales) vers le client de la boutique, sans en créer un autre.
                b.Scalaire("UPDATE membre SET nom = 'Martin', t_lastmaj = now() + interval '1 minute'");
                ws.SyncClients();
                Assert.False(ctx.Logs.HasErrors, string.Join("\n", ctx.Logs.Entries.Select(e => e.ToString())));
                Assert.Single(serveur.Donnees["customers"]);
                Assert.Equal("MARTIN", serveur.Lire("customers", 1, "lastname"));
            });
        }

        [Fact]
        public void SoldeInternet_PaliersEnvoyesEnPrixSpecifiques()
        {
            // Solde internet du magasin : -20 % dès hier, -40 % dans 3 jours, jusqu'à dans 10 jours.
            AvecSite("INSERT INTO soldeentete (no_soldeentete, code, internet, quarantaine, t_lastmodif) VALUES (1, '', true, 0, now());" +
                "INSERT INTO soldemagasin (no_soldemagasin, no_soldeentete, no_magasin, date1, date2, date_fin, quarantaine, t_lastmodif) VALUES (1, 1, 1, current_date - 1, current_date + 3, current_date + 10, 0, now());" +
                "INSERT INTO soldeprix (no_soldeprix, no_soldemagasin, no_article, p1, p2, p3, p4, p5, p6, quarantaine, t_lastmodif) VALUES (1, 1, 1, 0.2, 0.4, 0, 0, 0, 0, 0, now());",
                PrestaShopCatalogMethod.Strict, (ctx, serveur, b) =>
            {
                var ws = new PrestaShopWebService(ctx, new PrestaShopWebSiteConfiguration(ctx, 1));
                ws.SyncProducts();
                // SyncPromos runs after SyncProducts, as the prices target the product and
                // combination it created.
                ws.SyncPromos();
                Assert.False(ctx.Logs.HasErrors, string.Join("\n", ctx.Logs.Entries.Select(e => e.ToString())));
                // Both tiers, the current -20 % and the one starting in 3 days, go out as
                // percentage prices on product 1, combination 1.
                Assert.Equal(new[] { "1|1|percentage", "1|1|percentage" }, serveur.Donnees["specific_prices"].Values.Select(p => p["id_product"].InnerText + "|" + p["id_product_attribute"].InnerText + "|" + p["reduction_type"].InnerText).ToArray());
                // Reductions are parsed with invariant culture and come in tier order: p1 0.2 then
                // p2 0.4.
                Assert.Equal(new[] { 0.2m, 0.4m }, serveur.Donnees["specific_prices"].Values.Select(p => decimal.Parse(p["reduction"].InnerText, System.Globalization.CultureInfo.InvariantCulture)).ToArray());
            });
        }
    }
}
