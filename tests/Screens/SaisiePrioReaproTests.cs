/*
 * Opens the replenishment-priority form through its plugin entry against a test database. The
 * global connection pool is replaced for the duration of the test and restored afterwards. The
 * test then checks that the store lists leave out the quarantined store and that the suppliers
 * appear sorted by name.
 */
using System.Linq;
using AvForm;
using LienSGBDM;
using Magasin.Tests.RepGestionSQL;
using PlugIns;
using Xunit;
using SQL = global::RepGestionSQL;

namespace Magasin.Tests.Screens
{
    public class SaisiePrioReaproTests
    {
        [Fact]
        public void Entree_du_menu_ouvre_les_magasins_et_les_fournisseurs_de_la_base()
        {
            const string Donnees =
                "INSERT INTO magasin (no_magasin, code_magasin, nom, ville, quarantaine) VALUES (1, 7, 'Lyon', 'Lyon', 0), (2, 8, 'Nice', 'Nice', 0), (3, 9, 'Fermé', 'Pau', 1); UPDATE magasin SET jourouverture = 127;" +
                "INSERT INTO fournisseur (no_fournisseur, nom) VALUES (1, 'Grossiste B'), (2, 'Grossiste A');";
            using (var b = new BaseDeTest(Cron.ExportComptaTests.SchemaMagasin() + Donnees))
            {
                // SGBDM.ListeConnexions is global state, so the original pool is kept and put back
                // in the outer finally block. Without that, other tests would use the disposed
                // test database.
                SQL.SqlConnectionsPool Pool = SGBDM.ListeConnexions;
                SGBDM.ListeConnexions = new SQL.SqlConnectionsPool(b.ConnectionString);
                try
                {
                    // Single requires exactly one entry owned by StockIdeal.PluginInfos2.
                    // Launch(null) on that entry returns the form.
                    PluginEntry Entree = PluginManager.DefaultManager.GetAllEntries().Single(e => e.Owner is StockIdeal.PluginInfos2);
                    var f = (TransfertsAuto.SaisiePrioReapro)Entree.Launch(null);
                    try
                    {
                        System.Func<string, string> Lignes = Nom =>
                        {
                            var l = (global::Listes.BListView)f.Controls[Nom];
                            return string.Join("|", Enumerable.Range(0, l.Items.Count).Select(i => l.Items[i].Text));
                        };
                        // Le magasin en quarantaine n'est pas proposé ; les fournisseurs par nom.
                        Assert.Equal(2, f.Magasins.Count);
                        // The two store lists bMagE and bMagR must show the same stores in the
                        // same order.
                        Assert.Equal(Lignes("bMagE"), Lignes("bMagR"));
                        Assert.Contains("Lyon", Lignes("bMagE"));
                        Assert.DoesNotContain("Fermé", Lignes("bMagE"));
                        // The suppliers are inserted as B then A, so the A|B order must come from
                        // sorting by name.
                        Assert.Equal("Grossiste A|Grossiste B", Lignes("bFourn"));
                    }
                    finally { ((VForm)f).Kill(); }
                }
                finally { SGBDM.ListeConnexions = Pool; }
            }
        }
    }
}
