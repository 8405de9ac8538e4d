/*
 * Checks the loyalty card logic on a throwaway database with one points card type, stored as
 * serialised XML. That type renews an expired card by 30 days and counts floating points over a
 * 2-month window. Card 9 of member 5 expired on 31 January and holds two floating batches. The
 * test loads the card, then checks its ident, its code, its remaining points and its renewal on 10
 * March.
 */
using System;
using global::RepGestionBase;
using global::torbeZo;
using Magasin.Tests.RepGestionSQL;
using TemplateObjet;
using Xunit;

namespace Magasin.Tests.evroBex
{
    public class CarteClientTests
    {
        [Fact]
        public void CarteEchue_ProlongeeSelonSonType_PointsFlottantsHorsFenetreIgnores()
        {
            var point = new TPoint { ActionCarte = TypeCarte.CartePoint, Validite = Validite.ProlongementDate, NbJour = 30, PointFlottant = true, NMoisPointFlottant = 2 };
            // The XML goes inside a single-quoted SQL literal, so each quote inside it is doubled.
            string xml = new SerialiseurOption(point).ToXml().Replace("'", "''");
            using (var b = new BaseDeTest(TestsSchema.Magasin() +
                "INSERT INTO typecarte (no_typecarte, libelle, paramobject, quarantaine) VALUES (1, 'points', '" + xml + "', 0);" +
                "INSERT INTO cartemagasin (no_magasin, no_typecarte) VALUES (1, 1);" +
                "INSERT INTO membre (no_membre, nom, ident) VALUES (5, 'Martin', 'M5');" +
                "INSERT INTO carte (no_carte, no_membre, no_typecarte, date_validite, n_point, n_passage, vente, quarantaine) VALUES (9, 5, 1, '2026-01-31', 10, 4, 80, 0);" +
                "INSERT INTO cartepointflottant (no_carte, datecreation, point, pointconso) VALUES (9, '2026-02-15', 20, 5), (9, '2025-12-20', 50, 0);" +
                "INSERT INTO code (no_code, code, type) VALUES (3, '2900000000094', 3);" +
                "INSERT INTO codecarte (no_carte, no_code) VALUES (9, 3);"))
                CartePrePayeeTests.AvecContexte(b, ctx =>
                {
                    // Loading with 5, the member inserted above, returns card 9, as the ident and
                    // code checks show.
                    var carte = MetierCarteClient.LoadFromCarteClient(ctx, null, 5)[0];
                    Assert.Equal("M5", carte.GetMembreIdent());
                    Assert.Equal("2900000000094", carte.GetCodes()[0].Code);
                    // Fenêtre de 2 mois avant le 1er mars : les points du 15 février comptent, pas ceux de décembre.
                    Assert.Equal(10 + 15, carte.GetPointFlottantRestant(new DateTime(2026, 3, 10)));

                    // Only the call with 1, the type number stored on card 9, renews it.
                    Assert.False(carte.MiseAJourDate(2, new DateTime(2026, 3, 10)));
                    Assert.True(carte.MiseAJourDate(1, new DateTime(2026, 3, 10)));
                    // 10 March plus NbJour 30 gives 9 April. Renewal also resets passages and
                    // sales to zero.
                    Assert.Equal(new DateTime(2026, 4, 9), carte.GetCarteClientDateValidite());
                    Assert.Equal(0, carte.GetCarteClientNPassage());
                    Assert.Equal(0m, carte.GetCarteClientVente());
                });
        }
    }
}
