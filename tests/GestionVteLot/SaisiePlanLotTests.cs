/*
 * End-to-end tests of the lot plan entry window against a PostgreSQL database named by the
 * MAGASIN_DB environment variable. The constructor first makes a self-signed certificate with the
 * openssl command and starts a replication service on loopback. It then points the global SGBDM
 * replication link and connection pool at that service and database, and seeds a shop, models and
 * articles. Dispose puts the previous globals back and stops the service. The window type is
 * loaded by name from the assembly of BrowseSaisieQte: Champ reads its private fields and Appel
 * calls its private methods. Each test fills the window, calls Enregistrement, and pumps messages
 * until the plan has a key. It then checks the written rows with direct SQL.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using LienSGBDM;
using NetworkLayer.Comm;
using NetworkLayer.Utilitaires;
using Npgsql;
using RepClient;
using RepGestionSQL;
using TemplateObjet;
using Xunit;

namespace Magasin.Tests.GestionVteLot
{
    /// <summary>
    /// Le plan de lots saisi dans sa fenêtre (SaisiePlanLot) et enregistré par le service de réplication démarré
    /// sur la base MAGASIN_DB, puis relu.
    /// </summary>
    public class SaisiePlanLotTests : IDisposable
    {
        /// <summary>
        /// Scratch folder, unique to each test class instance. It holds the certificate files and
        /// the service configuration, and Dispose deletes it recursively.
        /// </summary>
        private readonly string _Dossier = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly global::RepDaemon.RepDaemon _Service;
        /// <summary>
        /// Field initializers run before the constructor body, so these capture the globals before
        /// they are replaced, and Dispose can restore them.
        /// </summary>
        private readonly RepStream _AncienLien = SGBDM.Replicateur;
        private readonly SqlConnectionsPool _AncienPool = SGBDM.ListeConnexions;
        /// <summary>
        /// If the type name is not found, GetType returns null, and every call to Champ or Appel
        /// then fails.
        /// </summary>
        private static readonly Type TFenetre = typeof(global::GestionVte.Lot.BrowseSaisieQte).Assembly.GetType("GestionVte.Lot.SaisiePlanLot");

        // Un magasin, un pull (critère, taille M) en stock, sa taxe.
        private const string Donnees =
            "DELETE FROM magasin WHERE no_magasin = 910005; DELETE FROM article WHERE no_article IN (910004, 910014) OR no_critmod IN (910002, 910012);" +
            "INSERT INTO magasin (no_magasin, nom, code_magasin, no_pays, no_monnaies, quarantaine) VALUES (910005, 'Lot Lille', 91, 1, 1, 0);" +
            "INSERT INTO groupe_taxe (no_groupe_taxe, libelle) VALUES (910006, 'TVA lots') ON CONFLICT DO NOTHING;" +
            "INSERT INTO taxe (no_taxe, no_groupe_taxe, no_pays, ordre, quarantaine) VALUES (910007, 910006, 1, 1, 0) ON CONFLICT DO NOTHING;" +
            "INSERT INTO tauxtaxe (no_tauxtaxe, no_taxe, date_debut, date_fin, taux, quarantaine) VALUES (910008, 910007, '2020-01-01', '2100-01-01', 0.2, 0) ON CONFLICT DO NOTHING;" +
            "INSERT INTO modele (no_modele, code_modele, libelle, quarantaine, no_groupe_taxe) VALUES (910001, 'PULLLOT', 'Pull', 0, 910006) ON CONFLICT DO NOTHING;" +
            "INSERT INTO critmod (no_critmod, libelle, no_modele, quarantaine) VALUES (910002, 'Rouge', 910001, 0) ON CONFLICT DO NOTHING;" +
            "INSERT INTO libtaille (no_libtaille, libelle, ordre) VALUES (910003, 'M', 1) ON CONFLICT DO NOTHING;" +
            "INSERT INTO article (no_article, no_critmod, no_libtaille, no_magasin, pa, pa_hc, pamp, pva, stock, quarantaine) VALUES (910004, 910002, 910003, 910005, 5, 4, 5, 15, 10, 0);" +
            // Un bonnet, pour un lot composé avec le pull.
            "INSERT INTO modele (no_modele, code_modele, libelle, quarantaine, no_groupe_taxe) VALUES (910011, 'BONNET', 'Bonnet', 0, 910006) ON CONFLICT DO NOTHING;" +
            "INSERT INTO critmod (no_critmod, libelle, no_modele, quarantaine) VALUES (910012, 'Gris', 910011, 0) ON CONFLICT DO NOTHING;" +
            "INSERT INTO article (no_article, no_critmod, no_libtaille, no_magasin, pa, pa_hc, pamp, pva, stock, quarantaine) VALUES (910014, 910012, 910003, 910005, 3, 2, 3, 10, 5, 0);";

        // Sous mono, VListView (009) peint par BeginPaint de user32, absent : l'erreur de peinture est écartée.
        private static void PeintureIgnoree(object s, System.Threading.ThreadExceptionEventArgs e) { }

        public SaisiePlanLotTests()
        {
            // The handler is attached before any form exists and is detached in Dispose, so it
            // does not outlive the test.
            Application.ThreadException += PeintureIgnoree;
            Directory.CreateDirectory(_Dossier);
            // Both openssl runs use the scratch folder as working directory, so k.pem, c.pem and
            // s.pfx end up there. The pfx has an empty export password and is the file named as
            // CertificateFile in the config.
            Openssl("req -x509 -newkey rsa:2048 -nodes -keyout k.pem -out c.pem -days 2 -subj /CN=localhost");
            Openssl("pkcs12 -export -in c.pem -inkey k.pem -out s.pfx -passout pass: -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
            NpgsqlConnectionStringBuilder Db = new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("MAGASIN_DB"));
            // Port 0 lets the system pick a free port. The port actually used is read back from
            // LocalPort when the stream is opened.
            RepConfig Config = new RepConfig { ListenAddress = "127.0.0.1", ListenPort = 0, CertificateFile = "s.pfx", NoMagasin = "1", NUR = 1 };
            // The service reaches the same database as the direct Npgsql checks, because both come
            // from MAGASIN_DB. A missing password becomes an empty string.
            Config.SQLServerURL = new VNWURL { Host = Db.Host, Port = (ushort)Db.Port, User = Db.Username, Password = Db.Password ?? "", Path = Db.Database };
            // A single user with the supervision token. Its login, "caisse", is the one the stream
            // opens with below.
            Config.Users = new[] { new RepConfig.Utilisateur { Login = "caisse", PasswordMD5 = "5eb65d433a752f20d1da4eb86c784c8a", No_Profil = 1, ProfilToken = TokenKind.Supervision } };
            _Service = new global::RepDaemon.RepDaemon(Path.Combine(_Dossier, "repdconf.xml"), Config);
            // If the service fails to start, the test fails with the service's last start error as
            // its message.
            Assert.True(_Service.Start(), Convert.ToString(_Service.LastStartError));
            ProgressTraitment Pt = new ProgressTraitment(null, "Essai");
            for (int i = 0; i < 5; i++) Pt.Stats.AddStep(new ProgressStep());
            // The global link and pool are swapped for ones bound to this service and database
            // before any window is created.
            SGBDM.Replicateur = new RepStream();
            SGBDM.Replicateur.Open(Pt, "127.0.0.1", "caisse", "secret", new OpenConfig(), _Service.LocalPort);
            SGBDM.ListeConnexions = new SqlConnectionsPool(Environment.GetEnvironmentVariable("MAGASIN_DB"));
            // Seed rows go in last, straight through Npgsql, once the service is running.
            Executer(Donnees);
        }

        public void Dispose()
        {
            // Teardown reverses the setup: the stream is closed before the old link is restored,
            // and the service is stopped before its folder is deleted.
            Application.ThreadException -= PeintureIgnoree;
            SGBDM.Replicateur.Close();
            SGBDM.Replicateur = _AncienLien;
            SGBDM.ListeConnexions = _AncienPool;
            _Service.Stop();
            Directory.Delete(_Dossier, true);
        }

        private void Openssl(string Args)
        {
            // Standard error is redirected and read to the end before WaitForExit, so openssl
            // cannot stall on a full pipe. The exit code is not looked at here.
            ProcessStartInfo Psi = new ProcessStartInfo("openssl", Args) { WorkingDirectory = _Dossier, UseShellExecute = false, RedirectStandardError = true };
            using (Process P = Process.Start(Psi)) { P.StandardError.ReadToEnd(); P.WaitForExit(); }
        }

        private static object Executer(string Sql)
        {
            // Opens a fresh connection for each call. ExecuteScalar returns the first column of
            // the first row (null when there is none), so each check shapes its SELECT to yield
            // one value.
            using (NpgsqlConnection C = new NpgsqlConnection(Environment.GetEnvironmentVariable("MAGASIN_DB")))
            {
                C.Open();
                using (NpgsqlCommand Cmd = new NpgsqlCommand(Sql, C)) return Cmd.ExecuteScalar();
            }
        }

        private static T Champ<T>(object Fenetre, string Nom)
        {
            // Reads a private instance field by name. A wrong name makes GetField return null, and
            // the call then throws.
            return (T)TFenetre.GetField(Nom, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Fenetre);
        }

        private static object Appel(object Fenetre, string Nom, params object[] Args)
        {
            // Calls a private instance method by name and returns its result boxed, which is why
            // the tests compare it with false as an object.
            return TFenetre.GetMethod(Nom, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Fenetre, Args);
        }

        /// <summary>Saisit, dans la ligne du lot de Qte unités, la nouvelle quantité et le nouveau prix (éditeur de la liste).</summary>
        private static void SaisitLot(Form f, int Qte, int NbLots, decimal Pv)
        {
            // Setting Value and then calling OnDataChanged makes the list switch to the lot of Qte
            // units, as the QteLot assertion confirms.
            Champ<MelnoBex.VNumericUpDown>(f, "vNumericQte").Value = Qte;
            Champ<MelnoBex.VNumericUpDown>(f, "vNumericQte").OnDataChanged();
            var grille = Champ<global::GestionVte.Lot.BrowseSaisieQte>(f, "vSaisieLotQuantite");
            Assert.Equal(Qte, grille.QteLot);
            // Column 5 takes the number of lots and column 7 the price. Each cell on row 0 is
            // opened, filled as text in the current culture's number format, then validated.
            foreach (var c in new[] { Tuple.Create(5, (decimal)NbLots), Tuple.Create(7, Pv) })
            {
                grille.EditCase(0, c.Item1);
                ((TextBox)grille.ControlSaisies[0]).Text = c.Item2.ToString(System.Globalization.CultureInfo.CurrentCulture);
                Assert.True(grille.ValideCase());
            }
        }

        private static void Attendre(Func<bool> Fin)
        {
            // Pumps Windows messages for at most 20 seconds, so work the window finishes on the
            // message loop can complete. The condition is evaluated once more at the end, so a
            // timeout fails the test.
            Stopwatch Chrono = Stopwatch.StartNew();
            while (!Fin() && Chrono.ElapsedMilliseconds < 20000)
                Application.DoEvents();
            Assert.True(Fin());
        }

        [Fact]
        public void PlanDeLots_SaisiParQuantite_EnregistrePuisRelu()
        {
            // The label is unique per run, so this plan can be told apart from plans left by
            // earlier runs on the same database.
            string Libelle = "Plan " + Guid.NewGuid().ToString("N");
            // Ouverte par son entrée du menu des ventes, comme le programme la propose (licence et droits du test).
            global::IOLicence.IOLicence Licence = global::IOLicence.IOLicence.CreateLicenceFromString("<licence id='t' magasins='2'></licence>");
            // Exactly one menu entry, under the given licence and rights, must open this window
            // type, otherwise Single throws.
            global::PlugIns.PluginEntry Entree = global::PlugIns.PluginManager.DefaultManager.GetEntriesByType(typeof(global::PlugIns.VFormPluginEntry), Licence,
                global::IOLicence.Rights.FromString("Rights_Create,Rights_Modify", false)).Single(e => e.CallEntry == TFenetre);
            Assert.Equal(new[] { "&Ventes", "Plan de &lots et promotions" }, Entree.Path);
            using (Form f = (Form)Entree.Launch(null))
            {
                Application.DoEvents();
                Champ<TextBox>(f, "vLibelle").Text = Libelle;
                Champ<AvControl.AvMultiMag>(f, "avMultiMag1").IncludeListMags(new List<string> { "910005" });
                // Forces criterion 910002, the red pull, as the selection.
                Champ<global::GestionVte.Lot.SelecteurCritMod>(f, "avListeRecherCriteres1").SetForceSelection("910002");
                // Deux lots du même pull dans le même magasin : 3 lots de 2 à 25, 1 lot de 3 à 30.
                SaisitLot(f, 2, 3, 25m);
                SaisitLot(f, 3, 1, 30m);
                // The test expects false back from Enregistrement(false). It then waits until the
                // plan key is set and the form is enabled again.
                Assert.Equal(false, Appel(f, "Enregistrement", false));
                Attendre(() => Champ<string>(f, "_No_Interne") != "" && f.Enabled);
                string Plan = Champ<string>(f, "_No_Interne");

                // Relu par la fenêtre après l'enregistrement : les deux lots ont leur numéro.
                var grille = Champ<global::GestionVte.Lot.BrowseSaisieQte>(f, "vSaisieLotQuantite");
                // Keys have the form magasin-lot size-size: shop 910005, lots of 2 or 3, and size
                // M (910003).
                Assert.NotEqual("", grille.DicSaisieLot["910005-2-910003"].No_Lot);
                Assert.NotEqual("", grille.DicSaisieLot["910005-3-910003"].No_Lot);
                Assert.Equal(30m, grille.DicSaisieLot["910005-3-910003"].Pv);

                Assert.Equal(Libelle, Executer("SELECT libelle FROM lotplan WHERE no_lotplan = " + Plan));
                Assert.Equal(910005L, Executer("SELECT no_magasin FROM lotplanmagasin WHERE no_lotplan = " + Plan));
                // Each lot gets its own model, coded from the pull's lowercased code plus -x and
                // the lot size. The prices are rounded to two places.
                Assert.Equal("2:25.00:pulllot-x2|3:30.00:pulllot-x3", Executer("SELECT string_agg(lo.qte || ':' || round(lp.pv, 2) || ':' || m.code_modele, '|' ORDER BY lo.qte) FROM lot lo " +
                    "JOIN lotprix lp ON lp.no_lot = lo.no_lot JOIN critmod c ON c.no_critmod = lo.no_critmod JOIN modele m ON m.no_modele = c.no_modele WHERE lo.no_lotplan = " + Plan));
                // Le transfert du stock vers les lots : un entête pour le magasin, que portent les lignes des deux lots.
                string Lots = "(SELECT no_critmod FROM lot WHERE no_lotplan = " + Plan + ")";
                // Selects every movement line under any header that has a line for a lot
                // criterion.
                string Lignes = "FROM ligmvt l JOIN detmvt d ON d.no_ligmvt = l.no_ligmvt WHERE l.no_entmvt IN (SELECT no_entmvt FROM ligmvt WHERE no_critmod IN " + Lots + ")";
                // Exactly one flag_type 11 header for shop 910005 carries lines on the lot
                // criteria.
                Assert.Equal(1L, Executer("SELECT count(DISTINCT e.no_entmvt) FROM entmvt e JOIN ligmvt l ON l.no_entmvt = e.no_entmvt JOIN lot lo ON lo.no_critmod = l.no_critmod " +
                    "WHERE lo.no_lotplan = " + Plan + " AND e.flag_type = 11 AND e.no_magasin = 910005"));
                // No lot line is left without a header.
                Assert.Equal(0L, Executer("SELECT count(*) FROM ligmvt WHERE no_entmvt IS NULL AND no_critmod IN " + Lots));
                // Worked quantities: 3 lots of 2 take 6 pulls out and 1 lot of 3 takes 3, hence -6
                // and -3. On the lot side, 3 and 1 come in.
                Assert.Equal("-6|-3|1|3", Executer("SELECT string_agg(d.qt_liv::text, '|' ORDER BY d.qt_liv) " + Lignes));
                // Les lignes côté lots portent l'article créé pour leur lot (son critère, la taille M) : un article par lot.
                Assert.Equal("1:910003|3:910003", Executer("SELECT string_agg(d.qt_liv || ':' || a.no_libtaille, '|' ORDER BY d.qt_liv) FROM ligmvt l JOIN detmvt d ON d.no_ligmvt = l.no_ligmvt " +
                    "JOIN article a ON a.no_article = d.no_article AND a.no_critmod = l.no_critmod WHERE l.no_critmod IN " + Lots));
                // Two articles exist on the lot criteria, one for each lot.
                Assert.Equal(2L, Executer("SELECT count(*) FROM article WHERE no_critmod IN " + Lots));
            }
        }
    
        [Fact]
        public void LotDeModeles_PullEtBonnet_EnregistrePuisRelu()
        {
            string Libelle = "Plan " + Guid.NewGuid().ToString("N");
            // The window is created directly by reflection, with a nonpublic constructor allowed,
            // and shown without going through the menu entry.
            using (Form f = (Form)Activator.CreateInstance(TFenetre, true))
            {
                f.Show();
                Application.DoEvents();
                Champ<TextBox>(f, "vLibelle").Text = Libelle;
                Champ<AvControl.AvMultiMag>(f, "avMultiMag1").IncludeListMags(new List<string> { "910005" });
                Champ<TabControl>(f, "vTabSaisie").SelectedIndex = 1;
                // Adds the pull's criterion and then the bonnet's. The model field then shows both
                // codes joined by +.
                Appel(f, "_AddModeleLot", "910002");
                Appel(f, "_AddModeleLot", "910012");
                Assert.Equal("PULLLOT+BONNET", Champ<global::GestionVte.Lot.ChampModele>(f, "champModele1").avModele.Text);
                var grille = Champ<global::GestionVte.Lot.BrowseSaisieQte>(f, "vListeQuantiteLot");
                // A single row, whose article data holds the two components.
                Assert.Equal(2, grille.Liste[0].DonneeArticle.Count);
                // The same cell editing as SaisitLot: 2 goes into column 5 and the price 22 into
                // column 7.
                foreach (var c in new[] { Tuple.Create(5, 2m), Tuple.Create(7, 22m) })
                {
                    grille.EditCase(0, c.Item1);
                    ((TextBox)grille.ControlSaisies[0]).Text = c.Item2.ToString(System.Globalization.CultureInfo.CurrentCulture);
                    Assert.True(grille.ValideCase());
                }
                Assert.Equal(false, Appel(f, "Enregistrement", false));
                Attendre(() => Champ<string>(f, "_No_Interne") != "" && f.Enabled);
                string Plan = Champ<string>(f, "_No_Interne");
                // Un lot d'une unité, au prix saisi, composé du pull et du bonnet ; la saisie est vidée.
                Assert.Equal("1:22.00:pulllot+bonnet:910002,910012", Executer("SELECT lo.qte || ':' || round(lp.pv, 2) || ':' || m.code_modele || ':' || " +
                    "(SELECT string_agg(lc.no_critmod::text, ',' ORDER BY lc.no_critmod) FROM lotcomposant lc WHERE lc.no_lotprix = lp.no_lotprix) FROM lot lo " +
                    "JOIN lotprix lp ON lp.no_lot = lo.no_lot JOIN critmod c ON c.no_critmod = lo.no_critmod JOIN modele m ON m.no_modele = c.no_modele WHERE lo.no_lotplan = " + Plan));
                Assert.Empty(Champ<global::GestionVte.Lot.ListeModeleLot>(f, "vListModeleLot").Liste);
            }
        }
}
}
