/*
 * Exercises MetierFacture invoicing and the InstMajDetvte day-update instruction on the
 * QueVeuxTuTests schema. Each database test opens a pooled connection and releases it in finally.
 * The tests cover the closed billing period computed from a reference time, and invoice numbers
 * created once per sale and then returned. They also check that an automatic billing pass skips
 * sales already billed, that the action flag is written only on loaded invoices, and that a code
 * with no matching article is held for creation while the other line is applied.
 */
using System;
using global::RepGestionBase;
using global::RepGestionBase.Replication;
using global::RepGestionSQL;
using Magasin.Tests.RepGestionSQL;
using norteRo.Metier.Mouvement;
using TemplateObjet;
using Xunit;

namespace Magasin.Tests.norteRo
{
    /// <summary>Périodes de la facturation automatique (MetierFacture) et correction de la mise à jour de journée (InstMajDetvte).</summary>
    public class FacturationEtMajJourneeTests
    {
        [Fact]
        public void PeriodesDeFacturation_SemaineEtMoisClos()
        {
            // Lundi 14/12 avec facturation le lundi : la semaine close finit le lundi 7 au soir, pas le jour même.
            var s = MetierFacture.GetDatesWithIntervaleFacturation(MetierFacture.IntervaleFacturation.Hebdomadaire, new DateTime(2026, 12, 14, 10, 0, 0), DayOfWeek.Monday, 1);
            // The reference is itself a billing Monday at 10:00, yet the closed week ends one
            // Monday earlier at 23:59:59. It starts at midnight on the Monday one week further
            // back.
            Assert.Equal(new DateTime(2026, 11, 30), s.Item1);
            Assert.Equal(new DateTime(2026, 12, 7, 23, 59, 59), s.Item2);
            // Le 3 mars avec facturation le 5 : le mois clos va du 6 janvier au 5 février.
            var m = MetierFacture.GetDatesWithIntervaleFacturation(MetierFacture.IntervaleFacturation.Mensuelle, new DateTime(2026, 3, 3), DayOfWeek.Monday, 5);
            // On day 3 with billing day 5, this month's day 5 has not come yet. The period
            // therefore ends on day 5 of the previous month and starts on day 6 of the month
            // before that.
            Assert.Equal(new DateTime(2026, 1, 6), m.Item1);
            Assert.Equal(new DateTime(2026, 2, 5, 23, 59, 59), m.Item2);
        }

        [Fact]
        public void FactureDeVente_NumeroCreeUneFoisPuisRendu()
        {
            using (var b = new BaseDeTest(QueVeuxTuTests.Schema() +
                "INSERT INTO societe (no_societe, nom, adresse1, code_postal, ville, quarantaine) VALUES (1, 'SOC', '1 rue', '75001', 'Paris', 0);" +
                "INSERT INTO magasin (no_magasin, code_magasin, no_societe, nom, quarantaine) VALUES (1, 7, 1, 'MAG', 0);" +
                "INSERT INTO entvte (no_entvte, no_magasin, date_vte) VALUES (1, 1, '2026-05-17');" +
                "INSERT INTO ligvte (no_ligvte, no_entvte, flag) VALUES (1, 1, 0), (2, 1, 0);" +
                "INSERT INTO detvte (no_detvte, no_ligvte, qt_vte, pv, pvt, quarantaine) VALUES (1, 1, 1, 10, 10, 0), (2, 2, 1, 5, 5, 0);"))
            {
                var param = new TemplateObjet.ParamsControl.ParamsValues();
                // Only FactCliMode is set. The billing name and address are given directly as
                // arguments to CreateOrReturnNoFacture.
                param.SetValue("FactCliMode", (int)MetierFacture.ModeFacturationMembre.Societe);
                var daemon = new ReplicationDaemon(new SqlConnectionsPool(b.ConnectionString));
                var pt = new ProgressTraitment(null, "test");
                var conn = daemon.SqlPool.GetConnection(pt);
                try
                {
                    var ctx = new ContexteReplicateur(pt, new RepEnvironment(daemon, param, "1"), conn);
                    // The first argument is the ligvte key as a string. The result is the invoice
                    // key, which is later used directly as no_facture in SQL.
                    string n1 = MetierFacture.CreateOrReturnNoFacture(ctx, "1", "Durand", "2 rue Haute", "", "", "Lyon", "69001", "FR", "", false);
                    Assert.False(string.IsNullOrEmpty(n1));
                    // La même vente rend la même facture ; une autre vente prend le numéro suivant de l'année.
                    Assert.Equal(n1, MetierFacture.CreateOrReturnNoFacture(ctx, "1", "Durand", "2 rue Haute", "", "", "Lyon", "69001", "FR", "", false));
                    // A different ligvte gets a new invoice even with the same city and country.
                    string n2 = MetierFacture.CreateOrReturnNoFacture(ctx, "2", "Martin", "", "", "", "Lyon", "69001", "FR", "", false);
                    Assert.NotEqual(n1, n2);
                    // Both invoices come out as codefacture 1 and 2 in no_facture order, so the
                    // code counts up per new invoice. Each ligvte is linked once in ligvtefacture,
                    // and the repeated call adds no row.
                    Assert.Equal("1,2|1,2", b.Scalaire("SELECT string_agg(codefacture::text, ',' ORDER BY no_facture) || '|' || (SELECT string_agg(no_ligvte::text, ',' ORDER BY no_ligvte) FROM ligvtefacture) FROM facture"));
                    // Une facture de ventes est de type détail : le modèle d'impression qu'elle prend (GetFacturesReports).
                    Assert.Equal(MetierFacture.TypeFacture.VteDetail, MetierFacture.LoadFromNoFacture(ctx, n1).GetFactureType());
                    Assert.Equal(0, b.Scalaire("SELECT type FROM facture WHERE no_facture = " + n1));
                }
                finally
                {
                    daemon.SqlPool.Delock(conn);
                }
            }
        }

