/*
 * Integration tests for stock movements and the day update of till sales. Each test builds a fresh
 * BaseDeTest from the shared schema, the Donnees seed and any extra rows, and disposes it at the
 * end of the test. AvecContexte then runs the business calls (transfer import, barcode transfer,
 * remainder cancellation, invoicing, order fulfilment, day update) on one pooled connection.
 * Results are read back through b.Scalaire, usually as one string_agg string, so that several rows
 * and columns are checked in a fixed order by a single assertion.
 */
using System;
using System.Collections.Generic;
using global::RepCommon;
using global::RepGestionBase;
using global::RepGestionBase.Utilitaire;
using global::RepGestionSQL;
using Magasin.Tests.RepGestionSQL;
using norteRo.Metier.Mouvement;
using TemplateObjet;
using Xunit;

namespace Magasin.Tests.norteRo
{
    /// <summary>Mouvements de stock (MetierMvt) et mise à jour de journée (MAJJournee) sur la base de test.</summary>
    public class MouvementTests
    {
        // Deux magasins ; le modèle PULL (critmod 10) en tailles M (ordre 2) et L (ordre 3) ; le magasin 1 a les deux
        // tailles en stock, le magasin 2 seulement la M (sans stock).
        private const string Donnees =
            "INSERT INTO magasin (no_magasin, code_magasin, nom, quarantaine) VALUES (1, 1, 'DEPOT', 0), (2, 2, 'BOUTIQUE', 0);" +
            "INSERT INTO params_magasin (no_magasin, params_key, params_value) VALUES (1, 'collectiondefaut', '1');" +
            "INSERT INTO modele (no_modele, code_modele, libelle, quarantaine, unite) VALUES (5, 'PULL', 'Pull', 0, 0);" +
            "INSERT INTO critmod (no_critmod, libelle, no_modele, pm, quarantaine) VALUES (10, 'ROUGE', 5, false, 0);" +
            "INSERT INTO libtaille (no_libtaille, libelle, ordre) VALUES (20, 'M', 2), (21, 'L', 3);" +
            "INSERT INTO article (no_article, no_critmod, no_libtaille, no_magasin, stock, pa, pa_hc, pamp, pva, qvt, qvs) VALUES " +
            "(100, 10, 20, 1, 5, 8, 7, 6, 20, 0, 0), (101, 10, 21, 1, 3, 8, 7, 6.5, 20, 0, 0), (200, 10, 20, 2, 0, 9, 9, 9, 25, 0, 0);" +
            "SELECT setval('article_no_article_seq', 1000);";

        /// <summary>
        /// Builds the ContexteReplicateur that MetierMvt, MetierFacture and MAJJournee take, runs
        /// Travail with it, and hands the connection back to the pool with Delock in finally, so it
        /// is released even when an assertion inside Travail throws.
        /// </summary>
        private static void AvecContexte(BaseDeTest b, Action<ContexteReplicateur> Travail)
        {
            var param = new TemplateObjet.ParamsControl.ParamsValues();
            // Default collection 1, the same value Donnees stores under collectiondefaut for store
            // 1 and the value the transfer lines below pass as No_Collection.
            param.SetValue("ParamsCollectionDefaut", 1L);
            var daemon = new ReplicationDaemon(new SqlConnectionsPool(b.ConnectionString));
            var pt = new ProgressTraitment(null, "test");
            // Every call made inside Travail shares this single connection, which is why the test
            // database already shows each write when the next assertion reads it.
            var conn = daemon.SqlPool.GetConnection(pt);
            try { Travail(new ContexteReplicateur(pt, new RepEnvironment(daemon, param, "1"), conn)); }
            finally { daemon.SqlPool.Delock(conn); }
        }

