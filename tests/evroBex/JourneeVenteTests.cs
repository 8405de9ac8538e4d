/*
 * Exercises the sales-day and ticket business objects, MetierJourneeVente and MetierDebit, on a
 * test database built from the shop schema, the shared Donnees rows and each test's extra SQL.
 * Most tests go through AvecJournee. It writes the day of 10 March 2026 for shop 1, till 2, and
 * passes the database, context and day to the test body. Test bodies open tickets with CreateDebit
 * and add lines, payments or cards. They then check computed discounts, rights, the detvte flag
 * and stored rows through b.Scalaire. The float test and the save-and-reload test build their own
 * context, the first so it can switch on float management before the environment exists.
 */
using System;
using global::evroBex;
using global::RepGestionBase;
using global::RepGestionBase.Replication;
using global::RepGestionSQL;
using global::norteRo;
using Magasin.Tests.RepGestionSQL;
using TemplateObjet;
using TemplateObjet.ParamsControl;
using Xunit;

namespace Magasin.Tests.evroBex
{
    public class JourneeVenteTests
    {
        /// <summary>
        /// These are the base rows shared by every test here: one profile, the euro and shop 1. A
        /// cash payment has type_reg ES, the name AddModReg uses. There is seller 3, and a 20 % tax
        /// valid from 2020 to 2100 that covers both 10 March 2026 and today. Article 5 is priced
        /// 15, with barcode 2000000000053 reached through critcode.
        /// </summary>
        private const string Donnees =
            "INSERT INTO profil (no_profil, utilisateur, quarantaine) VALUES (1, 'caisse', 0);" +
            "INSERT INTO monnaies (no_monnaies, nom, symbole, quarantaine) VALUES (1, 'Euro', 'EUR', 0);" +
            "INSERT INTO magasin (no_magasin, nom, no_monnaies, no_pays, quarantaine, code_magasin) VALUES (1, 'Lille', 1, 1, 0, 1);" +
            "INSERT INTO reglement (no_reglement, flag, libelle, libellecourt, no_monnaies, quarantaine, type_reg) VALUES (1, 2097152, 'Espèces', 'ESP', 1, 0, 'ES');" +
            "INSERT INTO vendeur (no_vendeur, code_vendeur, nom, prenom, quarantaine) VALUES (3, 12, 'Durand', 'Léa', 0);" +
            "INSERT INTO groupe_taxe (no_groupe_taxe, libelle) VALUES (1, 'TVA');" +
            "INSERT INTO taxe (no_taxe, no_groupe_taxe, no_pays, ordre, quarantaine) VALUES (1, 1, 1, 1, 0);" +
            "INSERT INTO tauxtaxe (no_tauxtaxe, no_taxe, date_debut, date_fin, taux, quarantaine) VALUES (1, 1, '2020-01-01', '2100-01-01', 0.2, 0);" +
            "INSERT INTO sous_famille (no_sous_famille, libelle) VALUES (8, 'Pulls');" +
            "INSERT INTO modele (no_modele, code_modele, libelle, quarantaine, unite, tailleenvente, no_sous_famille, no_groupe_taxe) VALUES (1, 'M1', 'Pull', 0, 0, 1, 8, 1);" +
            "INSERT INTO critmod (no_critmod, libelle, no_modele, quarantaine, no_collection) VALUES (2, 'Rouge', 1, 0, 1);" +
            "INSERT INTO libtaille (no_libtaille, libelle) VALUES (4, 'M');" +
            "INSERT INTO article (no_article, no_critmod, no_libtaille, quarantaine, no_magasin, pva) VALUES (5, 2, 4, 0, 1, 15);" +
            "INSERT INTO code (no_code, code, type) VALUES (6, '2000000000053', 0);" +
            "INSERT INTO critcode (no_critmod, no_libtaille, no_code) VALUES (2, 4, 6);";

