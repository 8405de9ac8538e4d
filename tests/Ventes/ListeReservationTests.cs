/*
 * Loads a client's reservations and orders into the reservation list, chooses the single open
 * order and checks what the list returns. Rows are inserted through a sales session whose cleanup
 * script removes them again. Lecture and Choisir are private and are called by reflection. The
 * test waits until the grid has items before it checks them.
 */
using System;
using System.Reflection;
using global::GestionVteBis.Reservation;
using RepCommon;
using Xunit;

namespace Magasin.Tests.Ventes
{
    /// <summary>
    /// Liste des réservations et commandes des clients (F5 de l'écran de vente NF525).
    /// </summary>
    public class ListeReservationTests
    {
        [Fact]
        public void CommandesOuvertesDuClient_ChoixRendSonTotal()
        {
            // Deletes children before parents: order details, then lines, then headers, then
            // members. It runs before the inserts and again as the session's cleanup.
            const string Retrait = "DELETE FROM si_detcdecli WHERE no_si_ligcdecli BETWEEN 9741 AND 9743; DELETE FROM si_ligcdecli WHERE no_si_entcdecli BETWEEN 9731 AND 9733;" +
                "DELETE FROM si_entcdecli WHERE no_si_entcdecli BETWEEN 9731 AND 9733; DELETE FROM membre WHERE no_membre IN (9751, 9752);";
            using (var s = new SessionDeVente { Nettoyage = Retrait })
            {
                s.Sql(Retrait +
                    "INSERT INTO membre (no_membre, nom, prenom) VALUES (9751, 'Martin', 'Paul'), (9752, 'Petit', 'Anne');" +
                    // Commande ouverte du client 9751 (2 x 15 + 5 de port - 3 de remise), une commande annulée avant la vente, une commande d'un autre client.
                    "INSERT INTO si_entcdecli (no_si_entcdecli, date_cde, type_cde, no_membre, frais_port, remise, quarantaine, date_annulation) VALUES " +
                    "(9731, '2026-03-01', 0, 9751, 5, 3, 0, NULL), (9732, '2026-03-02', 0, 9751, 0, 0, 0, '2026-03-05'), (9733, '2026-03-03', 0, 9752, 0, 0, 0, NULL);" +
                    "INSERT INTO si_ligcdecli (no_si_ligcdecli, no_si_entcdecli, no_critmod) VALUES (9741, 9731, 2), (9742, 9732, 2), (9743, 9733, 2);" +
                    "INSERT INTO si_detcdecli (no_si_ligcdecli, no_libtaille, qte, pvuttc) VALUES (9741, 4, 2, 15), (9742, 4, 1, 9), (9743, 4, 1, 7);");
                // Shop 97, member 9751 and the sale date. Order 9732 was cancelled before this
                // date and 9733 belongs to member 9752, so a single row is expected.
                using (var liste = new ListeReservation("97", "9751", new DateTime(2026, 3, 10)))
                {
                    var grille = (global::Listes.BListView)liste.Controls[0];
                    typeof(ListeReservation).GetMethod("Lecture", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(liste, null);
                    Assert.True(SessionDeVente.Attendre(() => grille.Items.Count > 0));
                    Assert.Equal(1, grille.Items.Count);
                    var poignee = grille.Handle; // la sélection d'une liste demande sa poignée
                    grille.Selected = 0;
                    typeof(ListeReservation).GetMethod("Choisir", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(liste, null);
                    // Choisir closes the list with OK and exposes the chosen order's number, type,
                    // total and member.
                    Assert.Equal(System.Windows.Forms.DialogResult.OK, liste.DialogResult);
                    Assert.Equal("9731", liste.No_Si_EntCdeCli);
                    Assert.Equal(TypeCdeClient.COMMANDE, liste.TypeCommande);
                    // The total is the lines plus shipping minus the discount: 2 × 15 + 5 − 3 =
                    // 32.
                    Assert.Equal(32m, liste.MontantTotal);
                    Assert.Equal("9751", liste.No_MembreRet);
                }
            }
        }
    }
}