        /// <summary>
        /// A direct transfer writes both the emission and the reception, already validated, and can
        /// be loaded back as one movement.
        /// </summary>
        [Fact]
        public void TransfertDirect_EcritValideEtRelu()
        {
            using (var b = new BaseDeTest(QueVeuxTuTests.Schema() + Donnees))
                AvecContexte(b, ctx =>
                {
                    // Store 1 is the emitting side and store 2 the receiving side, as the sens
                    // values asserted below confirm (-1 at store 1, 1 at store 2).
                    var ligne = new MetierMvt.LigneTra { No_CritMod = "10", No_MagasinE = "1", No_MagasinR = "2", No_Collection = "1", DateTra = new DateTime(2026, 5, 17) };
                    // Sizes are keyed by their order as a string, "2" for M and "3" for L, and
                    // CTailles takes the same order; No_LibTaille points at the matching libtaille
                    // row.
                    ligne.Tailles.Add("2", new MetierMvt.LigneTra.CTailles(2) { Qte = 2, No_LibTaille = 20 });
                    ligne.Tailles.Add("3", new MetierMvt.LigneTra.CTailles(3) { Qte = 1, No_LibTaille = 21 });
                    // Filled by ImportationTransfert; the rejection test checks that it stays
                    // empty when the line is refused.
                    var mvts = new Dictionary<string, MetierMvt>();
                    var log = new LogWriter("essai", TypeLogApplicatif.Mouvement, ctx.Pool.BaseSchema);
                    // Traced on the seed: article 100 goes from 5 to 3 and 101 from 3 to 2; store
                    // 2's M article 200 goes from 0 to 2, and a new L article appears at store 2
                    // with stock 1. Its number is above 1000 because Donnees moved the article
                    // sequence to 1000, which is how the stock query tells created rows from
                    // seeded ones. Cession prices follow the depot's pamp: 6 for M and 6.5 for L.
                    MetierMvt.ImportationTransfert(ctx, new Dictionary<string, MetierMvt.LigneTra> { { "l", ligne } }, mvts, "Essai", 1,
                        MetierMvt.TypeUniversalMvt.EmissionTra, MetierMvt.PolitiqueDeSaisie.TransfertDirect, null, log);

                    // Emission au dépôt (sortie, envoyée : maj 5 que lit la facturation) et réception à la boutique (entrée), validées, sous un même code.
                    Assert.Equal("1,-1,1,5|2,1,128,2", b.Scalaire("SELECT string_agg(concat_ws(',', no_magasin, sens, typeent, maj), '|' ORDER BY no_magasin) FROM mvtmagasin"));
                    // Emission and reception share a single code_ent.
                    Assert.Equal(1L, b.Scalaire("SELECT count(DISTINCT code_ent) FROM mvtmagasin WHERE code_ent IS NOT NULL"));
                    // Exactly one link row, pointing from the store 1 row (no_mvtmagasinref) to
                    // the store 2 row (no_mvtmagasinvers).
                    Assert.Equal(1L, b.Scalaire("SELECT count(*) FROM mvtmagasinlien AS l JOIN mvtmagasin AS e ON (e.no_mvtmagasin = l.no_mvtmagasinref AND e.no_magasin = 1) JOIN mvtmagasin AS r ON (r.no_mvtmagasin = l.no_mvtmagasinvers AND r.no_magasin = 2)"));
                    // La boutique n'avait pas la taille L : son article est créé avec le détail, au stock transféré.
                    Assert.Equal("100:3|101:2|200:2|L@2:1", b.Scalaire(
                        "SELECT string_agg(CASE WHEN a.no_article > 1000 THEN lt.libelle || '@' || a.no_magasin ELSE a.no_article::text END || ':' || a.stock, '|' ORDER BY a.no_article) FROM article AS a JOIN libtaille AS lt USING (no_libtaille)"));
                    // Prix de cession au prix moyen pondéré du dépôt, repris en prix d'achat à la réception.
                    Assert.Equal("1:6.00/6.00:2|1:6.50/6.50:1|2:6.00/6.00:2|2:6.50/6.50:1", b.Scalaire(
                        "SELECT string_agg(mm.no_magasin || ':' || round(CASE WHEN mm.sens < 0 THEN d.pvht ELSE d.paht END, 2) || '/' || round(a.pamp, 2) || ':' || d.qt_mvt, '|' ORDER BY mm.no_magasin, d.qt_mvt DESC) " +
                        "FROM mvtdet AS d JOIN mvtlig AS l USING (no_mvtlig) JOIN mvtmagasin AS mm USING (no_mvtmagasin) JOIN article AS a ON (a.no_critmod = 10 AND a.no_magasin = 1 AND a.no_libtaille = (SELECT no_libtaille FROM article WHERE no_article = d.no_article))"));

                    // Reloads from the lowest mvtmagasin number; the object read back still spans
                    // both store rows and the single code_ent, as the following assertions
                    // require.
                    var relu = MetierMvt.LoadFromMetierMvtMagasin(ctx, b.Scalaire("SELECT min(no_mvtmagasin) FROM mvtmagasin").ToString());
                    Assert.Equal(MetierMvt.TypeRealMvt.EmissionStock, relu.GetMvtEntTypeEntConfiguration());
                    // The label given to ImportationTransfert is the one read back.
                    Assert.Equal("Essai", relu.GetMvtEntLibelle());
                    Assert.Equal(2, relu.GetMvtMagasinsNoMvtMagasins().Count);
                    Assert.Single(relu.GetListCodeEnt());
                });
        }

