/*
 * Exercises the marketplace client against a local HTTP server that keeps orders, companies,
 * shops, stock lines and logins in lists the tests read back. Each database test builds a test
 * database from the shared schema plus seed rows and opens a replication daemon over it. It takes
 * one pooled connection, wraps it in a replication context and calls a MarketPlace operation. It
 * then checks both database rows and server state, and hands the connection back in finally. The
 * window and badge tests instead swap the current user's parameters and restore the previous ones
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using global::RepGestionBase;
using global::RepGestionBase.Replication;
using global::RepGestionSQL;
using Magasin.Tests.RepGestionSQL;
using Stubs.Velvovel;
using TemplateObjet;
using Xunit;

namespace Magasin.Tests.Velvovel
{
    /// <summary>Client de la marketplace (galreTo.MarketPlace) contre la marketplace de remplacement (stubs/Velvovel).</summary>
    public class MarketPlaceTests
    {
        // Magasin 7 (no 1), modèle PULL taxé à 20 %, EAN 3012345678901 ; règlement 50 ; sous-famille de port 60 ; vendeur 70.
        private const string Donnees =
            "INSERT INTO pays (no_pays, pays) VALUES (1, 'FRANCE');" +
            "INSERT INTO magasin (no_magasin, code_magasin, nom, no_pays, quarantaine) VALUES (1, 7, 'BOUTIQUE', 1, 0);" +
            "INSERT INTO groupe_taxe (no_groupe_taxe, libelle) VALUES (5, 'TVA');" +
            "INSERT INTO taxe (no_taxe, no_groupe_taxe, no_pays, ordre, quarantaine) VALUES (10, 5, 1, 1, 0);" +
            "INSERT INTO tauxtaxe (no_taxe, date, taux, quarantaine) VALUES (10, '2020-01-01', 0.2, 0);" +
            "INSERT INTO modele (no_modele, code_modele, libelle, no_groupe_taxe, quarantaine, unite) VALUES (5, 'PULL', 'Pull', 5, 0, 0);" +
            "INSERT INTO critmod (no_critmod, libelle, no_modele, pm, quarantaine) VALUES (10, 'ROUGE', 5, false, 0);" +
            "INSERT INTO libtaille (no_libtaille, libelle, ordre) VALUES (20, 'M', 2);" +
            "INSERT INTO code (no_code, code, type) VALUES (30, '3012345678901', 1);" +
            "INSERT INTO critcode (no_code, no_critmod, no_libtaille) VALUES (30, 10, 20);" +
            "INSERT INTO article (no_article, no_critmod, no_libtaille, no_magasin, stock, pa, pa_hc, pamp, pva, qvt, qvs) VALUES (100, 10, 20, 1, 5, 8, 7, 6, 20, 0, 0);" +
            "INSERT INTO reglement (no_reglement, libelle, quarantaine) VALUES (50, 'CB WEB', 0);" +
            "INSERT INTO sous_famille (no_sous_famille, libelle, quarantaine) VALUES (60, 'PORT', 0);" +
            "SELECT setval('article_no_article_seq', 1000);";

        /// <summary>
        /// Builds an order in the shape the server returns. Every order starts unexported
        /// ("exportee" is "0") for shop code 7, which the seed data maps to shop 1. The amounts are
        /// strings, and the details take any number of lines.
        /// </summary>
        private static Dictionary<string, object> Commande(string Id, string Statut, string Total, params object[] Details)
        {
            return new Dictionary<string, object> { { "id", Id }, { "statut", Statut }, { "exportee", "0" }, { "total", Total }, { "date", "2026-05-17" },
                { "code_magasin", "7" }, { "details", new List<object>(Details) } };
        }

        /// <summary>
        /// One order line keyed by EAN: the quantity is an int, while the unit and line prices stay
        /// strings as the server sends them.
        /// </summary>
        private static Dictionary<string, object> Detail(string Ean, int Qte, string Pvu, string Pvt)
        {
            return new Dictionary<string, object> { { "code_ean", Ean }, { "qte", Qte }, { "pvuttc", Pvu }, { "pvttc", Pvt } };
        }

        /// <summary>
        /// Account settings shared by the database tests. Imported sales go to till 99. Payment 50
        /// and shipping sub-family 60 are rows seeded in Donnees. Only shop "1" is listed, and a
        /// slash is appended to the server address to form the URL.
        /// </summary>
        private static galreTo.AdherentSync Adherent(ServeurVelvovel s)
        {
            return new galreTo.AdherentSync { URL = s.Url + "/", UserName = "adh", Password = "pw", Caisse = 99, No_Reglement = 50, No_Port = 60, No_Vendeur = 70,
                Magasins = new List<string> { "1" } };
        }

        [Fact]
        public void ImportationCommande_VenteDuJourPortEtCommandeMarqueeExportee()
        {
            // The server and the database are both disposed when the using blocks end, even if an
            // assertion fails.
            using (var s = new ServeurVelvovel(Magasin.Tests.PortLibre.Donner(), "adh", "pw"))
            using (var b = new BaseDeTest(global::Magasin.Tests.norteRo.QueVeuxTuTests.Schema() + Donnees))
            {
                // Commande 501 : 2 pulls à 20 € réglés 45 € (5 € de port) ; 502 : une référence inconnue, laissée ; 503 : encore proposée.
                s.Commandes.Add(Commande("501", "ENVOYEE", "45.00", Detail("3012345678901", 2, "20.00", "40.00")));
                // EAN 9999999999999 is not in the code table, so this order cannot be matched to
                // an article.
                s.Commandes.Add(Commande("502", "RECUE", "10.00", Detail("9999999999999", 1, "10.00", "10.00")));
                s.Commandes.Add(Commande("503", "PROPOSEE", "10.00", Detail("3012345678901", 1, "10.00", "10.00")));
                var param = new TemplateObjet.ParamsControl.ParamsValues();
                var daemon = new ReplicationDaemon(new SqlConnectionsPool(b.ConnectionString));
                var pt = new ProgressTraitment(null, "test");
                var conn = daemon.SqlPool.GetConnection(pt);
                try
                {
                    var ctx = new ContexteReplicateur(pt, new RepEnvironment(daemon, param, "1"), conn);
                    var market = new galreTo.MarketPlace(logger.ULog.AppLog, Adherent(s));
                    // Of the three orders only 503 is still proposed, so the count of orders in
                    // progress is 1; the sent and received orders are not counted.
                    Assert.Equal(1, market.CountCommandesEnCours());
                    // Par la tâche planifiée de la synchronisation, comme le service la lance.
                    var args = new galreTo.CronArgsGarant { AdherentSync = Adherent(s) };
                    // Reference import and order export are switched off on the task's own copy of
                    // the settings, leaving order import as the part this test observes.
                    args.AdherentSync.ImportationRef = args.AdherentSync.ExportationCde = false;
                    // The task takes its arguments as the XML text produced by ToXml, plus an
                    // empty extra string.
                    var res = new galreTo.TacheGarant().Execute(ctx, args.ToXml(), "");
                    Assert.False(res.IsError, res.Message);

                    // Une journée de la caisse 99 ; la vente porte la commande, ses 2 pulls et le port de 5 € ; réglée 45 €.
                    Assert.Equal("99|2026-05-17|MarketPlace : 501", b.Scalaire("SELECT e.caisse || '|' || e.date_vte || '|' || l.libelle FROM entvte AS e JOIN ligvte AS l USING (no_entvte)"));
                    // Detail rows in order are the two pullovers at 40.00 on critmod 10, then a
                    // shipping row with no critmod. The shipping row holds 5.00, which is the
                    // order total of 45 minus the 40 of the lines.
                    Assert.Equal("2:40.00:10|1:5.00:", b.Scalaire("SELECT string_agg(qt_vte || ':' || round(pvt, 2) || ':' || COALESCE(no_critmod::text, ''), '|' ORDER BY no_detvte) FROM detvte"));
                    // The payment rows add up to the order total, not to the sum of the article
                    // lines.
                    Assert.Equal(45m, Convert.ToDecimal(b.Scalaire("SELECT sum(rg) FROM modreg")));
                    // La mise à jour de journée a porté les 2 pièces vendues à l'article.
                    Assert.Equal(2, Convert.ToInt32(b.Scalaire("SELECT qvt FROM article WHERE no_article = 100")));
                    // Only 501 was imported and flagged exported on the server. Order 502, with
                    // its unknown EAN, and order 503, still proposed, keep "0".
                    Assert.Equal("1|0|0", string.Join("|", s.Commandes.ConvertAll(c => (string)c["exportee"])));
                }
                finally
                {
                    // Delock returns the connection to the pool whether or not the assertions
                    // passed.
                    daemon.SqlPool.Delock(conn);
                }
            }
        }
            [Fact]
        public void Referencier_ModeleCreeParSesCodesLeCodeConnuLaisse()
        {
            // Marque ACME codée « AC » par le référencier 1 ; sous-famille de code RFS PULL (TVA 5) ; le PULL existe déjà.
            const string Ref = "INSERT INTO param_referencier (no_param_referencier, libelle) VALUES (1, 'Garant');" +
                "INSERT INTO marque (no_marque, nom) VALUES (3, 'ACME');" +
                "INSERT INTO ref_marque (no_param_referencier, code_marque, no_marque) VALUES (1, 'AC', 3);" +
                "INSERT INTO sous_famille (no_sous_famille, code_rfs, libelle, no_groupe_taxe, quarantaine) VALUES (4, 'PULL', 'Pulls', 5, 0);";
            // Ref links brand code AC to brand 3 for referencer 1, and RFS code PULL to sub-family
            // 4, whose tax group 5 carries the seeded 20 % rate.
            using (var s = new ServeurVelvovel(Magasin.Tests.PortLibre.Donner(), "adh", "pw"))
            using (var b = new BaseDeTest(global::Magasin.Tests.norteRo.QueVeuxTuTests.Schema() + Donnees + Ref))
            {
                // Four empty category fields close each row, so every row has the 18 fields of the
                // header.
                string fin = ";\"\";\"\";\"\";\"\"";
                // The rows hold two new EANs for model JUPE in sizes L and M, and the EAN already
                // seeded for PULL M. PA is unquoted and PV quoted, both in hundredths, so 1250
                // becomes 12.50 and 2999 becomes 29.99.
                s.Referencier = "\"Gencod\";\"Code modele\";\"Niveau1\";\"Niveau2\";\"Niveau3\";\"Niveau4\";\"Code RFS\";\"Sous-famille\";\"Collection\";\"Saison\";\"Marque\";\"Taille\";\"PA\";\"PV\";\"Categorie1\";\"Categorie2\";\"Categorie3\";\"Categorie4\"\n" +
                    "\"3099999999999\";\"JUPE\";\"\";\"\";\"\";\"\";\"PULL\";\"\";\"\";\"\";\"AC\";\"L\";1250;\"2999\"" + fin + "\n" +
                    "\"3012345678901\";\"PULL\";\"\";\"\";\"\";\"\";\"PULL\";\"\";\"\";\"\";\"AC\";\"M\";800;\"2000\"" + fin + "\n" +
                    "\"3088888888888\";\"JUPE\";\"\";\"\";\"\";\"\";\"PULL\";\"\";\"\";\"\";\"AC\";\"M\";1250;\"2999\"" + fin + "\n";
                var daemon = new ReplicationDaemon(new SqlConnectionsPool(b.ConnectionString));
                // The daemon's temporary path is set to a fresh folder under the system temp
                // directory, with a trailing slash, before the reference file is fetched.
                daemon.Config.TmpPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "velvovel-" + Guid.NewGuid().ToString("N")) + "/";
                var pt = new ProgressTraitment(null, "test");
                var conn = daemon.SqlPool.GetConnection(pt);
                try
                {
                    var ctx = new ContexteReplicateur(pt, new RepEnvironment(daemon, new TemplateObjet.ParamsControl.ParamsValues(), "1"), conn);
                    var adherent = Adherent(s);
                    // Referencer 1 decides which brand codes apply, so AC resolves to brand 3
                    // through ref_marque.
                    adherent.No_Param_Referencier = "1";
                    new galreTo.MarketPlace(logger.ULog.AppLog, adherent).GetReferencier(ctx);

                    // Un modèle JUPE (marque par le code du référencier, sous-famille par le code RFS et sa TVA), une seule déclinaison.
                    Assert.Equal("3|4|5|1", b.Scalaire("SELECT m.no_marque || '|' || m.no_sous_famille || '|' || m.no_groupe_taxe || '|' || (SELECT count(*) FROM critmod AS c WHERE c.no_modele = m.no_modele) FROM modele AS m WHERE code_modele = 'JUPE'"));
                    // Ses deux codes (taille L créée, M reprise) et leurs articles au magasin 1, prix en centièmes ; le code connu n'est pas repris.
                    Assert.Equal("3088888888888:M:12.50:29.99|3099999999999:L:12.50:29.99", b.Scalaire(
                        "SELECT string_agg(co.code || ':' || lt.libelle || ':' || round(a.pa_hc, 2) || ':' || round(a.pva, 2), '|' ORDER BY co.code) FROM code AS co JOIN critcode AS cc USING (no_code) " +
                        "JOIN critmod AS c USING (no_critmod) JOIN modele AS m USING (no_modele) JOIN libtaille AS lt USING (no_libtaille) " +
                        "JOIN article AS a ON (a.no_critmod = cc.no_critmod AND a.no_libtaille = cc.no_libtaille AND a.no_magasin = 1) WHERE m.code_modele = 'JUPE'"));
                    // Three codes in all: the seeded one plus the two JUPE codes. The row for the
                    // known EAN was not inserted a second time.
                    Assert.Equal(3L, b.Scalaire("SELECT count(*) FROM code"));
                }
                finally
                {
                    daemon.SqlPool.Delock(conn);
                }
            }
        }

        [Fact]
        public void Fenetre_OuvreLesCommandesConnecteeAvecLeLoginAdmin()
        {
            // The current user's parameters are kept so finally can put them back for later tests.
            var avant = global::Parametre.CurrentUser.Params as TemplateObjet.ParamsControl.ParamsValues;
            try
            {
                var valeurs = new TemplateObjet.ParamsControl.ParamsValues();
                int port = Magasin.Tests.PortLibre.Donner();
                valeurs.SetValue("ParamsAdresseServeur", "http://127.0.0.1:" + port + "/");
                valeurs.SetValue("ParamsKeyMagasin", "cle mag");
                valeurs.SetValue("ParamsLogin", "admin");
                valeurs.SetValue("ParamsPW", "pw");
                // Connect installs these values as the current user's parameters, which the window
                // uses for its server address and login.
                global::Parametre.CurrentUser.Connect(valeurs);
                // The server accepts the admin login and password set above.
                using (var s = new ServeurVelvovel(port, "admin", "pw"))
                using (var f = new global::Velvovel.WebVelvovel())
                {
                    // Avec un login admin, la fenêtre se connecte avec lui (la clé du magasin ne sert pas).
                    f.Show();
                    // The server records each login it sees. Exactly one connection, made as
                    // admin, is expected once the window is shown.
                    Assert.Equal(new[] { "admin" }, s.Connexions);
                }
            }
            finally
            {
                // Restoring the saved parameters undoes the global change even when an assertion
                // fails.
                global::Parametre.CurrentUser.Connect(avant);
            }
        }

        [Fact]
        public void MagasinsSocieteEtStock_PubliesSurLaMarketPlace()
        {
            // Company 2 and the address fields of shop 1 are filled in so the published records
            // can be compared with the database.
            const string Fiches = "INSERT INTO societe (no_societe, nom, siret, mail1, tel1, adresse1, adresse2, adresse3, code_postal, ville, no_pays) VALUES (2, 'SOC', '123', 'a@b.fr', '01', '1 rue', '', '', '75001', 'Paris', 1);" +
                "UPDATE magasin SET no_societe = 2, mail1 = 'm@b.fr', tel1 = '02', adresse1 = '3 place', adresse2 = '', adresse3 = '', code_postal = '69001', ville = 'Lyon' WHERE no_magasin = 1;";
            using (var s = new ServeurVelvovel(Magasin.Tests.PortLibre.Donner(), "adh", "pw"))
            using (var b = new BaseDeTest(global::Magasin.Tests.norteRo.QueVeuxTuTests.Schema() + Donnees + Fiches))
            {
                // The server already knows company 40 under adherent code A1, with an outdated
                // name; setting Code_Adherent to A1 below ties the account to it.
                s.Societes.Add(new Dictionary<string, object> { { "id", "40" }, { "code_adherent", "A1" }, { "nom", "ancien" } });
                var daemon = new ReplicationDaemon(new SqlConnectionsPool(b.ConnectionString));
                var pt = new ProgressTraitment(null, "test");
                var conn = daemon.SqlPool.GetConnection(pt);
                try
                {
                    var ctx = new ContexteReplicateur(pt, new RepEnvironment(daemon, new TemplateObjet.ParamsControl.ParamsValues(), "1"), conn);
                    var adherent = Adherent(s);
                    adherent.Code_Adherent = "A1";
                    var market = new galreTo.MarketPlace(logger.ULog.AppLog, adherent);
                    // Shops and companies are published first, then the full stock of the listed
                    // shop.
                    market.GestionMagasin(ctx);
                    market.SendStock(ctx);

                    // Le magasin 7, inconnu de la marketplace, y est créé dans la société de l'adhérent ; la société prend la fiche de la base.
                    Assert.Equal("7|40|BOUTIQUE|Lyon|FRANCE", string.Join("|", new[] { "code_externe", "societe_id", "nom", "ville", "pays" }.Select(k => (string)s.Magasins.Single()[k])));
                    Assert.Equal("SOC|123|Paris", string.Join("|", new[] { "nom", "siret", "ville" }.Select(k => (string)s.Societes.Single()[k])));
                    // Each stock line reads shop code;EAN;quantity; article 100 has 5 in stock.
                    Assert.Equal(new[] { "7;3012345678901;5" }, s.Stock);
                    // Le stock sorti de 2 par le service (comme la validation d'un mouvement l'écrit) part au passage suivant.
                    DateTime passe = Convert.ToDateTime(b.Scalaire("SELECT localtimestamp"));
                    // The value -2 is applied as a delta: stock goes from 5 to 3.
                    ctx.SendToReplicateur(new InstMajArticle(100L, false, new Field("stock", -2)));
                    // With a timestamp, only articles changed after it are sent, so one line with
                    // 3 is appended rather than the full stock being sent again.
                    market.SendStock(ctx, passe);
                    Assert.Equal(new[] { "7;3012345678901;5", "7;3012345678901;3" }, s.Stock);
                }
                finally
                {
                    daemon.SqlPool.Delock(conn);
                }
            }
        }

        [Fact]
        public void CommandesFournisseurs_FichierDuMois()
        {
            // Le PULL M complet (niveaux, catégories, collection, saison, marque, sous-famille) commandé ce mois-ci.
            string mois = DateTime.Now.ToString("yyyy-MM-") + "01";
            // The order header is dated on the first of the current month, so the order falls into
            // this month's file.
            string Fiches = "INSERT INTO marque (no_marque, nom) VALUES (3, 'ACME');" +
                "INSERT INTO sous_famille (no_sous_famille, code_rfs, libelle, quarantaine) VALUES (4, 'R1', 'Pulls', 0);" +
                "INSERT INTO saison (no_saison, libelle) VALUES (6, 'HIVER');" +
                "INSERT INTO collection (no_collection, libelle) VALUES (8, 'C26');" +
                "INSERT INTO niveau1 (no_niveau1, libelle) VALUES (1, 'N1'); INSERT INTO niveau2 (no_niveau2, libelle) VALUES (1, 'N2');" +
                "INSERT INTO niveau3 (no_niveau3, libelle) VALUES (1, 'N3'); INSERT INTO niveau4 (no_niveau4, libelle) VALUES (1, 'N4');" +
                "INSERT INTO categorie1 (no_categorie1, libelle) VALUES (1, 'K1'); INSERT INTO categorie2 (no_categorie2, libelle) VALUES (1, 'K2');" +
                "INSERT INTO categorie3 (no_categorie3, libelle) VALUES (1, 'K3'); INSERT INTO categorie4 (no_categorie4, libelle) VALUES (1, 'K4');" +
                "UPDATE modele SET no_marque = 3, no_sous_famille = 4, no_categorie1 = 1, no_categorie2 = 1, no_categorie3 = 1, no_categorie4 = 1;" +
                "UPDATE critmod SET no_saison = 6, no_collection = 8, no_niveau1 = 1, no_niveau2 = 1, no_niveau3 = 1, no_niveau4 = 1;" +
                "INSERT INTO entcde (no_entcde, date_ent) VALUES (1, '" + mois + "');" +
                "INSERT INTO ligcde (no_ligcde, no_entcde, no_critmod) VALUES (1, 1, 10);" +
                "INSERT INTO detcde (no_detcde, no_ligcde, no_article, qt_cde, qt_ann) VALUES (1, 1, 100, 3, 0);";
            using (var s = new ServeurVelvovel(Magasin.Tests.PortLibre.Donner(), "adh", "pw"))
            using (var b = new BaseDeTest(global::Magasin.Tests.norteRo.QueVeuxTuTests.Schema() + Donnees + Fiches))
            {
                var daemon = new ReplicationDaemon(new SqlConnectionsPool(b.ConnectionString));
                daemon.Config.TmpPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "velvovel-" + Guid.NewGuid().ToString("N")) + "/";
                var pt = new ProgressTraitment(null, "test");
                var conn = daemon.SqlPool.GetConnection(pt);
                try
                {
                    var ctx = new ContexteReplicateur(pt, new RepEnvironment(daemon, new TemplateObjet.ParamsControl.ParamsValues(), "1"), conn);
                    var adherent = Adherent(s);
                    adherent.Code_Adherent = "A1";
                    // SetCdeFour returns the path of the file it wrote. PA 700 is pa_hc 7 × 100
                    // and PV 2000 is pva 20 × 100.
                    string fichier = new galreTo.MarketPlace(logger.ULog.AppLog, adherent).SetCdeFour(ctx);

                    // L'en-tête puis l'article commandé, prix en centièmes.
                    Assert.Equal(new[] {
                        "\"Gencod\";\"Code modele\";\"Niveau1\";\"Niveau2\";\"Niveau3\";\"Niveau4\";\"Code RFS\";\"Sous-famille\";\"Collection du modele\";\"Saison\";\"Marque\";\"Taille\";PA;PV;\"Categorie1\";\"Categorie2\";\"Categorie3\";\"Categorie4\"",
                        "\"3012345678901\";\"PULL\";\"N1\";\"N2\";\"N3\";\"N4\";\"R1\";\"Pulls\";\"C26\";\"HIVER\";\"ACME\";\"M\";700;2000;\"K1\";\"K2\";\"K3\";\"K4\"" },
                        System.IO.File.ReadAllLines(fichier));
                }
                finally
                {
                    daemon.SqlPool.Delock(conn);
                }
            }
        }

        [Fact]
        public void Pastille_CommandesProposeesSinonNC()
        {
            int port = Magasin.Tests.PortLibre.Donner();
            var avant = global::Parametre.CurrentUser.Params as TemplateObjet.ParamsControl.ParamsValues;
            string recu = null;
            // Records the text of each CustomInfos event; a null argument clears the recorded
            // value.
            PlugIns.PluginEntry.CustomInfosEventHandler h = (e, a) => recu = a == null ? null : a.TextInfos;
            // Calcul is private and static, so it is invoked by reflection to recompute the badge
            // on demand.
            var calcul = typeof(global::Velvovel.PluginParametrage).GetMethod("Calcul", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            var entree = global::Velvovel.IVelvovelPlugin.VelvovelEntry;
            entree.CustomInfos += h;
            try
            {
                // Sans login admin, la clé du magasin sert de login, sans mot de passe.
                var valeurs = new TemplateObjet.ParamsControl.ParamsValues();
                valeurs.SetValue("ParamsAdresseServeur", "http://127.0.0.1:" + port);
                valeurs.SetValue("ParamsKeyMagasin", "cle");
                valeurs.SetValue("ParamsLogin", "");
                valeurs.SetValue("ParamsPW", "");
                global::Parametre.CurrentUser.Connect(valeurs);
                // La fenêtre principale d'une session dont la licence porte le spécifique Velvovel montre la pastille.
                var licence = global::IOLicence.IOLicence.CreateLicenceFromString("<licence id='t' magasins='2'><list name='Specifiques'><value>Velvovel</value></list></licence>");
                // The licence lists the Velvovel specific, so the plugin entries passed to the
                // main window include the one whose toolbar button carries the badge.
                using (var fenetre = new global::FrontEnd.FenetrePrincipale(PlugIns.PluginManager.DefaultManager.GetEntriesByType(typeof(PlugIns.PluginEntry), licence, new global::IOLicence.Rights(true))))
                using (var s = new ServeurVelvovel(port, "cle", ""))
                {
                    s.Commandes.Add(Commande("1", "PROPOSEE", "10"));
                    s.Commandes.Add(Commande("2", "PRISE_EN_CHARGE", "10"));
                    s.Commandes.Add(Commande("3", "ENVOYEE", "10"));
                    // PROPOSEE and PRISE_EN_CHARGE orders are counted and ENVOYEE is not, giving
                    // 2.
                    calcul.Invoke(null, null);
                    Assert.Equal("2", recu);
                    fenetre.Show();
                    Assert.True(fenetre.BarreOutils.Visible);
                    // The first toolbar item is the plugin button, and its badge shows the same
                    // count.
                    Assert.Equal("2", Assert.IsType<MelnoBex.VToolStripButton>(fenetre.BarreOutils.Items[0]).PuceText);
                }
                // Marketplace injoignable : la pastille dit NC.
                calcul.Invoke(null, null);
                Assert.Equal("NC", recu);
            }
            finally
            {
                // The handler is detached from the static entry, so later tests do not write into
                // this test's variable.
                entree.CustomInfos -= h;
                global::Parametre.CurrentUser.Connect(avant);
            }
        }
    }
}
