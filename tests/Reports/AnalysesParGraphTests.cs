/*
 * Runs two graph analyses that read through the static SGBDM.ListeConnexions pool. Each test swaps
 * that pool for one on a temporary database seeded from the application's schema, and restores the
 * previous pool in finally so later tests see it unchanged. After Compute, the test polls with
 * SessionDeVente.Attendre until a series appears, then checks the series labels and values. The
 * hourly graph is also drawn to a PNG, which is read back from disk and checked for pixels in the
 * first series colour.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using AnalysesParGraph.CA;
using global::RepGestionSQL;
using LienSGBDM;
using Magasin.Tests.RepGestionSQL;
using VReport.Graphs;
using Xunit;

namespace Magasin.Tests.Reports
{
    public class AnalysesParGraphTests
    {
        /// <summary>
        /// Climbs from the test binaries' directory, one parent at a time, until it finds the
        /// schema file under 043_RepGestionBase, then returns the whole SQL script.
        /// </summary>
        private static string Schema()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "043_RepGestionBase", "src", "Schema", "magasin.sql")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            return File.ReadAllText(Path.Combine(dir, "043_RepGestionBase", "src", "Schema", "magasin.sql"));
        }

        /// <summary>
        /// CA moyen par heure du jour (filtre vide : aujourd'hui) : (pvt - remise) sommé par heure, barres dans
        /// l'ordre des heures, dessinées dans une image relue.
        /// </summary>
        [Fact]
        public void CAHoraire_DuJour_ParHeure_EnImage()
        {
            // Sale 1 is dated today and sale 2 yesterday. The detvte hours are built from
            // current_date, so the data fits the default "today" filter whatever day the test
            // runs.
            using (var b = new BaseDeTest(Schema() +
                "INSERT INTO entvte (no_entvte, date_vte) VALUES (1, current_date), (2, current_date - 1);" +
                "INSERT INTO ligvte (no_ligvte, no_entvte) VALUES (1, 1), (2, 2);" +
                "INSERT INTO detvte (no_ligvte, heure, pvt, remise) VALUES " +
                "(1, current_date + time '15:10', 30, 5), (1, current_date + time '10:05', 12, 0), (1, current_date + time '10:40', 8, 2), (2, current_date + time '11:00', 99, 0);"))
            {
                // The current pool is saved here because SGBDM.ListeConnexions is global state
                // shared with any other code using SGBDM.
                ISqlConnectionsPool avant = SGBDM.ListeConnexions;
                SGBDM.ListeConnexions = new SqlConnectionsPool(b.ConnectionString);
                try
                {
                    var graphe = new CAHoraire();
                    graphe.Compute();
                    // The series is checked only once Attendre has seen at least one. The test
                    // does not count on Compute having filled it on return.
                    global::Magasin.Tests.Ventes.SessionDeVente.Attendre(() => graphe.Stat.Series.Any());
                    // Single requires exactly one series in the graph.
                    Serie s = graphe.Stat.Series.Single().Value;
                    // 10 h : 12 + 8 - 2 = 18 ; 15 h : 25 ; la vente d'hier (11 h) n'y est pas.
                    Assert.Equal(new[] { "10 h", "15 h" }, s.Select(p => p.Libelle).ToArray());
                    Assert.Equal(new[] { 18m, 25m }, s.Select(p => p.Valeur).ToArray());

                    string fichier = Path.GetTempFileName();
                    try
                    {
                        // The 400 by 300 image is saved as PNG and reloaded, so the pixel count
                        // runs on the decoded file rather than on the in-memory bitmap.
                        using (Bitmap img = graphe.Stat.ToImage(400, 300)) img.Save(fichier, System.Drawing.Imaging.ImageFormat.Png);
                        using (Bitmap relue = new Bitmap(fichier))
                        {
                            // Counts every pixel whose ARGB exactly equals Statistique.Couleur(0).
                            // More than 1000 such pixels means the bars were really drawn, and the
                            // count is shown in the failure message.
                            int barre = 0;
                            for (int x = 0; x < relue.Width; x++)
                                for (int y = 0; y < relue.Height; y++)
                                    if (relue.GetPixel(x, y).ToArgb() == Statistique.Couleur(0).ToArgb()) barre++;
                            Assert.True(barre > 1000, barre.ToString());
                        }
                    }
                    finally { File.Delete(fichier); }
                }
                finally { SGBDM.ListeConnexions = (SqlConnectionsPool)avant; }
            }
        }

        /// <summary>
        /// Fréquentation par année sans filtre de session (le cas du front end) : toutes les années, lignes vendues comptées.
        /// </summary>
        [Fact]
        public void FrequentationAnnuel_SansFiltre_ParAnnee()
        {
            // 2024 has one sale line, 2025 has two, and sale 3 has no date. The expected 2024 = 1
            // and 2025 = 2 count lines rather than sum pvt, and the undated sale appears in no
            // year.
            using (var b = new BaseDeTest(Schema() +
                "INSERT INTO entvte (no_entvte, date_vte) VALUES (1, '2024-03-02'), (2, '2025-06-01'), (3, NULL);" +
                "INSERT INTO ligvte (no_ligvte, no_entvte) VALUES (1, 1), (2, 2), (3, 2), (4, 3);" +
                "INSERT INTO detvte (no_ligvte, pvt) VALUES (1, 10), (2, 5), (3, 7), (4, 1);"))
            {
                ISqlConnectionsPool avant = SGBDM.ListeConnexions;
                SGBDM.ListeConnexions = new SqlConnectionsPool(b.ConnectionString);
                try
                {
                    var graphe = new global::AnalysesParGraph.Frequentation.FrequentationAnnuel();
                    // Une erreur de lecture s'affiche (MessageBox) : elle est fermée, le graphe reste vide.
                    using (var Fermeture = new System.Windows.Forms.Timer { Interval = 50 })
                    {
                        // Every 50 ms, any open form whose type name contains "MessageBox" is
                        // given DialogResult OK, which closes it so the computation is not stuck
                        // waiting on the dialog.
                        Fermeture.Tick += (o, e) => { foreach (var Message in System.Windows.Forms.Application.OpenForms.OfType<System.Windows.Forms.Form>().Where(x => x.GetType().Name.Contains("MessageBox")).ToList()) Message.DialogResult = System.Windows.Forms.DialogResult.OK; };
                        Fermeture.Start();
                        graphe.Compute();
                        global::Magasin.Tests.Ventes.SessionDeVente.Attendre(() => graphe.Stat.Series.Any());
                    }
                    // Exactly one series is expected, labelled by year in ascending order.
                    Serie s = graphe.Stat.Series.Single().Value;
                    Assert.Equal(new[] { "2024", "2025" }, s.Select(p => p.Libelle).ToArray());
                    Assert.Equal(new[] { 1m, 2m }, s.Select(p => p.Valeur).ToArray());
                }
                finally { SGBDM.ListeConnexions = (SqlConnectionsPool)avant; }
            }
        }
    }
}