        /// <summary>
        /// One-size transfer line of M pieces from store 1 to store 2 with a chosen collection and
        /// quantity; passing collection "0" is how the rejection test triggers its refusal.
        /// </summary>
        private static MetierMvt.LigneTra Ligne(string No_Collection, int QteM)
        {
            var ligne = new MetierMvt.LigneTra { No_CritMod = "10", No_MagasinE = "1", No_MagasinR = "2", No_Collection = No_Collection, DateTra = new DateTime(2026, 5, 17) };
            ligne.Tailles.Add("2", new MetierMvt.LigneTra.CTailles(2) { Qte = QteM, No_LibTaille = 20 });
            return ligne;
        }

        /// <summary>
        /// Without a direct-transfer policy, only the emission is applied and the reception waits.
        /// </summary>
        [Fact]
        public void TransfertNonDirect_ReceptionResteEnTransit()
        {
            using (var b = new BaseDeTest(QueVeuxTuTests.Schema() + Donnees))
                AvecContexte(b, ctx =>
                {
                    var log = new LogWriter("essai", TypeLogApplicatif.Mouvement, ctx.Pool.BaseSchema);
                    // Traced: the store 1 row has maj 5, qt_cde 2 and qt_mvt 2; the store 2 row
                    // has maj 0, qt_cde 2 and qt_mvt 0.
                    MetierMvt.ImportationTransfert(ctx, new Dictionary<string, MetierMvt.LigneTra> { { "l", Ligne("1", 2) } }, new Dictionary<string, MetierMvt>(), "Essai", 1,
                        MetierMvt.TypeUniversalMvt.EmissionTra, MetierMvt.PolitiqueDeSaisie.Aucune, null, log);
                    // Le dépôt a sorti les 2 pièces ; la réception les attend (rien de reçu, pas de stock) jusqu'à sa mise à jour.
                    Assert.Equal("1:5:2:2|2:0:2:0", b.Scalaire("SELECT string_agg(concat_ws(':', mm.no_magasin, mm.maj, d.qt_cde, d.qt_mvt), '|' ORDER BY mm.no_magasin) FROM mvtmagasin AS mm JOIN mvtlig USING (no_mvtmagasin) JOIN mvtdet AS d USING (no_mvtlig)"));
                    // Article 100 loses the 2 pieces (5 − 2 = 3), while article 200 stays at 0
                    // because the pending reception has not touched stock.
                    Assert.Equal("3|0", b.Scalaire("SELECT string_agg(stock::text, '|' ORDER BY no_article) FROM article WHERE no_article IN (100, 200)"));
                });
        }

        /// <summary>
        /// A line without a collection is refused, logged, and writes nothing.
        /// </summary>
        [Fact]
        public void Transfert_SansCollection_RefuseEtJournalise()
        {
            using (var b = new BaseDeTest(QueVeuxTuTests.Schema() + Donnees))
                AvecContexte(b, ctx =>
                {
                    var log = new LogWriter("essai", TypeLogApplicatif.Mouvement, ctx.Pool.BaseSchema);
                    var mvts = new Dictionary<string, MetierMvt>();
                    // Collection "0" is the case that gets refused.
                    MetierMvt.ImportationTransfert(ctx, new Dictionary<string, MetierMvt.LigneTra> { { "l", Ligne("0", 2) } }, mvts, "Essai", 1,
                        MetierMvt.TypeUniversalMvt.EmissionTra, MetierMvt.PolitiqueDeSaisie.TransfertDirect, null, log);
                    Assert.Empty(mvts);
                    // The refusal is read from the in-memory log lines of the LogWriter passed in,
                    // not from the database.
                    Assert.Contains(log.LigneWriters, l => l.Donnees == "Aucune collection de sélectionnée");
                    // No mvtmagasin row and article 100 still at 5: the refusal left the database
                    // as seeded.
                    Assert.Equal("0|5", b.Scalaire("SELECT (SELECT count(*) FROM mvtmagasin) || '|' || (SELECT stock FROM article WHERE no_article = 100)"));
                });
        }

