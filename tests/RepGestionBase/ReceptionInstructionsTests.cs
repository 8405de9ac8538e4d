/*
 * Builds a replication Operation by hand and runs it on a throwaway schema. The operation holds a
 * ligmvt insert that carries a purchase-plan instruction, an article creation linked to a detmvt
 * insert, and a weighted-average-price update. Schema seeds model 5 in size 2 at shop 1 and in
 * size 3 at shop 9, so creating size 3 at shop 1 must copy prices from the other shop. After
 * TraitementOperation, SQL queries check the new article's prices, the detail's article number,
 * the plan rows tied to the line, and pamp.
 */
using System;
using System.Collections.Generic;
using global::RepGestionBase;
using global::RepGestionBase.Replication;
using global::RepGestionSQL;
using Magasin.Tests.RepGestionSQL;
using TemplateObjet;
using Xunit;

namespace Magasin.Tests.RepGestionBase
{
    /// <summary>
    /// Les instructions d'une réception (MAJRecBar, MAJRecCdeBar) : article créé à la volée, plan d'achat de la
    /// ligne, prix moyen pondéré.
    /// </summary>
    public class ReceptionInstructionsTests
    {
        /// <summary>
        /// Only the columns these instructions read or write are created. The article columns cover
        /// purchase prices, the average price, the six sale prices and the stock.
        /// </summary>
        private const string Schema =
            "CREATE TABLE article (no_article bigserial PRIMARY KEY, no_critmod bigint, no_magasin bigint, no_libtaille bigint, premier_pa numeric, pa_hc numeric, pa numeric, pamp numeric, " +
            "pva numeric, pvb numeric, pvc numeric, pvd numeric, pve numeric, pvf numeric, stock integer);" +
            "CREATE TABLE ligmvt (no_ligmvt bigserial PRIMARY KEY, no_critmod bigint);" +
            "CREATE TABLE detmvt (no_detmvt bigserial PRIMARY KEY, no_ligmvt bigint, no_article bigint, qt_liv integer);" +
            "CREATE TABLE planachat (no_planachat bigserial PRIMARY KEY, no_magasin bigint, no_critmod bigint, no_collection bigint, date timestamp, no_ligmvt bigint, no_ligcde bigint, " +
            "no_libtaille bigint, type integer, qte integer, pa numeric);" +
            // Le modèle 5 existe en taille 2 au magasin 1 (stock 10 à 8) et en taille 3 au magasin 9.
            "INSERT INTO article (no_critmod, no_magasin, no_libtaille, premier_pa, pa_hc, pa, pamp, pva, pvb, stock) VALUES (5, 1, 2, 8, 7, 8, 8, 20, 19, 10), (5, 9, 3, 9, 9, 9, 9, 25, 24, 0);";

        [Fact]
        public void LigneRecue_CreeLArticle_SonPlanEtSonPrixMoyen()
        {
            using (var b = new BaseDeTest(Schema))
            {
                var ligne = new InstructionInsert("ligmvt", new Field("no_critmod", "5"));
                // Two size levels: size 2 with quantity 10 at 120, and size 3 with quantity 2 at
                // 24. The assertion below finds these Mvt rows in planachat with type = 2.
                var plan = new GenPlan(new[] { new Field("no_magasin", "1"), new Field("no_critmod", "5"), new Field("no_collection", "4"), new Field("date", new DateTime(2026, 3, 1)) },
                    new List<InstPlantAchat.NiveauTaille> { new InstPlantAchat.NiveauTaille { No_LibTaille = "2", Qte = 10, PA = 120 }, new InstPlantAchat.NiveauTaille { No_LibTaille = "3", Qte = 2, PA = 24 } },
                    InstPlantAchat.TypeMouvement.Mvt);
                // Linking the plan to the line's instruction id lets the plan rows receive the new
                // no_ligmvt; the assertion filters planachat on exactly that number.
                ligne.Liens.Add(plan.IdInsttruction);
                ligne.Instructions.Add(plan);
                // Taille 3 absente du magasin 1 : l'article est créé avec les prix de la même taille (magasin 9).
                var article = new InstArticle("5", "1", "3");
                // no_article is left empty here and filled from the created article through the
                // link added on the next line; the assertion compares detmvt.no_article with the
                // new article.
                var detail = new InstructionInsert("detmvt", new Field("no_article", ""), new Field("qt_liv", 2));
                article.Liens.Add(detail.IdInsttruction);
                ligne.Instructions.Add(article);
                ligne.Instructions.Add(detail);
                // 10 en stock à 8, 10 reçus à 12 : (8×10 + 12×10) / 20 = 10.
                ligne.Instructions.Add(new InstMajPAMP("5", "1", "2", 12m, 10));
                var op = new Operation();
                op.Instructions.Add(ligne);

                // The environment wraps a connection pool on the test schema in a
                // ReplicationDaemon. No connection is passed, so the operation takes its own
                // connection from the pool.
                op.TraitementOperation(new ProgressTraitment(null, "test"), new RepEnvironment(new ReplicationDaemon(new SqlConnectionsPool(b.ConnectionString)), null, "1"), null);

                object no_article = b.Scalaire("SELECT no_article FROM article WHERE no_magasin = 1 AND no_libtaille = 3");
                // Expects "9|25|24", which are pa, pva and pvb of the size-3 row at shop 9, now
                // carried by the new shop-1 article.
                Assert.Equal("9|25|24", b.Scalaire("SELECT pa || '|' || pva || '|' || pvb FROM article WHERE no_article = " + no_article));
                Assert.Equal(no_article, b.Scalaire("SELECT no_article FROM detmvt"));
                Assert.Equal("2:10:120,3:2:24", b.Scalaire("SELECT string_agg(no_libtaille || ':' || qte || ':' || pa, ',' ORDER BY no_libtaille) FROM planachat " +
                                                        "WHERE no_ligmvt = (SELECT no_ligmvt FROM ligmvt) AND type = 2"));
                Assert.Equal(10m, b.Scalaire("SELECT pamp FROM article WHERE no_magasin = 1 AND no_libtaille = 2"));
            }
        }
    }
}
