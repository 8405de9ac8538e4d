/*
 * Checks how QueVeuxTu.Rechercher reads text typed or scanned at the till, against a database
 * built from the shop schema and, in most tests, one sample article. Each test sets No_Magasin or
 * the unit settings on a fresh QueVeuxTu and calls Rechercher with a test context. It then reads
 * back Action, the cleaned ChampRecherche and the typed results in Informations. The inputs cover
 * a return code, an unknown code, a movement prefix followed by text, client names, a card code, a
 * movement code and quantity multipliers.
 */
using System;
using System.Linq;
using System.IO;
using global::RepGestionSQL;
using Magasin.Tests.Reports;
using Magasin.Tests.RepGestionSQL;
using norteRo;
using Xunit;

namespace Magasin.Tests.norteRo
{
    /// <summary>La lecture des codes saisis ou scannés en caisse (QueVeuxTu.Rechercher) sur le schéma du magasin.</summary>
    public class QueVeuxTuTests
    {
        /// <summary>
        /// Trimming the trailing separator makes each GetDirectoryName call drop a real folder
        /// level rather than only the separator.
        /// </summary>
        internal static string Schema()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "043_RepGestionBase", "src", "Schema", "magasin.sql")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            return File.ReadAllText(Path.Combine(dir, "043_RepGestionBase", "src", "Schema", "magasin.sql"));
        }

        // Un article : modèle PULL, coloris ROUGE, taille M, EAN 3012345678901, 7 en stock au magasin 1.
        private const string Article =
            "INSERT INTO modele (no_modele, code_modele, libelle, quarantaine) VALUES (5, 'PULL', 'Pull col V', 0);" +
            "INSERT INTO critmod (no_critmod, libelle, no_modele, quarantaine) VALUES (10, 'ROUGE', 5, 0);" +
            "INSERT INTO libtaille (no_libtaille, libelle) VALUES (20, 'M');" +
            "INSERT INTO code (no_code, code, type) VALUES (30, '3012345678901', 0);" +
            "INSERT INTO critcode (no_code, no_critmod, no_libtaille) VALUES (30, 10, 20);" +
            "INSERT INTO article (no_critmod, no_libtaille, no_magasin, stock, quarantaine) VALUES (10, 20, 1, 7, 0);";

        [Fact]
        public void CodeRetourScanne_TrouveLArticleEnRetour()
        {
            using (var b = new BaseDeTest(Schema() + Article))
            {
                var q = new QueVeuxTu { No_Magasin = 1 };
                // The R marks a return; the 14 characters left, with a leading zero, still have to
                // match the 13-digit code of row 30.
                q.Rechercher(new ContexteDeTest(new SqlConnectionsPool(b.ConnectionString)), "R03012345678901");

                Assert.Equal(QueVeuxTu.TAction.Retour, q.Action);
                Assert.Equal("03012345678901", q.ChampRecherche);
                var a = Assert.IsType<QueVeuxTu.RetourArticle>(Assert.Single(q.Informations));
                Assert.Equal(QueVeuxTu.TAction.Retour, a.Action);
                Assert.Equal(10L, a.No_CritMod);
                Assert.Equal(20L, a.No_LibTaille);
                Assert.Equal("PULL", a.Code_Modele);
                // Stock 7 comes from the article row of shop 1, the shop set on the query.
                Assert.Equal(7, a.Stock);
            }
        }

        // Un code d'article inconnu fait chercher le texte entier partout (articles, clients, cartes, bons, vendeurs,
        // règlements, sous-familles, puis en texte libre) : rien n'est trouvé et l'action reste indéterminée.
        [Fact]
        public void CodeInconnu_ChercheParToutEtNeRendRien()
        {
            using (var b = new BaseDeTest(Schema() + Article))
            {
                var q = new QueVeuxTu { No_Magasin = 1 };
                q.Rechercher(new ContexteDeTest(new SqlConnectionsPool(b.ConnectionString)), "A3012345678902");

                Assert.Equal(QueVeuxTu.TAction.Indeterminer, q.Action);
                // The search field keeps the whole text in lower case, prefix letter included; its
                // last digit differs from the stored code.
                Assert.Equal("a3012345678902", q.ChampRecherche);
                Assert.Empty(q.Informations);
            }
        }

        // Le préfixe de mouvement suivi d'un texte (« ~*pull ») n'est pas un code de mouvement : la recherche ne lève rien.
        [Fact]
        public void PrefixeMouvementSuiviDUnTexte_ChercheSansErreur()
        {
            using (var b = new BaseDeTest(Schema() + Article))
            {
                var q = new QueVeuxTu { No_Magasin = 1 };
                q.Rechercher(new ContexteDeTest(new SqlConnectionsPool(b.ConnectionString)), "~*pull");
                Assert.Equal(QueVeuxTu.TAction.Indeterminer, q.Action);
            }
        }

        // Un nom tapé : deux clients Durand sans carte sont deux réponses (le choix du client s'ouvre) ; le code d'une
        // carte de type 3 (ARTICLE, les cartes importées) donne son client.
        [Fact]
        public void NomDeDeuxClientsSansCarte_DeuxReponses_CarteDeType3TrouveeParSonCode()
        {
            using (var b = new BaseDeTest(Schema() +
                "INSERT INTO membre (no_membre, nom, prenom, quarantaine) VALUES (1, 'Durand', 'Paul', 0), (2, 'Durand', 'Marie', 0), (3, 'Martin', 'Jean', 0);" +
                "INSERT INTO re_client (no_membre, champ) VALUES (1, 'durand'), (1, 'paul'), (2, 'durand'), (2, 'marie'), (3, 'martin'), (3, 'jean');" +
                "INSERT INTO carte (no_carte, no_membre, quarantaine) VALUES (9, 3, 0); INSERT INTO code (no_code, code, type) VALUES (50, '9999000000028', 3);" +
                "INSERT INTO codecarte (no_code, no_carte) VALUES (50, 9);"))
            {
                var q = new QueVeuxTu { No_Magasin = 1 };
                // durand matches the re_client words of members 1 and 2; member 3, the one with a
                // card, is not among the answers.
                q.Rechercher(new ContexteDeTest(new SqlConnectionsPool(b.ConnectionString)), "durand");

                Assert.Equal(new[] { "1", "2" }, q.Informations.Cast<QueVeuxTu.RetourClient>().Select(c => c.No_Membre).OrderBy(n => n).ToArray());
                q = new QueVeuxTu { No_Magasin = 1 };
                q.Rechercher(new ContexteDeTest(new SqlConnectionsPool(b.ConnectionString)), "9999000000028");
                // Code 50, of type 3, leads through codecarte to card 9 and so to member 3; OfType
                // ignores any other kind of result.
                Assert.Equal("3", Assert.Single(q.Informations.OfType<QueVeuxTu.RetourClient>()).No_Membre);
            }
        }

        // Le code d'un mouvement : 4 chiffres bas et 8 chiffres hauts de la clé, le bon de vente y mène à sa facture.
        [Fact]
        public void CodeMouvement_DonneLaFactureDeLaVente()
        {
            // The key is 12345678 shifted left 14 bits plus 42; the typed code below holds 0042
            // and 12345678, the two parts used here.
            long cle = (12345678L << 14) + 42;
            using (var b = new BaseDeTest(Schema() +
                string.Format("INSERT INTO mvtmagasin (no_mvtmagasin, code_ent, no_collection, typeent, soustype, maj, t_qt_cde, t_qt_mvtcde, t_qt_a, t_qt_mvt) VALUES ({0}, 9, 1, {1}, 0, 2, 0, 0, 0, 3), (77, 9, 1, {2}, 0, 2, 0, 0, 0, 3);",
                    cle, (int)TypeMvtMagasin.ventes, (int)TypeMvtMagasin.fctfinvte)))
            {
                var q = new QueVeuxTu();
                q.Rechercher(new ContexteDeTest(new SqlConnectionsPool(b.ConnectionString)), "~0042123456780");

                Assert.Equal(QueVeuxTu.TAction.Mvt, q.Action);
                var m = Assert.IsType<QueVeuxTu.Retourmvt>(Assert.Single(q.Informations));
                // Row 77 shares code_ent 9 and has the invoice type, so the result is row 77 and
                // not the sale row keyed by cle.
                Assert.Equal(77L, m.No_MvtMagasin);
                Assert.Equal((int)TypeMvtMagasin.fctfinvte, m.TypeEnt);
            }
        }

        [Theory]
        [InlineData("*3", RepCommon.SystemeMetrique.Unite, 3)]
        [InlineData("*1,5", RepCommon.SystemeMetrique.SM, 1500)]
        public void Multiplicateur_DonneLeFacteur(string Saisie, RepCommon.SystemeMetrique Systeme, int Facteur)
        {
            // Taille 1000 scales metric input: *1,5, read with a decimal comma, gives 1.5 × 1000 =
            // 1500, while *3 in units stays 3. No test database is made here; the pool only names
            // a host.
            var q = new QueVeuxTu { SystemeMetrique = Systeme, Taille = 1000 };
            q.Rechercher(new ContexteDeTest(new SqlConnectionsPool("Host=127.0.0.1")), Saisie);

            Assert.Equal(QueVeuxTu.TAction.Multiplicateur, q.Action);
            Assert.Equal(Facteur, Assert.IsType<QueVeuxTu.RetourMultiplicateur>(Assert.Single(q.Informations)).Facteur);
        }
    }
}