        // Deux articles du plan de lots du magasin : 10 % de remise, portée par un règlement de remise automatique.
        private const string Promotion =
            "INSERT INTO reglement (no_reglement, flag, libelle, libellecourt, no_monnaies, quarantaine, type_reg) VALUES (2, 40374272, 'Remise promo', 'RU', 1, 0, 'ru');" +
            "INSERT INTO lotplan (no_lotplan, libelle) VALUES (1, 'Printemps');" +
            "INSERT INTO lotplanmagasin (no_lotplan, no_magasin) VALUES (1, 1);" +
            "INSERT INTO promogroup (no_promogroup, pourcentage, libelle, vterfs, solde, isnonlimite, isfixe, pvfixe, isdernier, isroundeuro, no_lotplan) VALUES (1, 0.1, 'Duo', false, false, false, false, 0, false, false, 1);" +
            "INSERT INTO promounite (no_promounite, filtrexml, no_promogroup, qte, quarantaine) VALUES (1, '', 1, 2, 0);";

        /// <summary>
        /// Builds the database from the schema, Donnees and the test's extra SQL, then creates and
        /// saves the sale day of 10 March 2026 for shop 1, till 2, before the body runs. The body
        /// therefore always finds one entvte row already written.
        /// </summary>
        private static void AvecJournee(string Sql, Action<BaseDeTest, ContexteMetier, MetierJourneeVente> Action)
        {
            using (var b = new BaseDeTest(TestsSchema.Magasin() + Donnees + Sql))
            {
                var pool = new SqlConnectionsPool(b.ConnectionString);
                // No_Profil 1 points at the seeded profile row.
                var env = new RepEnvironment(new ReplicationDaemon(pool), new ParamsValues { No_Profil = "1" }, "1");
                var pt = new ProgressTraitment(null, "test");
                var conn = pool.GetConnection(pt);
                try
                {
                    var ctx = new ContexteReplicateur(pt, env, conn);
                    MetierJourneeVente jour = MetierJourneeVente.CreateMetierJourneeVente(ctx, new DateTime(2026, 3, 10), 1, 2);
                    jour.Sauvegarde(ctx);
                    Action(b, ctx, jour);
                }
                finally
                {
                    // Returns the connection even when the body's assertions throw.
                    pool.Delock(conn);
                }
            }
        }

        [Fact]
        public void Promotion_DeuxArticles_RemiseAutomatique()
        {
            AvecJournee(Promotion, (b, ctx, jour) =>
            {
                MetierDebit ticket = jour.CreateDebit(ctx, 3);
                // Comme à l'écran : la quantité changée relance les promotions de la journée.
                ticket.AddDetail(ctx, 5, QueVeuxTu.TAction.Article, 1, 15m).SetFacteur(2);
                // SetFacteur(2) brings the line to 2 × 15 = 30, which meets the two-unit rule, and
                // 10 % of 30 gives 3. The discount may be stored negative, so only its size is
                // compared.
                MetierDebit.ModReg remise = ticket.RechercherRemise(RepCommon.ComportementReglement.AUTO);
                Assert.NotNull(remise);
                Assert.Equal(3m, Math.Abs(remise.Rg));
            });
        }

        [Fact]
        public void CarteFidelite_PalierAtteint_RemiseSousLeTicketAppliquee()
        {
            // Dès un article sur le ticket, la carte donne 5 de remise : le ticket de 15 la garde entière.
            var fidelite = new global::torbeZo.TFidelite { ActionCarte = global::torbeZo.TypeCarte.Fidelite, Declancheur = global::torbeZo.Declancheur.MonoMagasin, NbPalier = 1, Avantage = global::torbeZo.Avantage.Cadeau_Montant };
            fidelite.Paliers.Add(1);
            fidelite.ListMontant.Add(5);
            // Quotes are doubled so the serialised options fit inside the single-quoted SQL
            // literal below.
            string xml = new global::torbeZo.SerialiseurOption(fidelite).ToXml().Replace("'", "''");
            // The payment's flag is the CARTE_REMISE behaviour, the one RechercherRemise looks for
            // after CalCulCarte.
            string Carte = string.Format("INSERT INTO reglement (no_reglement, flag, libelle, libellecourt, no_monnaies, quarantaine, type_reg) VALUES (2, {0}, 'Remise carte', 'RF', 1, 0, 'RF');", (int)RepCommon.ComportementReglement.CARTE_REMISE) +
                "INSERT INTO typecarte (no_typecarte, libelle, paramobject, quarantaine) VALUES (1, 'fidélité', '" + xml + "', 0);" +
                "INSERT INTO cartemagasin (no_magasin, no_typecarte) VALUES (1, 1);" +
                "INSERT INTO carte (no_carte, no_typecarte, quarantaine) VALUES (9, 1, 0);";
            AvecJournee(Carte, (b, ctx, jour) =>
            {
                MetierDebit ticket = jour.CreateDebit(ctx, 3);
                ticket.AddDetail(ctx, 5, QueVeuxTu.TAction.Article, 1, 15m);
                ticket.AddCarte(ctx, 9);
                // The card's discount is computed here, once the line and the card are both on the
                // ticket.
                ticket.CalCulCarte();
                MetierDebit.ModReg remise = ticket.RechercherRemise(RepCommon.ComportementReglement.CARTE_REMISE);
                Assert.NotNull(remise);
                // Unlike the promotion test, the sign is asserted: the card discount reads +5, the
                // whole tier amount, since the ticket of 15 exceeds it.
                Assert.Equal(5m, remise.Rg);
            });
        }

