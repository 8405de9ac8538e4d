/*
 * Checks the prepaid-card objects against a throwaway database built from the shop schema script
 * plus the rows each test adds. TestsSchema.Magasin supplies that script. AvecContexte opens one
 * pooled connection, wraps it in a replication context for the test body and hands the connection
 * back afterwards. The first test saves a card parameter and a card through the business objects
 * and reloads them. It then inserts rows directly to check what the till-side reader
 * CartePrePayeeFE and the code lookup see. The second test drives the password dialog on a live
 * form and checks that a wrong password never raises the validation event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using global::evroBex;
using global::RepGestionBase;
using global::RepGestionSQL;
using global::RepMetier;
using global::torbeZo;
using Magasin.Tests.RepGestionSQL;
using TemplateObjet;
using Xunit;

namespace Magasin.Tests.evroBex
{
    internal static class TestsSchema
    {
        /// <summary>
        /// Climbs from the folder of the test binaries through its parents until the schema script
        /// appears, then returns the script's full text; JourneeVenteTests builds its databases
        /// from it too.
        /// </summary>
        internal static string Magasin()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "043_RepGestionBase", "src", "Schema", "magasin.sql")))
                dir = Path.GetDirectoryName(dir);
            return File.ReadAllText(Path.Combine(dir, "043_RepGestionBase", "src", "Schema", "magasin.sql"));
        }
    }

    public class CartePrePayeeTests
    {
        /// <summary>
        /// Delock in the finally returns the connection to the pool even when an assertion inside
        /// the body throws; the environment gets no parameter values, unlike the sales-day tests.
        /// </summary>
        internal static void AvecContexte(BaseDeTest b, Action<ContexteMetier> Action)
        {
            var pool = new SqlConnectionsPool(b.ConnectionString);
            var env = new RepEnvironment(new ReplicationDaemon(pool), null, "1");
            var pt = new ProgressTraitment(null, "test");
            var conn = pool.GetConnection(pt);
            try { Action(new ContexteReplicateur(pt, env, conn)); }
            finally { pool.Delock(conn); }
        }

        [Fact]
        public void ParametreEtCarte_EnregistresPuisRelus()
        {
            using (var b = new BaseDeTest(TestsSchema.Magasin() + "INSERT INTO magasin (no_magasin, no_monnaies) VALUES (1, 1), (2, 1);"))
                AvecContexte(b, ctx =>
                {
                    MetierCPParam p = MetierCPParam.CreateFromCPParam(ctx);
                    p.SetCPParamLibelle("Carte 50");
                    p.SetCPParamNoCritMod(7);
                    p.OptionCP.TypeValidite = Validite.Vente;
                    p.OptionCP.NombreDeJour = 30;
                    p.OptionCP.FormatCode = "27<id>______<key>";
                    p.OptionCP.ValeurMax = true;
                    p.OptionCP.MaxValue = 100;
                    // Only shop 1 is attached, which the reload below checks against shop 2.
                    p.SetMagasin(new List<long> { 1 });
                    p.Sauvegarde(ctx);

                    MetierCPParam relu = MetierCPParam.LoadFromCPParam(ctx, p.GetCPParamNoCPParam());
                    Assert.True(relu.IsMagasin(1));
                    Assert.False(relu.IsMagasin(2));
                    Assert.Equal(30, relu.OptionCP.NombreDeJour);

                    var carte = new MetierCPCarte();
                    carte.SetMetierCPParam(relu);
                    carte.SetCPCarteDateEmit(new DateTime(2026, 3, 10));
                    // Plafonnée à la valeur maximale des paramètres.
                    carte.SetCPCarteValeur(150);
                    // The value 150 is requested, but ValeurMax with MaxValue 100 is what the
                    // value read back is held to.
                    carte.Sauvegarde(ctx);

                    MetierCPCarte lue = MetierCPCarte.LoadFromCPCarte(ctx, (long)carte.GetCPCarteNoCPCarte());
                    Assert.Equal(100m, lue.GetCPCarteValeur());
                    // Validity is the emission date plus NombreDeJour: 10 March 2026 + 30 days = 9
                    // April 2026.
                    Assert.Equal(new DateTime(2026, 4, 9), lue.GetCPCarteDateValidite());
                    Assert.Equal(p.GetCPParamNoCPParam(), lue.GetCPCarteNoCPParam());
                    // FormatCode begins with the literal 27, so the generated code does too.
                    Assert.StartsWith("27", lue.GetCodeCode());
                    Assert.True(lue.IsMagasin(1));

                    // Le paramètre, écrit sans quarantaine, est de ceux que la caisse propose (p.quarantaine = 0).
                    Assert.Equal(1L, b.Scalaire("SELECT count(*) FROM cp_param AS p WHERE p.quarantaine = 0"));
                    // Une carte vendue à la caisse (TCP_Carte : son code est un PCode, écrit avec son type) se retrouve par son code.
                    b.Scalaire(string.Format("INSERT INTO code (no_code, code, type) VALUES (50, '2700000000021', {0}); INSERT INTO cp_carte (no_cp_carte, no_code, no_cp_param, valeur) VALUES (60, 50, {1}, 40); SELECT 1",
                        (int)new global::GestionBase.ClassWrite.PCode().Type, p.GetCPParamNoCPParam()));
                    string code = "2700000000021";
                    global::GestionBase.ClassWrite.TCP_Carte trouvee = null;
                    // trouvee is set inside the reader callback and stays null if no card matches
                    // the code, which the next assertion catches.
                    ctx.SQLReader(delegate(SQLDirectReader Reader) { trouvee = global::GestionBase.ClassWrite.TCP_Carte.CreateCP_CarteCode(code, Reader); });
                    Assert.NotNull(trouvee);
                    Assert.Equal(40m, trouvee.Valeur);

                    // Un paramètre du magasin sans options (paramobject NULL) : la caisse lit les deux, lui avec les options par défaut.
                    b.Scalaire("INSERT INTO cp_param (no_cp_param, libelle, no_critmod, paramobject, quarantaine) VALUES (90, 'ancienne', 8, NULL, 0); INSERT INTO cp_magasin (no_cp_param, no_magasin) VALUES (90, 1); SELECT 1");
                    // Built on the same pool for shop 1 after both parameters exist: DicParam
                    // holds parameter p and row 90, and DicCritModParam keys them by critmod
                    // number as a string, 7 and 8.
                    var cartes = new global::GestionVteBis.Cartepaiement.CartePrePayeeFE(new ProgressTraitment(null, "caisse"), ctx.Pool, "1");
                    Assert.Equal(2, cartes.DicParam.Count);
                    Assert.Equal(30, cartes.DicCritModParam["7"].OptionCarte.NombreDeJour);
                    Assert.Equal(new OptionCP().TypeValidite, cartes.DicCritModParam["8"].OptionCarte.TypeValidite);
                });
        }

        [Fact]
        public void MotDePasseFaux_PuisFenetreFermee_CarteNonPrise()
        {
            using (var b = new BaseDeTest(TestsSchema.Magasin()))
            using (var Caisse = new Form())
            {
                var cartes = new global::GestionVteBis.Cartepaiement.CartePrePayeeFE(new ProgressTraitment(null, "caisse"), new SqlConnectionsPool(b.ConnectionString), "1");
                bool Prise = false;
                cartes.EvValidationPassWord += (o, e) => Prise = true;
                Caisse.Show();
                // The card carries password abc and value 20 and is usable in shop 1; the text
                // typed in the dialog is checked against PW.
                var carte = new global::norteRo.QueVeuxTu.RetourCarteInterne { Valeur = 20, PW = "abc" };
                carte.No_Magasins.Add("1");
                cartes.ControlDuMotDePasse(Caisse, carte, DateTime.Today, "1");
                // ControlDuMotDePasse returns with the dialog still open, so it is found among the
                // open forms; Single also proves only one was opened.
                var Demande = Application.OpenForms.OfType<global::GestionVteBis.Cartepaiement.EntrePass>().Single();
                // Un mot de passe faux, Valider : le message d'erreur est fermé, puis la fenêtre par sa croix.
                Demande.Controls.Find("vTextBox1", true)[0].Text = "xyz";
                using (global::Magasin.Tests.Ventes.SessionDeVente.Reponses(DialogResult.OK))
                    ((Button)Demande.Controls.Find("vOk", true)[0]).PerformClick();
                // A wrong password leaves the dialog open for another try rather than closing it.
                Assert.False(Demande.IsDisposed);
                Demande.Close();
                // Closing by the window instead of Valider must not count as a validated card.
                Assert.False(Prise);
            }
        }
    }
}
