/*
 * Builds a CMetier subclass whose familleclient table owns a single adresses record and a membre
 * collection, and runs it through a ContexteReplicateur on one pooled connection. The first object
 * is loaded on a key that matches no row, so it starts as a creation; its fields and two new
 * members are filled in and saved. A second object reloads the saved family by its key, changes
 * the city, deletes one member and saves again. A direct SQL query then checks the stored rows.
 */
using System;
using global::RepGestionBase;
using global::RepGestionSQL;
using global::RepMetier;
using Magasin.Tests.RepGestionSQL;
using TemplateObjet;
using Xunit;

namespace Magasin.Tests.RepMetier
{
    public class CMetierTests
    {
        /// <summary>
        /// Each table's bigserial key starts at 1, so key 0 never exists. quarantaine defaults to 0
        /// for new members.
        /// </summary>
        private const string Schema =
            "CREATE TABLE adresses (no_adresses bigserial PRIMARY KEY, ville varchar(40));" +
            "CREATE TABLE familleclient (no_familleclient bigserial PRIMARY KEY, no_adresses bigint REFERENCES adresses, nom varchar(40));" +
            "CREATE TABLE membre (no_membre bigserial PRIMARY KEY, no_familleclient bigint REFERENCES familleclient, prenom varchar(40), quarantaine int DEFAULT 0);";

        // Même forme que les fiches clients : la famille porte la clé de son adresse, les membres celle de leur famille.
        private class Famille : CMetier
        {
            /// <summary>
            /// The root class table is kept in a field so the test can reach its fields, its
            /// adresses child and its membre collection after Load.
            /// </summary>
            public TClassTable _Famille;

            /// <summary>
            /// Builds the class tree. The familleclient root gets its children in EvConstruction:
            /// one adresses TClassTable and one membre TClassTables, both attached to e.Parent.
            /// </summary>
            protected override TClassTable[] NewClass(TClassTable Parent, ContexteCMetier ContexteCMetier)
            {
                TRefTable Ref = new TRefTable("familleclient", TypeRW.Write);
                Ref.EvConstruction += (s, e) =>
                {
                    new TClassTable(e.Parent, new TRefTable("adresses", TypeRW.Write));
                    new TClassTables(e.Parent, new TRefTable("membre", TypeRW.Write));
                };
                _Famille = new TClassTable(Parent, Ref, ContexteCMetier);
                return new[] { _Famille };
            }
        }

        [Fact]
        public void CreationPuisModification_ParLeReplicateur()
        {
            using (var b = new BaseDeTest(Schema))
            {
                var pool = new SqlConnectionsPool(b.ConnectionString);
                // The replication environment runs on the same pool as the test's own connection.
                var env = new RepEnvironment(new ReplicationDaemon(pool), null, "1");
                var pt = new ProgressTraitment(null, "test");
                // A single connection is taken for the whole scenario and shared by both loads and
                // both saves through ctx. It is handed back in the finally block.
                var conn = pool.GetConnection(pt);
                try
                {
                    var ctx = new ContexteReplicateur(pt, env, conn);
                    var f = new Famille();
                    // Key 0 matches no familleclient row, so Load yields an empty object in
                    // creation mode.
                    f.Load(ctx, new ChampWhere("familleclient", "familleclient.no_familleclient = 0"));
                    Assert.True(f.IsCreation());
                    f._Famille["nom"] = "Martin";
                    f._Famille.GetTable("adresses")["ville"] = "Lille";
                    f._Famille.GetTables("membre").AddNewClassTable()["prenom"] = "Anne";
                    f._Famille.GetTables("membre").AddNewClassTable()["prenom"] = "Paul";
                    f.Sauvegarde(ctx);

                    // Once saved, the family carries the generated key as a long, which the reload
                    // below uses.
                    long no = (long)f._Famille["no_familleclient"];
                    Assert.Equal("Lille", f._Famille.GetTable("adresses")["ville"]);
                    Assert.Equal(2, f._Famille.GetTables("membre").Count);

                    var g = new Famille();
                    g.Load(ctx, new ChampWhere("familleclient", "familleclient.no_familleclient = " + no));
                    g._Famille.GetTable("adresses")["ville"] = "Arras";
                    // Index 1 is Paul, the second member added. The final "Paul:1" shows the
                    // delete keeps the row and sets its quarantaine to 1.
                    g._Famille.GetTables("membre")[1].Delete();
                    g.Sauvegarde(ctx, false);
                }
                finally
                {
                    // The connection is returned even when an assertion inside the try fails, so
                    // the pool is not left short.
                    pool.Delock(conn);
                }
                // Read back by plain SQL, outside the business objects. Members are ordered by
                // no_membre, so Anne comes before Paul.
                Assert.Equal("Martin|Arras|Anne:0,Paul:1", b.Scalaire(
                    "SELECT f.nom || '|' || a.ville || '|' || (SELECT string_agg(prenom || ':' || quarantaine, ',' ORDER BY no_membre) FROM membre m WHERE m.no_familleclient = f.no_familleclient) " +
                    "FROM familleclient f JOIN adresses a USING (no_adresses)"));
            }
        }
    }
}
