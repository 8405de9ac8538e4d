/*
 * Tests the Referencier screens against test databases. The brand-mapping window lists every brand
 * with the code that the chosen referencier gives it. A code typed into that list is written to
 * ref_marque through a sales session. A "code;label" file is imported into the mapping, and the
 * labels it can't match are returned. The EDI parser splits segments using the separators that the
 * UNA header declares.
 */
using System.Collections.Generic;
using System.Linq;
using global::RepGestionBase;
using global::RepGestionSQL;
using Magasin.Tests.RepGestionSQL;
using mellaNia.Common;
using Referencier.EDI;
using Referencier.Importateur;
using Referencier.TableRef;
using TemplateObjet;
using TemplateObjet.ParamsControl;
using Xunit;

namespace Magasin.Tests.Screens
{
    /// <summary>
    /// Référencier : fenêtre de mappage lue de la base, importation d'un fichier de mappage, analyseur EDI.
    /// </summary>
    public class ReferencierTests
    {
        /// <summary>
        /// Three brands and two referenciers. Referencier 1 maps Adidas to AD01, and referencier 2
        /// maps Nike to NK, so each referencier has exactly one code.
        /// </summary>
        private const string Donnees =
            "INSERT INTO marque (no_marque, nom) VALUES (1, 'Adidas'), (2, 'Nike'), (3, 'Puma');" +
            "INSERT INTO param_referencier (no_param_referencier, libelle, quarantaine) VALUES (1, 'Grossiste A', 0), (2, 'Grossiste B', 0);" +
            "INSERT INTO ref_marque (no_param_referencier, code_marque, no_marque) VALUES (1, 'AD01', 1), (2, 'NK', 2);";

        [Fact]
        public void MappageMarque_ListeLueDeLaBasePourLeReferencierChoisi()
        {
            using (var b = new BaseDeTest(Cron.ExportComptaTests.SchemaMagasin() + Donnees))
            using (var f = new RefMarque { SqlPool = new SqlConnectionsPool(b.ConnectionString) })
            {
                // La liste se dessine sous Mono (sans user32) : aucune erreur pendant le tracé.
                System.Exception trace = null;
                // Exceptions raised on the UI thread during painting would otherwise go unnoticed,
                // so they are captured through Application.ThreadException. The handler is removed
                // in the finally block so that later tests are not affected.
                System.Threading.ThreadExceptionEventHandler h = (s, e) => trace = e.Exception;
                System.Windows.Forms.Application.ThreadException += h;
                f.Show();
                f.Referencier = 1;
                try
                {
                    // Ten rounds of DoEvents with a 20 ms sleep pump messages for about 200 ms,
                    // letting the list draw before the check.
                    for (int i = 0; i < 10; i++) { System.Windows.Forms.Application.DoEvents(); System.Threading.Thread.Sleep(20); }
                }
                finally { System.Windows.Forms.Application.ThreadException -= h; }
                Assert.Null(trace);
                var liste = (global::Browse.Browse)f.Controls["browse1"];
                // Each row is rendered as "brand:code" from its text and its second sub-item. A
                // brand with no code under the current referencier shows an empty code, as Nike
                // and Puma do for referencier 1.
                System.Func<string> Lignes = () => string.Join("|", Enumerable.Range(0, liste.Items.Count).Select(i => liste.Items[i].Text + ":" + liste.Items[i].SubItems[1].Text));
                Assert.Equal("Adidas:AD01|Nike:|Puma:", Lignes());
                Assert.Equal("Grossiste A", ((AvTextBox.AvRechFile)f.Controls["avReferencier"]).Text);
                // Un autre référencier a ses propres codes.
                f.Referencier = 2;
                Assert.Equal("Adidas:|Nike:NK|Puma:", Lignes());
            }
        }