        /// <summary>
        /// Barcode readings are turned into a transfer that serves the seeded reception slip;
        /// unknown codes are logged.
        /// </summary>
        [Fact]
        public void MiseTransfertBarre_CodesLusTransferesEtInconnusJournalises()
        {
            // Le bon repéré (réception à la boutique depuis le dépôt) ; deux lectures du code de la M, un code inconnu.
            using (var b = new BaseDeTest(QueVeuxTuTests.Schema() + Donnees +
                "INSERT INTO code (no_code, code, type) VALUES (30, '3012345678901', 0);" +
                "INSERT INTO critcode (no_code, no_critmod, no_libtaille) VALUES (30, 10, 20);" +
                "INSERT INTO mvtent (no_mvtent, libelle) VALUES (7, 'EDI');" +
                "INSERT INTO mvtmagasin (no_mvtmagasin, no_mvtent, no_magasin, no_magasinlien, coef_pa, no_collection, typeent, maj, sens, code_ent, tag) VALUES (70, 7, 2, 1, 1, 1, 128, 0, 1, 5, 'T1');" +
                "SELECT setval('mvtmagasin_no_mvtmagasin_seq', 100); SELECT setval('mvtent_no_mvtent_seq', 100);"))
                AvecContexte(b, ctx =>
                {
                    // Starts null and is passed by ref; after the call the database holds one
                    // logapplicatif header, counted below.
                    LogWriter log = null;
                    // Two readings of the M barcode, the second with a leading space, plus the
                    // unknown code 999. The assertions count both readings (1 + 2 = 3), so the
                    // leading space does not stop the match.
                    var codes = new List<MetierMvt.CodeQte> { new MetierMvt.CodeQte("3012345678901", 1), new MetierMvt.CodeQte(" 3012345678901", 2), new MetierMvt.CodeQte("999", 4) };
                    // 70 is the seeded reception at store 2, whose linked store is 1. The seed
                    // moved the sequences to 100, so the rows this call creates are the ones with
                    // no_mvtmagasin above 100.
                    MetierMvt.MiseTransfertBarre(ctx, codes, 70, ref log, new DateTime(2026, 5, 18), true, MetierMvt.TypeUniversalMvt.TransfertEdiClient, "EDI");

                    // The unknown code is logged together with its requested quantity of 4.
                    Assert.Equal(1L, b.Scalaire("SELECT count(*) FROM lignelogapplicatif WHERE message = 'Quantité(s) demandé(s) 4 pour le code barres inconnue 999'"));
                    // Les 3 pièces lues partent du dépôt (magasin lié du bon repéré) vers la boutique.
                    Assert.Equal("1:3|2:3", b.Scalaire("SELECT string_agg(mm.no_magasin || ':' || d.qt_cde, '|' ORDER BY mm.no_magasin) FROM mvtmagasin AS mm JOIN mvtlig USING (no_mvtmagasin) JOIN mvtdet AS d USING (no_mvtlig) WHERE mm.no_mvtmagasin > 100"));
                    // Traced: article 100 drops by the 3 pieces read (5 − 3 = 2), and all messages
                    // go under one log header.
                    Assert.Equal("2|1", b.Scalaire("SELECT stock || '|' || (SELECT count(*) FROM logapplicatif) FROM article WHERE no_article = 100"));
                });
        }

        /// <summary>
        /// Cancelling the remainder of an internal order sets the cancelled quantity and logs it.
        /// </summary>
        [Fact]
        public void AnnulationReliquat_CommandeInterneSoldeeEtJournalisee()
        {
            // Commande interne validée (maj 2) du dépôt pour la boutique : 5 M commandées, 2 déjà transférées.
            using (var b = new BaseDeTest(QueVeuxTuTests.Schema() + Donnees +
                "INSERT INTO mvtent (no_mvtent, libelle, politiqueprixcession, politiqueprixboutique) VALUES (7, 'CI', 2, 0);" +
                "INSERT INTO mvtmagasin (no_mvtmagasin, no_mvtent, no_magasin, no_magasinlien, coef_pa, no_collection, typeent, soustype, maj, sens, code_ent, datevaleur) VALUES (70, 7, 1, 2, 1, 1, 6, 393217, 2, 0, 5, '2026-05-17');" +
                "INSERT INTO mvtlig (no_mvtlig, no_mvtmagasin, no_critmod, code_ligne) VALUES (71, 70, 10, 1);" +
                "INSERT INTO mvtdet (no_mvtdet, no_mvtlig, no_article, qt_cde, qt_mvt, qt_mvtcde, qt_a, pcf, paht, pvttc, pvht, manuel, tarification) VALUES (72, 71, 100, 5, 2, 2, 0, 7, 6, 20, 6, 0, 0);"))
                AvecContexte(b, ctx =>
                {
                    // Traced on detail 72: 5 ordered and 2 already transferred (qt_mvtcde), so
                    // qt_a becomes 5 − 2 = 3, while qt_cde and qt_mvtcde stay as they were.
                    MetierMvt.AnnulationReliquat(ctx, 70);
                    Assert.Equal("5|2|3", b.Scalaire("SELECT qt_cde || '|' || qt_mvtcde || '|' || qt_a FROM mvtdet WHERE no_mvtdet = 72"));
                    // The log line ends with the cancelled quantity, 3.
                    Assert.Equal(1L, b.Scalaire("SELECT count(*) FROM lignelogapplicatif WHERE message LIKE '%quantité annulée : 3'"));
                });
        }

