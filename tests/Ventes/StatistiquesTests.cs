using System;
using Xunit;

namespace Magasin.Tests.Ventes
{
    /// <summary>
    /// Statistiques de la caisse (Ctrl+F8 de l'écran de vente) lues dans la base de la journée.
    /// </summary>
    public class StatistiquesTests
    {
        [Fact]
        public void JourneeDeLaCaisse_SansTicketsAnnulesNiEnAttente()
        {
            const string Retrait = "DELETE FROM detvte WHERE no_ligvte BETWEEN 9701 AND 9705; DELETE FROM modreg WHERE no_ligvte BETWEEN 9701 AND 9705; DELETE FROM ligvte WHERE no_ligvte BETWEEN 9701 AND 9705; DELETE FROM entvte WHERE no_entvte IN (9701, 9702); DELETE FROM reglement WHERE no_reglement IN (9701, 9702);";
            using (var s = new SessionDeVente { Nettoyage = Retrait })
            {
                s.Sql(Retrait +
                    "INSERT INTO entvte (no_entvte, date_vte, caisse, no_magasin) VALUES (9701, '2026-03-10', 2, 97), (9702, '2026-03-10', 3, 97);" +
                    "INSERT INTO reglement (no_reglement, libelle, type_reg) VALUES (9701, 'Espèces', 'es97'), (9702, 'Carte', 'cb97');" +
                    // Deux tickets comptés ; un annulé, un en attente, un d'une autre caisse.
                    "INSERT INTO ligvte (no_ligvte, no_entvte, vente, annulation, flag) VALUES (9701, 9701, 30, false, 0), (9702, 9701, 10, false, 0), (9703, 9701, 99, true, 0), (9704, 9701, 50, false, 1), (9705, 9702, 70, false, 0);" +
                    "INSERT INTO modreg (no_ligvte, no_reglement, rg) VALUES (9701, 9701, 20), (9701, 9702, 10), (9702, 9702, 10), (9703, 9701, 99), (9704, 9701, 50), (9705, 9701, 70);" +
                    // Le total d'un ticket est celui de ses lignes (ligvte.vente : la fidélité) ; une ligne retirée n'y est pas.
                    "UPDATE ligvte SET vente = 0 WHERE no_ligvte BETWEEN 9701 AND 9705;" +
                    "INSERT INTO detvte (no_ligvte, pvt, quarantaine) VALUES (9701, 30, 0), (9701, 5, 1), (9702, 10, 0), (9703, 99, 0), (9704, 50, 0), (9705, 70, 0);");
                using (var stats = new global::Ventes.Statistiques.Utilitaires())
                {
                    var liste = (global::Listes.BListView)stats.Controls[0];
                    stats.DataContextChange(new DateTime(2026, 3, 10), "97", 2);
                    stats.Show();
                    Assert.True(SessionDeVente.Attendre(() => liste.Items.Count > 0));
                    // Nombre, total, panier moyen, puis chaque règlement (par libellé).
                    Assert.Equal(new object[] { 2m, 40m, 20m, 20m, 20m }, new object[] { liste.Items[0].data[1].donnee, liste.Items[1].data[1].donnee,
                        liste.Items[2].data[1].donnee, liste.Items[3].data[1].donnee, liste.Items[4].data[1].donnee });
                    Assert.Equal("Carte", liste.Items[3].data[0].donnee);
                }
            }
        }
    }
}