        [Fact]
        public void MappageMarque_CodeSaisiDansLaListeEcritParLeService()
        {
            using (var s = new Ventes.SessionDeVente())
            {
                // Stale mapping rows for brands 9101 and 9102 are deleted before the rows are
                // inserted, so a previous failed run can't affect the result.
                s.Sql("DELETE FROM ref_marque WHERE no_marque IN (9101, 9102); INSERT INTO marque (no_marque, nom) VALUES (9101, 'Referencier 9101'), (9102, 'Referencier 9102');" +
                    "INSERT INTO param_referencier (no_param_referencier, libelle, quarantaine) VALUES (9101, 'Grossiste 9101', 0);");
                // The cleanup deletes the mappings before the brands and the referencier that they
                // point to.
                s.Nettoyage = "DELETE FROM ref_marque WHERE no_marque IN (9101, 9102); DELETE FROM marque WHERE no_marque IN (9101, 9102); DELETE FROM param_referencier WHERE no_param_referencier = 9101;";
                using (var f = new RefMarque())
                {
                    f.Show();
                    f.Referencier = 9101;
                    var liste = (global::Browse.Browse)f.Controls["browse1"];
                    // Single fails unless exactly one row carries the brand label.
                    int ligne = Enumerable.Range(0, liste.Items.Count).Single(i => liste.Items[i].Text == "Referencier 9101");
                    // Un clic sur la cellule du code l'ouvre sur son éditeur ; le code tapé puis Tab est écrit dans ref_marque par le service.
                    var cellule = liste.Items[ligne].SubItems[1].Bounds;
                    // The click lands 5 px inside the code cell and halfway down it, which opens
                    // that cell's editor.
                    Ventes.SessionDeVente.Clic(liste, new System.Drawing.Point(cellule.X + 5, cellule.Y + cellule.Height / 2));
                    Assert.True(Ventes.SessionDeVente.Attendre(() => ((System.Windows.Forms.Control)liste.ControlSaisies[0]).ContainsFocus), "code en saisie");
                    // Tab écrit le code et ouvre l'éditeur de la ligne suivante, qui a le clavier quand l'écriture a fini : le code tapé puis Entrée y est écrit aussi.
                    Ventes.SessionDeVente.Frappe(f, System.Windows.Forms.Keys.T, System.Windows.Forms.Keys.B, System.Windows.Forms.Keys.OemMinus, System.Windows.Forms.Keys.D0, System.Windows.Forms.Keys.D1, System.Windows.Forms.Keys.Tab);
                    // The wait also requires the form to be enabled again, which marks that the
                    // write has finished. On failure, the message lists every code stored for
                    // referencier 9101.
                    Assert.True(Ventes.SessionDeVente.Attendre(() => s.Valeur("SELECT code_marque FROM ref_marque WHERE no_marque = 9101 AND no_param_referencier = 9101") == "tb-01" && f.Enabled), "premier code écrit : " + s.Valeur("SELECT string_agg(no_marque || '=' || code_marque, ',') FROM ref_marque WHERE no_param_referencier = 9101"));
                    // These keys go to the editor of the next row, brand 9102, and produce "rf92"
                    // followed by Enter.
                    Ventes.SessionDeVente.Frappe(f, System.Windows.Forms.Keys.R, System.Windows.Forms.Keys.F, System.Windows.Forms.Keys.D9, System.Windows.Forms.Keys.D2, System.Windows.Forms.Keys.Enter);
                    Assert.True(Ventes.SessionDeVente.Attendre(() => s.Valeur("SELECT code_marque FROM ref_marque WHERE no_marque = 9102 AND no_param_referencier = 9101") == "rf92"), "second code écrit : " + s.Valeur("SELECT string_agg(no_marque || '=' || code_marque, ',') FROM ref_marque WHERE no_param_referencier = 9101"));
                }
            }
        }

        [Fact]
        public void ImportationMappage_LibellesConnusMappesEtInconnusRendus()
        {
            using (var b = new BaseDeTest(Cron.ExportComptaTests.SchemaMagasin() + Donnees))
            {
                var pool = new SqlConnectionsPool(b.ConnectionString);
                var pt = new ProgressTraitment(null, "import");
                // The connection taken from the pool is given back with Delock in the finally
                // block, even if the import throws.
                var conn = pool.GetConnection(pt);
                try
                {
                    var ctx = new ContexteReplicateur(pt, new RepEnvironment(new ReplicationDaemon(pool), new ParamsValues(), "1"), conn);
                    // Adidas change de code, la casse du libellé ne compte pas ; Reebok est inconnue ; une ligne sans code est laissée.
                    var inconnus = InterfaceImportation.Importe(ctx, 1, TImp.Marque, new[] { "AD02;adidas", "PU;Puma", "RB;Reebok", ";Nike" }, TSeparateur.PointVirgule);
                    Assert.Equal(new[] { "Reebok" }, inconnus);
                    // The query covers all referenciers, so NK:2 from referencier 2 remains and
                    // AD01 no longer appears, which shows the code was replaced rather than added.
                    Assert.Equal("AD02:1,NK:2,PU:3", b.Scalaire("SELECT string_agg(code_marque || ':' || no_marque, ',' ORDER BY code_marque) FROM ref_marque"));
                }
                finally
                {
                    pool.Delock(conn);
                }
            }
        }

        [Fact]
        public void AnalyseurEDI_SeparateursDeLUNAEtLiberation()
        {
            var una = new mellaNia.EDI.UNA();
            // The UNA header declares ':' as the component separator, '+' as the element
            // separator, '?' as the release character and the apostrophe as the segment
            // terminator. UNA itself is not counted as a segment, and the CRLF between segments is
            // skipped.
            var segments = ParametrageEDI.Segments("UNA:+.? '\r\nUNH+1+PRICAT:D:96A'\r\nFTX+AAA+++Prix ?+10?' net'", una);
            Assert.Equal(2, segments.Count);
            // Element 0 holds the tag UNH and element 1 holds "1", so element 2 is PRICAT:D:96A
            // split into its three components.
            Assert.Equal(new[] { "PRICAT", "D", "96A" }, segments[0][2]);
            // Le caractère de libération garde le séparateur et l'apostrophe dans le texte.
            Assert.Equal("Prix +10' net", segments[1][4][0]);
        }
    }
}