        /// <summary>
        /// Automatic invoicing bills a validated transfer tied to a member once, even if run twice,
        /// and bills an internal sale to the receiving store.
        /// </summary>
        [Fact]
        public void FacturationAutomatique_TransfertValideVenduAUnMembreEtVenteInterneFactures()
        {
            // Member 4 is the buyer that the first transfer gets attached to below.
            using (var b = new BaseDeTest(QueVeuxTuTests.Schema() + Donnees + "INSERT INTO membre (no_membre, nom, quarantaine) VALUES (4, 'Durand', 0);"))
                AvecContexte(b, ctx =>
                {
                    // Un transfert direct du dépôt à la boutique, vendu au membre 4 : son émission validée est envoyée (maj 5).
                    MetierMvt.ImportationTransfert(ctx, new Dictionary<string, MetierMvt.LigneTra> { { "l", Ligne("1", 2) } }, new Dictionary<string, MetierMvt>(), "Membre", 1,
                        MetierMvt.TypeUniversalMvt.EmissionTra, MetierMvt.PolitiqueDeSaisie.TransfertDirect, null, new LogWriter("essai", TypeLogApplicatif.Mouvement, ctx.Pool.BaseSchema));
                    // Updates every mvtent row, but at this point only the first transfer exists,
                    // so the second transfer created next stays without a member.
                    b.Scalaire("UPDATE mvtent SET no_membre = 4");
                    // Un transfert simple (sans membre), envoyé lui aussi : il n'est facturé à aucun membre.
                    MetierMvt.ImportationTransfert(ctx, new Dictionary<string, MetierMvt.LigneTra> { { "l", Ligne("1", 1) } }, new Dictionary<string, MetierMvt>(), "Simple", 1,
                        MetierMvt.TypeUniversalMvt.EmissionTra, MetierMvt.PolitiqueDeSaisie.TransfertDirect, null, new LogWriter("essai", TypeLogApplicatif.Mouvement, ctx.Pool.BaseSchema));
                    // La facturation automatique des ventes aux membres facture le premier, une fois.
                    for (int i = 0; i < 2; i++)
                        MetierFacture.AutoCreateFactTra(ctx, new DateTime(2026, 5, 1), new DateTime(2026, 5, 31), MetierFacture.ModeFacturationTra.Magasin, 30, true, false, false);
                    // The loop above ran the invoicing twice, yet this expects a single row:
                    // member 4, store 1's emission, and its quantity of 2. The simple transfer and
                    // a second invoice for the first one are both absent.
                    Assert.Equal("4:1:2", b.Scalaire("SELECT string_agg(f.no_membre || ':' || mm.no_magasin || ':' || d.qt_mvt, '|') FROM facture AS f " +
                        "JOIN mvtmagasinfacture USING (no_facture) JOIN mvtmagasin AS mm USING (no_mvtmagasin) JOIN mvtlig AS l USING (no_mvtmagasin) JOIN mvtdet AS d USING (no_mvtlig)"));

                    // Une vente interne du dépôt à la boutique (sans journal : son contrôle demande un client) sort le stock du dépôt, envoyée ;
                    // la facturation des ventes internes la facture à la boutique (facture de type 2).
                    MetierMvt.ImportationTransfert(ctx, new Dictionary<string, MetierMvt.LigneTra> { { "l", Ligne("1", 1) } }, new Dictionary<string, MetierMvt>(), "Interne", 1,
                        MetierMvt.TypeUniversalMvt.VteEnGros, MetierMvt.PolitiqueDeSaisie.Aucune);
                    // Run with different trailing flags from the loop above; the assertion that
                    // follows shows the internal sale gets invoiced on this pass.
                    MetierFacture.AutoCreateFactTra(ctx, new DateTime(2026, 5, 1), new DateTime(2026, 5, 31), MetierFacture.ModeFacturationTra.Magasin, 30, false, true, true);
                    // The filter on a null no_membre leaves out the member invoice. Traced: the
                    // invoice has type 2, is for store 2 with emitting store 1, and covers a row
                    // with sens -1, maj 5 and quantity 1. Article 100 ends at 5 − 2 − 1 − 1 = 1
                    // after the three outgoing movements.
                    Assert.Equal("2:2:1:-1,5,1|1", b.Scalaire("SELECT string_agg(f.type || ':' || f.no_magasin || ':' || f.no_magasine || ':' || mm.sens || ',' || mm.maj || ',' || d.qt_mvt, '|') || '|' || (SELECT stock FROM article WHERE no_article = 100) " +
                        "FROM facture AS f JOIN mvtmagasinfacture USING (no_facture) JOIN mvtmagasin AS mm USING (no_mvtmagasin) JOIN mvtlig AS l USING (no_mvtmagasin) JOIN mvtdet AS d USING (no_mvtlig) WHERE f.no_membre IS NULL"));
                });
        }