        [Fact]
        public void RenduPlusGrandQueLesEspecesDonnees_DroitDeRemboursementDemande()
        {
            // Ticket de 15 : 30 en carte, 10 en espèces, 25 rendus ; 15 des espèces rendues sortent du tiroir.
            string Carte = string.Format("INSERT INTO reglement (no_reglement, flag, libelle, libellecourt, no_monnaies, quarantaine, type_reg) VALUES (2, {0}, 'Carte', 'CB', 1, 0, 'CB');", (int)RepCommon.ComportementReglement.Carte);
            AvecJournee(Carte, (b, ctx, jour) =>
            {
                MetierDebit ticket = jour.CreateDebit(ctx, 3);
                ticket.AddDetail(ctx, 5, QueVeuxTu.TAction.Article, 1, 15m);
                // Payments are named by type_reg, CB from this test's row and ES from Donnees; the
                // sum 30 + 10 - 25 equals the ticket's 15.
                ticket.AddModReg("CB", 30m);
                ticket.AddModReg("ES", 10m);
                ticket.AddModReg("ES", -25m);
                // The right is built with the same constant in both positions; the check needs an
                // equal entry in the ticket's list of rights.
                Assert.Contains(new global::IOLicence.QDroit(global::IOLicence.CSTRights.Vente_Remboursement_Autorisation, global::IOLicence.CSTRights.Vente_Remboursement_Autorisation), ticket.GetDroit());
            });
        }

        [Theory]
        [InlineData(1, (short)2)]
        [InlineData(0, (short)-1)]
        public void JourneeInvalide_DateFutureOuCaisseHorsLimites_PasEcrite(int Jours, short Caisse)
        {
            // La journée du 10 mars, caisse 2, s'écrit (AvecJournee) ; demain, ou une caisse hors de 0 à 9999, est refusée.
            AvecJournee("", (b, ctx, jour) =>
            {
                // Case (1, 2) is tomorrow on a valid till; case (0, -1) is today on a till below
                // zero.
                MetierJourneeVente autre = MetierJourneeVente.CreateMetierJourneeVente(ctx, DateTime.Today.AddDays(Jours), 1, Caisse);
                Assert.Throws<InvalidOperationException>(() => autre.Sauvegarde(ctx));
                // The rejected save leaves the table with just the day AvecJournee wrote.
                Assert.Equal(1L, b.Scalaire("SELECT count(*) FROM entvte"));
            });
        }

        [Fact]
        public void LigneChangeeDeGroupeEdition_SeulLeGroupeEcritDansLeFlag()
        {
            AvecJournee("", (b, ctx, jour) =>
            {
                MetierDebit ticket = jour.CreateDebit(ctx, 3);
                var ligne = ticket.AddDetail(ctx, 5, QueVeuxTu.TAction.Article, 1, 15m);
                ligne.GroupeEdit = 1;
                // The second assignment must replace the first: if group 1's bits stayed, the flag
                // would read 0x100 | 0x200 = 0x300.
                ligne.GroupeEdit = 2;
                ticket.AddModReg("ES", 15m);
                // Saved with a cash payment equal to the ticket of 15.
                ticket.Sauvegarde(ctx);
                // Le groupe 2 occupe les bits 8 à 15 : 0x200.
                Assert.Equal(0x200, b.Scalaire("SELECT flag FROM detvte"));
            });
        }