        [Fact]
        public void FacturationAutomatique_VentesFactureesUneSeuleFois()
        {
            // Deux ventes sur la carte d'un client, il y a deux jours ; la première a été facturée en caisse.
            using (var b = new BaseDeTest(QueVeuxTuTests.Schema() +
                "INSERT INTO pays (no_pays, pays, codeiso) VALUES (1, 'France', 'FRA');" +
                "INSERT INTO societe (no_societe, nom, adresse1, code_postal, ville, no_pays, quarantaine) VALUES (1, 'SOC', '1 rue', '75001', 'Paris', 1, 0);" +
                "INSERT INTO magasin (no_magasin, code_magasin, no_societe, nom, no_pays, quarantaine) VALUES (1, 7, 1, 'MAG', 1, 0);" +
                "INSERT INTO adresses (no_adresses, adresse1, code_postal, ville, no_pays) VALUES (1, '2 rue Haute', '69001', 'Lyon', 1);" +
                "INSERT INTO familleclient (no_familleclient, flag, no_adresses, quarantaine) VALUES (1, 0, 1, 0);" +
                "INSERT INTO membre (no_membre, nom, prenom, no_familleclient, chef, quarantaine) VALUES (1, 'Durand', 'Paul', 1, true, 0);" +
                "INSERT INTO carte (no_carte, no_membre, quarantaine) VALUES (1, 1, 0);" +
                "INSERT INTO entvte (no_entvte, no_magasin, date_vte) VALUES (1, 1, current_date - 2);" +
                "INSERT INTO ligvte (no_ligvte, no_entvte, no_carte, maj, flag) VALUES (1, 1, 1, 2, 0), (2, 1, 1, 2, 0);" +
                "INSERT INTO detvte (no_detvte, no_ligvte, qt_vte, pv, pvt, quarantaine) VALUES (1, 1, 1, 10, 10, 0), (2, 2, 1, 5, 5, 0);"))
            {
                var param = new TemplateObjet.ParamsControl.ParamsValues();
                // These settings turn on automatic debit billing with a daily interval, a
                // FactDebitDelay of 30 and all sales rather than credit sales only. Under them,
                // the sales dated two days back are picked up.
                param.SetValue("AutoFactDebit", true);
                param.SetValue("FactDebitInterval", (int)MetierFacture.IntervaleFacturation.Journaliere);
                param.SetValue("FactDebitDelay", 30);
                param.SetValue("FactDebitOnlyCredit", false);
                param.SetValue("FactCliMode", (int)MetierFacture.ModeFacturationMembre.Societe);
                param.SetValue("FactDebitWeekStart", (int)DayOfWeek.Monday);
                param.SetValue("FactDebitMonthStart", 1);
                var daemon = new ReplicationDaemon(new SqlConnectionsPool(b.ConnectionString));
                var pt = new ProgressTraitment(null, "test");
                var conn = daemon.SqlPool.GetConnection(pt);
                try
                {
                    var ctx = new ContexteReplicateur(pt, new RepEnvironment(daemon, param, "1"), conn);
                    // La caisse demande la facture de la vente 1, puis la redemande : la même.
                    string n1 = MetierFacture.CreateOrReturnNoFacture(ctx, "1", true);
                    Assert.Equal(n1, MetierFacture.CreateOrReturnNoFacture(ctx, "1", true));

                    // Deux passages : seule la vente 2 est facturée, une fois.
                    MetierFacture.AutoCreateAllFactures(ctx);
                    // The second pass must find nothing left to bill.
                    MetierFacture.AutoCreateAllFactures(ctx);
                    // Each ligvte appears once in ligvtefacture. Ligvte 1 keeps invoice n1, and
                    // ligvte 2 points at another invoice, shown empty because only n1's key is
                    // printed.
                    Assert.Equal("1:" + n1 + "|2:", b.Scalaire("SELECT string_agg(lf.no_ligvte || ':' || CASE WHEN lf.no_facture = " + n1 + " THEN lf.no_facture::text ELSE '' END, '|' ORDER BY lf.no_ligvte) FROM ligvtefacture AS lf"));
                    // The two non-cancelled invoices are n1 and the one from the first automatic
                    // pass. A duplicate from the second pass would make three.
                    Assert.Equal(2L, b.Scalaire("SELECT count(*) FROM facture WHERE NOT t_annulation"));
                }
                finally
                {
                    daemon.SqlPool.Delock(conn);
                }
            }
        }