        /// <summary>
        /// Fulfilling an internal order sends its outstanding quantity as a transfer linked back to
        /// the order.
        /// </summary>
        [Fact]
        public void MiseTransfert_CommandeInterneServieParUnTransfert()
        {
            // Order 70 at store 1 for store 2 holds article 100 with 5 ordered and 2 already
            // delivered. Moving the sequences to 100 makes the new detail rows sort after detail
            // 72 in the assertion.
            using (var b = new BaseDeTest(QueVeuxTuTests.Schema() + Donnees +
                "INSERT INTO mvtent (no_mvtent, libelle, politiqueprixcession, politiqueprixboutique) VALUES (7, 'CI', 2, 0);" +
                "INSERT INTO mvtmagasin (no_mvtmagasin, no_mvtent, no_magasin, no_magasinlien, coef_pa, no_collection, typeent, soustype, maj, sens, code_ent, datevaleur) VALUES (70, 7, 1, 2, 1, 1, 6, 393217, 2, 0, 5, '2026-05-17');" +
                "INSERT INTO mvtlig (no_mvtlig, no_mvtmagasin, no_critmod, code_ligne) VALUES (71, 70, 10, 1);" +
                "INSERT INTO mvtdet (no_mvtdet, no_mvtlig, no_article, qt_cde, qt_mvt, qt_mvtcde, qt_a, pcf, paht, pvttc, pvht, manuel, tarification) VALUES (72, 71, 100, 5, 2, 2, 0, 7, 6, 20, 6, 0, 0);" +
                "SELECT setval('mvtmagasin_no_mvtmagasin_seq', 100); SELECT setval('mvtent_no_mvtent_seq', 100); SELECT setval('mvtdet_no_mvtdet_seq', 100); SELECT setval('mvtlig_no_mvtlig_seq', 100);"))
                AvecContexte(b, ctx =>
                {
                    // Passed by ref to collect the rows the call reports back; not checked in this
                    // test.
                    var retours = new global::RepGestionBase.Replication.NoReturns();
                    // Traced: 5 ordered − 2 delivered = 3 remaining, which becomes the quantity of
                    // the new emission and reception, and qt_mvtcde on detail 72 reaches 5.
                    MetierMvt.MiseTransfert(ctx, new List<long> { 70 }, new DateTime(2026, 5, 18), 1, "Servie", 1, false, new List<long>(), ref retours);
                    // Les 3 restant dus partent en transfert (émission validée, réception attendue), liés à la commande soldée.
                    Assert.Equal("72:5|1,-1,5:3|2,1,0:3", b.Scalaire("SELECT string_agg(CASE WHEN d.no_mvtdet = 72 THEN '72:' || d.qt_mvtcde ELSE concat_ws(',', mm.no_magasin, mm.sens, mm.maj) || ':' || d.qt_cde END, '|' ORDER BY d.no_mvtdet) FROM mvtdet AS d JOIN mvtlig USING (no_mvtlig) JOIN mvtmagasin AS mm USING (no_mvtmagasin)"));
                    // Both new store rows (stores 1 and 2) are linked from order 70.
                    Assert.Equal("1,2", b.Scalaire("SELECT string_agg(mm.no_magasin::text, ',' ORDER BY mm.no_magasin) FROM mvtmagasinlien AS l JOIN mvtmagasin AS mm ON (mm.no_mvtmagasin = l.no_mvtmagasinvers) WHERE l.no_mvtmagasinref = 70"));
                    // Only the validated emission touches stock: 5 − 3 = 2. The store 2 reception
                    // has maj 0.
                    Assert.Equal(2, b.Scalaire("SELECT stock FROM article WHERE no_article = 100"));
                });
        }