        [Fact]
        public void RemiseEnBanque_JourneeSansVente_RienEnCaisse()
        {
            // Les sommes des règlements d'une journée sans vente sont NULL : elles se lisent 0.
            AvecJournee("", (b, ctx, jour) => Assert.Equal(0m, jour.CalCulRemiseEnBanque(ctx).EspeseEnCaisse));
        }

        [Fact]
        public void TypeDeReglement_ComparaisonAvecLeFlagDuReglement()
        {
            // Le règlement 1 est en espèces : il n'est pas une carte.
            AvecJournee("", (b, ctx, jour) => Assert.Equal("True|False", jour.GetReglement(1L).IsComportementReglement(RepCommon.ComportementReglement.Espece) + "|" +
                jour.GetReglement(1L).IsComportementReglement(RepCommon.ComportementReglement.Carte)));
        }

        [Fact]
        public void OuvertureDuTiroir_CompteeSurUnPosteNeuf()
        {
            AvecJournee("", (b, ctx, jour) =>
            {
                // Le poste n'a pas encore de ligne : la première ouverture la crée, la suivante la compte.
                MetierJourneeVente.CptOpenTiroir(ctx);
                MetierJourneeVente.CptOpenTiroir(ctx);
                // A single row holding 2 proves the second call incremented the row the first one
                // created; two separate rows would read 1,1.
                Assert.Equal("2", Convert.ToString(b.Scalaire("SELECT string_agg(tiroir::text, ',') FROM caisses_log")));
            });
        }

        [Fact]
        public void NouvelleJournee_FondDeCaisseAvecLesEspecesDeLaVeille()
        {
            // La veille (caisse 0 du magasin 1) : fond 100, remise en banque 50 ; 120 en espèces, 300 en carte, 10 de frais de caisse
            // (les types des règlements comme le paramétrage les écrit).
            string Veille = string.Format("UPDATE reglement SET flag = {0} WHERE no_reglement = 1;", (int)RepCommon.ComportementReglement.Espece) +
                string.Format("INSERT INTO reglement (no_reglement, flag, libelle, libellecourt, no_monnaies, quarantaine, type_reg) VALUES (3, {0}, 'Carte', 'CB', 1, 0, 'CB'), (4, {1}, 'Frais', 'FR', 1, 0, 'FR');",
                    (int)RepCommon.ComportementReglement.Carte, (int)RepCommon.ComportementReglement.fFraisCaisse) +
                "INSERT INTO entvte (no_entvte, no_magasin, caisse, date_vte, quarantaine) VALUES (20, 1, 0, CURRENT_DATE - 1, 0);" +
                "INSERT INTO gestioncaisse (no_entvte, no_monnaies, fondcaisse, remiseespece) VALUES (20, 1, 100, 50);" +
                "INSERT INTO ligvte (no_ligvte, no_entvte, n_debit) VALUES (200, 20, 1);" +
                "INSERT INTO modreg (no_ligvte, no_reglement, rg, valeurdevise, quarantaine) VALUES (200, 1, 120, 0, 0), (200, 3, 300, 0, 0), (200, 4, 10, 0, 0);";
            // Builds its own context because the float option must be set in the parameters before
            // the environment is made.
            using (var b = new BaseDeTest(TestsSchema.Magasin() + Donnees + Veille))
            {
                var pool = new SqlConnectionsPool(b.ConnectionString);
                var param = new ParamsValues { No_Profil = "1" };
                // Turns on cash-float management, which the expected float below depends on.
                param.SetValue("ParamsVenteGestionFondCaisse", true);
                var env = new RepEnvironment(new ReplicationDaemon(pool), param, "1");
                var pt = new ProgressTraitment(null, "test");
                var conn = pool.GetConnection(pt);
                try
                {
                    var ctx = new ContexteReplicateur(pt, env, conn);
                    // La remise en banque de la veille : ses espèces et ses frais de caisse.
                    MetierJourneeVente.DonneesRemiseBanque veille = MetierJourneeVente.LoadEntVte(ctx, 20L).CalCulRemiseEnBanque(ctx);
                    Assert.Equal("120|10", veille.TotalEspece + "|" + veille.TotalFraisDeCaisse);
                    // La journée du jour, ouverte comme à la caisse : fond = 100 - 50 + 120 espèces.
                    MetierJourneeVente jour = MetierJourneeVente.AutoCreateVente(ctx);
                    jour.Sauvegarde(ctx);
                    // Float 100 minus bank deposit 50 plus cash 120 gives 170; the card and fee
                    // payments leave it unchanged.
                    Assert.Equal(170m, b.Scalaire("SELECT g.fondcaisse FROM gestioncaisse g JOIN entvte e USING (no_entvte) WHERE e.date_vte = CURRENT_DATE AND g.no_monnaies = 1"));
                }
                finally
                {
                    pool.Delock(conn);
                }
            }
        }

