using System;
using System.Reflection;
using global::evroBex;
using LienSGBDM;
using TemplateObjet;
using Xunit;

namespace Magasin.Tests.Ventes
{
    /// <summary>
    /// Liste des débits en attente de l'écran de vente NF525 (F3, bouton de la zone débit).
    /// </summary>
    public class ListeDebitAttenteTests
    {
        // Journée 9711 (caisse 7 du magasin 97) : un ticket en attente (flag 1), un ticket clos, un ticket en attente annulé.
        internal const string Retrait =
            "DELETE FROM detvte WHERE no_ligvte BETWEEN 9721 AND 9723; DELETE FROM ligvte WHERE no_entvte = 9711; DELETE FROM entvte WHERE no_entvte = 9711; DELETE FROM vendeur WHERE no_vendeur = 9703;" +
            "DELETE FROM magasin WHERE no_magasin = 97; DELETE FROM monnaies WHERE no_monnaies = 97; DELETE FROM profil WHERE no_profil = 1;";
        // Une journée de vente lit tous les magasins avec leur monnaie : ceux qu'un autre test a laissés sans monnaie sont retirés.
        internal const string Journee = Retrait + "DELETE FROM magasin WHERE no_monnaies IS NULL;" +
            "INSERT INTO profil (no_profil, utilisateur, quarantaine) VALUES (1, 'caisse', 0);" +
            "INSERT INTO monnaies (no_monnaies, nom, symbole, quarantaine) VALUES (97, 'Euro', 'EUR', 0);" +
            "INSERT INTO magasin (no_magasin, nom, no_monnaies, no_pays, quarantaine, code_magasin) VALUES (97, 'Lille', 97, 1, 0, 97);" +
            "INSERT INTO vendeur (no_vendeur, code_vendeur, nom, prenom, quarantaine) VALUES (9703, 12, 'Durand', 'Léa', 0);" +
            "INSERT INTO entvte (no_entvte, date_vte, caisse, no_magasin, cloture, findejournee) VALUES (9711, '2026-03-10', 7, 97, false, false);";

        [Fact]
        public void DebitEnregistreEnAttente_Choisi_RenduParSonNumero()
        {
            using (var s = new SessionDeVente { Nettoyage = Retrait })
            {
                s.Sql(Journee +
                    "INSERT INTO ligvte (no_ligvte, no_entvte, n_debit, no_vendeur, vente, libelle, flag, annulation) VALUES " +
                    "(9721, 9711, 101, 9703, 0, 'table 4', 1, false), (9722, 9711, 102, 9703, 40, '', 0, false), (9723, 9711, 103, 9703, 10, '', 1, true);" +
                    // Le total du ticket est celui de ses lignes (ligvte.vente : la fidélité).
                    "INSERT INTO detvte (no_ligvte, pvt, quarantaine) VALUES (9721, 15, 0), (9721, 10, 0), (9721, 7, 1);");
                MetierJourneeVente jour = MetierJourneeVente.LoadEntVte(new ContexteFrontEnd(new ProgressTraitment(null, "test")), "9711");
                using (var liste = new global::Ventes.GestionVente.ListeDebitAttenteNF525(jour))
                {
                    var grille = (global::Listes.BListView)liste.Controls[0];
                    typeof(global::Ventes.GestionVente.ListeDebitAttenteNF525).GetMethod("OnLoad", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(liste, new object[] { EventArgs.Empty });
                    Assert.True(SessionDeVente.Attendre(() => grille.Items.Count > 0));
                    Assert.Equal(1, grille.Items.Count);
                    Assert.Equal("Durand Léa", grille.Items[0].data[1].donnee);
                    Assert.Equal(25m, grille.Items[0].data[2].donnee);
                    var poignee = grille.Handle; // la sélection d'une liste demande sa poignée
                    grille.Selected = 0;
                    typeof(global::Ventes.GestionVente.ListeDebitAttenteNF525).GetMethod("Choisir", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(liste, null);
                    Assert.Equal(9721L, liste.No_LigVte);
                    Assert.Null(liste.MetierDebit);
                }
            }
        }
    }
}