        /// <summary>
        /// Fulfilling a pending reception receives the expected quantity and validates it.
        /// </summary>
        [Fact]
        public void MiseTransfert_ReceptionEnTransitRecueEtValidee()
        {
            using (var b = new BaseDeTest(QueVeuxTuTests.Schema() + Donnees))
                AvecContexte(b, ctx =>
                {
                    var log = new LogWriter("essai", TypeLogApplicatif.Mouvement, ctx.Pool.BaseSchema);
                    // Same pending setup as the non-direct test: emission applied, reception at
                    // maj 0.
                    MetierMvt.ImportationTransfert(ctx, new Dictionary<string, MetierMvt.LigneTra> { { "l", Ligne("1", 2) } }, new Dictionary<string, MetierMvt>(), "Essai", 1,
                        MetierMvt.TypeUniversalMvt.EmissionTra, MetierMvt.PolitiqueDeSaisie.Aucune, null, log);
                    var retours = new global::RepGestionBase.Replication.NoReturns();
                    // The only typeent 128 row is the store 2 reception; no date is passed here.
                    MetierMvt.MiseTransfert(ctx, new List<long> { Convert.ToInt64(b.Scalaire("SELECT no_mvtmagasin FROM mvtmagasin WHERE typeent = 128")) }, null, 1, "Reçu", 1, false, new List<long>(), ref retours);
                    // La réception reçoit les 2 pièces attendues, entre en stock et passe mise à jour ; rien en surplus.
                    Assert.Equal("1,5:0:2:0|2,2:0:2:2", b.Scalaire("SELECT string_agg(mm.no_magasin || ',' || mm.maj || ':' || concat_ws(':', d.qt_cde, d.qt_mvt, d.qt_mvtcde), '|' ORDER BY mm.no_magasin) FROM mvtmagasin AS mm JOIN mvtlig USING (no_mvtmagasin) JOIN mvtdet AS d USING (no_mvtlig)"));
                    Assert.Equal("3|2", b.Scalaire("SELECT string_agg(stock::text, '|' ORDER BY no_article) FROM article WHERE no_article IN (100, 200)"));
                    // Receiving exactly the expected 2 produces no surplus message.
                    Assert.Equal(0L, b.Scalaire("SELECT count(*) FROM lignelogapplicatif WHERE message LIKE '%quantité en plus%'"));
                });
        }

        /// <summary>
        /// The day update of a store that sold a size it does not stock creates the article and
        /// covers it with a transfer from store 1, then closes the day.
        /// </summary>
        [Fact]
        public void MiseAJourJournee_VenteSansArticleCouverteParTransfertPuisCloturee()
        {
            // La boutique (2) a vendu 2 L, taille qu'elle n'a pas ; le dépôt (1) en a 3.
            using (var b = new BaseDeTest(QueVeuxTuTests.Schema() + Donnees +
                "INSERT INTO code (no_code, code, type) VALUES (30, '3012345678901', 0);" +
                "INSERT INTO critcode (no_code, no_critmod, no_libtaille) VALUES (30, 10, 21);" +
                "INSERT INTO entvte (no_entvte, no_magasin, date_vte, caisse, cloture, quarantaine, n_detail, n_maj) VALUES (1, 2, '2026-05-17', 1, false, 0, 1, 1);" +
                "INSERT INTO ligvte (no_ligvte, no_entvte, flag, maj) VALUES (1, 1, 0, 0);" +
                "INSERT INTO detvte (no_detvte, no_ligvte, code, qt_vte, pv, pvt, date_vte, maj, quarantaine) VALUES (1, 1, '3012345678901', 2, 20, 40, '2026-05-17', 0, 0);"))
                AvecContexte(b, ctx =>
                {
                    // Store 2's sales on a single day, with store 1 allowed as a transfer source.
                    // The option permits a transfer or an adjustment, and Cloture asks for the day
                    // to be closed.
                    var pc = new ParameCaisse
                    {
                        DateDeb = new DateTime(2026, 5, 17), DateFin = new DateTime(2026, 5, 17), ListMagasin = new List<string> { "2" },
                        ListMagasinTra = new List<int> { 1 }, OptionAuto = ParameCaisse.TOptionAuto.TransfertOuAjustement, Cloture = true
                    };
                    // MettreAJour returns the rows it reports back; a logapplicatif entry is
                    // required among them.
                    var retours = new MAJJournee(ctx.ProgressTraitment, ctx.RepEnvironment, ctx.SqlConnection, pc).MettreAJour();

                    // Traced: the new L article at store 2 has qvt 2 and stock 2 after receiving
                    // the missing 2. Article 101 at store 1 goes from 3 to 1, with one validated
                    // (maj 5) movement of typeent 1 at store 1.
                    Assert.NotNull(retours.ReturnNoReturn("logapplicatif"));
                    // L'article L créé à la boutique porte la vente et reçoit du dépôt le stock qui manquait.
                    Assert.Equal("2:2:2|1:1", b.Scalaire(
                        "SELECT (SELECT a.no_magasin || ':' || a.stock || ':' || a.qvt FROM article AS a WHERE a.no_libtaille = 21 AND a.no_magasin = 2) || '|' || (SELECT stock || ':' || (SELECT count(*) FROM mvtmagasin WHERE typeent = 1 AND no_magasin = 1 AND maj = 5) FROM article WHERE no_article = 101)"));
                    // The sale detail ends at maj 2 and the day's header is closed because Cloture
                    // was set.
                    Assert.Equal("2|true", b.Scalaire("SELECT d.maj || '|' || e.cloture FROM detvte AS d, entvte AS e"));
                    Assert.Equal(1L, b.Scalaire("SELECT count(*) FROM lignelogapplicatif WHERE message LIKE 'Création du transfert%'"));
                });
        }