        [Fact]
        public void ClientDuTicket_SesBonsEcritsParLeModeleListes()
        {
            // Le client 5 (sa carte 9) ; un bon de 15 émis pour lui le 1er mars, écrit comme le modèle d'écriture l'écrit (sans n_retour).
            string Client =
                "INSERT INTO typecarte (no_typecarte, libelle, quarantaine) VALUES (1, 'fidélité', 0);" +
                "INSERT INTO membre (no_membre, nom, ident, quarantaine) VALUES (5, 'Martin', 'M5', 0);" +
                "INSERT INTO carte (no_carte, no_membre, no_typecarte, quarantaine) VALUES (9, 5, 1, 0);";
            AvecJournee(Client, (b, ctx, jour) =>
            {
                var bon = new global::GestionBase.ClassWrite.TBon { No_Membre = "5", No_Monnaies = "1", Montant = 15m, Date_Emis = new DateTime(2026, 3, 1), Libelle = "avoir" };
                // The voucher is written through an Operation with the write model's own
                // instruction, so the ticket must find it even though the row has no n_retour.
                new Operation { Instructions = { bon.InstructionWrite() } }.TraitementOperation(ctx);

                MetierDebit ticket = jour.CreateDebit(ctx, 3);
                // Loads the client's data by member number 5; LBons must then hold exactly the one
                // voucher of 15.
                ticket.LoadFromCarteClient(ctx, No_Membre: 5);
                MetierDebit.OBon lu = Assert.Single(ticket.LBons);
                Assert.Equal(15m, lu.Montant);
            });
        }

        [Fact]
        public void JourneeOuverte_TicketAvecLigneEtReglement_EnregistrePuisRelu()
        {
            // This is the AvecJournee set-up written out, so the day's own save can be checked by
            // a query before any ticket exists.
            using (var b = new BaseDeTest(TestsSchema.Magasin() + Donnees))
            {
                var pool = new SqlConnectionsPool(b.ConnectionString);
                var env = new RepEnvironment(new ReplicationDaemon(pool), new ParamsValues { No_Profil = "1" }, "1");
                var pt = new ProgressTraitment(null, "test");
                var conn = pool.GetConnection(pt);
                try
                {
                    var ctx = new ContexteReplicateur(pt, env, conn);
                    MetierJourneeVente jour = MetierJourneeVente.CreateMetierJourneeVente(ctx, new DateTime(2026, 3, 10), 1, 2);
                    jour.Sauvegarde(ctx);
                    Assert.Equal(1L, b.Scalaire("SELECT count(*) FROM entvte WHERE caisse = 2 AND date_vte = '2026-03-10'"));

                    MetierDebit ticket = jour.CreateDebit(ctx, 3);
                    // Two units at 15 make a single line with PVT 30, matched by the 30 paid in
                    // cash.
                    ticket.AddDetail(ctx, 5, QueVeuxTu.TAction.Article, 2, 15m);
                    ticket.AddModReg("ES", 30m);
                    ticket.Sauvegarde(ctx);

                    // Reloads by the ligvte number assigned at save, so the line and payment come
                    // from the database rather than from the object in memory.
                    MetierDebit relu = jour.LoadDebit(ctx, (long)ticket.GetLigVteNoLigVte());
                    Assert.Single(relu.GetDetVtes());
                    Assert.Equal(30m, relu.GetDetVtes()[0].PVT);
                    Assert.Equal(30m, relu.GetTotalReg());
                }
                finally
                {
                    pool.Delock(conn);
                }
            }
        }
    }
}