        [Fact]
        public void ActionFacture_DrapeauEcritSurLesFacturesChargees()
        {
            using (var b = new BaseDeTest(QueVeuxTuTests.Schema() +
                "INSERT INTO facture (no_facture, codefacture, t_annulation, action) VALUES (1, 1, false, false), (2, 2, false, false), (3, 3, false, NULL);"))
            {
                var pool = new SqlConnectionsPool(b.ConnectionString);
                var pt = new ProgressTraitment(null, "test");
                var conn = pool.GetConnection(pt);
                try
                {
                    // Les factures 1 et 3 sont chargées (condition sur la table racine, une liste) ; la 3 puis toutes prennent l'action.
                    var ctx = new ContexteReplicateur(pt, new RepEnvironment(new ReplicationDaemon(pool), null, "1"), conn);
                    // Load takes a list of no_facture keys, and invoice 2 is left out so that no
                    // write may reach it.
                    var a = new MetierFacture.MetierActionFacture();
                    a.Load(ctx, new System.Collections.Generic.List<string> { "1", "3" });
                    // SetAction with a key touches only invoice 3, so after the first Sauvegarde
                    // invoices 1 and 2 are still false.
                    a.SetAction("3", true);
                    a.Sauvegarde(ctx);
                    Assert.Equal("false,false,true", b.Scalaire("SELECT string_agg(action::text, ',' ORDER BY no_facture) FROM facture"));
                    // The one-argument SetAction applies to every loaded invoice. After the second
                    // save, invoice 1 turns true while unloaded invoice 2 stays false.
                    a.SetAction(true);
                    a.Sauvegarde(ctx);
                }
                finally
                {
                    pool.Delock(conn);
                }
                Assert.Equal("true,false,true", b.Scalaire("SELECT string_agg(action::text, ',' ORDER BY no_facture) FROM facture"));
            }
        }

        [Fact]
        public void MajDetvte_CodeSansArticleRetenuPourCreation()
        {
            // Ligne 1 : code du modèle 10 taille 20 sans article au magasin 1 ; ligne 2 : article 100 existant.
            using (var b = new BaseDeTest(QueVeuxTuTests.Schema() +
                "INSERT INTO entvte (no_entvte, no_magasin, date_vte) VALUES (1, 1, '2026-05-17');" +
                "INSERT INTO ligvte (no_ligvte, no_entvte) VALUES (1, 1);" +
                "INSERT INTO code (no_code, code, type) VALUES (30, '3012345678901', 0);" +
                "INSERT INTO critcode (no_code, no_critmod, no_libtaille) VALUES (30, 10, 20);" +
                "INSERT INTO article (no_article, no_critmod, no_libtaille, no_magasin, qvt) VALUES (100, 11, 20, 1, 0);" +
                "INSERT INTO detvte (no_detvte, no_ligvte, code, qt_vte, pv, pvt, date_vte, maj) VALUES " +
                "(1, 1, '3012345678901', 2, 10, 20, '2026-05-17', 0), (2, 1, NULL, 1, 5, 5, '2026-05-17', 0);" +
                "UPDATE detvte SET no_article = 100 WHERE no_detvte = 2;"))
            {
                // One StuctureCorrection is shared by both instructions and collects what each
                // finds. The maj values checked at the end show that i1 handles detvte 1 and i2
                // handles detvte 2.
                var correction = new InstMajDetvte.StuctureCorrection();
                var i1 = new InstMajDetvte("1") { _StuctureCorrection = correction };
                var i2 = new InstMajDetvte("2") { _StuctureCorrection = correction };
                var pool = new SqlConnectionsPool(b.ConnectionString);
                var pt = new ProgressTraitment(null, "test");
                var conn = pool.GetConnection(pt);
                // Both instructions run through a single Operation on the one connection.
                try { new Operation { Instructions = new Instructions { i1, i2 } }.TraitementOperation(pt, null, conn); }
                finally { pool.Delock(conn); }

                // The key joins critmod, libtaille and magasin. Code 30 gives critmod 10 and size
                // 20, and entvte gives magasin 1, so the key is "10-20-1". Article 100 is critmod
                // 11 and does not match. Qte is the line's qt_vte, 2.
                InstMajDetvte.InfoCode info = correction.ListCodeACreer["10-20-1"];
                Assert.Equal(2, info.Qte);
                // i1 is the only instruction filed under key "1". i2 found its article and is not
                // filed.
                Assert.Same(i1, Assert.Single(correction.ListARemettreAJour["1"]));
                // La ligne retenue n'est pas reportée ; l'autre l'est.
                Assert.Equal("0|2|1", b.Scalaire("SELECT string_agg(maj::text, '|' ORDER BY no_detvte) || '|' || (SELECT qvt FROM article) FROM detvte"));
            }
        }
    }
}