        /// <summary>
        /// When only adjustment is allowed, the stock shortfall is covered by an adjustment, and
        /// running the same day twice counts the sale once.
        /// </summary>
        [Fact]
        public void MiseAJourJournee_VenteSansArticleCouverteParAjustement_VenteCompteeUneFoisMemePasseeDeuxFois()
        {
            // La boutique (2) a vendu 2 L, taille qu'elle n'a pas ; sans transfert, l'ajustement couvre le manque.
            using (var b = new BaseDeTest(QueVeuxTuTests.Schema() + Donnees +
                "INSERT INTO code (no_code, code, type) VALUES (30, '3012345678901', 0);" +
                "INSERT INTO critcode (no_code, no_critmod, no_libtaille) VALUES (30, 10, 21);" +
                "INSERT INTO entvte (no_entvte, no_magasin, date_vte, caisse, cloture, quarantaine, n_detail, n_maj) VALUES (1, 2, '2026-05-17', 1, false, 0, 1, 1);" +
                "INSERT INTO ligvte (no_ligvte, no_entvte, flag, maj) VALUES (1, 1, 0, 0);" +
                "INSERT INTO detvte (no_detvte, no_ligvte, code, qt_vte, pv, pvt, date_vte, maj, quarantaine) VALUES (1, 1, '3012345678901', 2, 20, 40, '2026-05-17', 0, 0);" +
                "UPDATE modele SET flag = 0;"))
                AvecContexte(b, ctx =>
                {
                    // No transfer source and no closing; only the adjustment option is on.
                    var pc = new ParameCaisse
                    {
                        DateDeb = new DateTime(2026, 5, 17), DateFin = new DateTime(2026, 5, 17), ListMagasin = new List<string> { "2" },
                        OptionAuto = ParameCaisse.TOptionAuto.Ajustement
                    };
                    // La même journée passée deux fois : le second passage ne reprend rien (ligne reportée, maj 2).
                    for (int i = 0; i < 2; i++)
                        new MAJJournee(ctx.ProgressTraitment, ctx.RepEnvironment, ctx.SqlConnection, pc).MettreAJour();

                    // L'article L créé à la boutique compte la vente de 2 une fois ; l'ajustement apporte les 2 qui manquaient à son stock.
                    Assert.Equal("2:2:2", b.Scalaire("SELECT a.qvt || ':' || (SELECT string_agg(d.qt_liv::text, ',') FROM detmvt AS d WHERE d.no_article = a.no_article) || ':' || a.stock FROM article AS a WHERE a.no_libtaille = 21 AND a.no_magasin = 2"));
                    // Traced after two passes: qvt is 2, not 4, there is one detmvt with qt_liv 2,
                    // and stock is 2. The sale line sits at maj 2, which the second pass does not
                    // take up again.
                    Assert.Equal("2", b.Scalaire("SELECT maj::text FROM detvte"));
                });
        }
    }
}
