/*
 * Checks SQLDirectReader against a temporary database built from Schema, using connections from a
 * SqlConnectionsPool. With two queries, RawTraitement sees an open connection and DatasTraitment
 * then gets one result per query, in the order the queries were given. A failing query throws from
 * Execute before any data handler runs, and the pool's only place is still free afterwards.
 * Cancelling the ProgressTraitment passed to Execute makes the next CancelCheck inside the handler
 * throw CancelException, which ends the reading.
 */
using System;
using System.Collections.Generic;
using System.Data;
using global::RepGestionSQL;
using TemplateObjet;
using Xunit;

namespace Magasin.Tests.RepGestionSQL
{
    public class SQLDirectReaderTests
    {
        /// <summary>
        /// bigserial numbers the two rows 1 and 2, and 'Sud' is stored with a NULL ville so the
        /// NULL read path is exercised.
        /// </summary>
        private const string Schema =
            "CREATE TABLE magasin (no_magasin bigserial PRIMARY KEY, nom varchar(30), ville varchar(30));" +
            "INSERT INTO magasin (nom, ville) VALUES ('Nord', 'Lille'), ('Sud', NULL);";

        [Fact]
        public void Lecture_ChaqueRequeteEtSesLignes()
        {
            using (var b = new BaseDeTest(Schema))
            {
                var pool = new SqlConnectionsPool(b.ConnectionString);
                var lignes = new List<string>();
                var uids = new List<int>();
                bool connexionPrete = false;
                var reader = new SQLDirectReader(pool,
                    new SQLQuery(1, "SELECT no_magasin, nom, ville FROM magasin ORDER BY no_magasin"),
                    new SQLQuery(2, "SELECT COUNT(*) FROM magasin"));
                // The handler records whether the connection is open at the moment the event
                // fires, before any query result is handed over.
                reader.RawTraitement += r => connexionPrete = r.SQLConnection.State == ConnectionState.Open;
                // Called once per query with that query's open DataReader; the handler must read
                // the rows itself, and the UID tells the two queries apart.
                reader.DatasTraitment += (r, res) =>
                {
                    uids.Add(res.Query.UID);
                    while (res.DataReader.Read())
                    {
                        r.CancelCheck();
                        // GetString is used on the bigserial key and on the NULL ville. The
                        // expected "2:Sud:" shows that this reader gives an empty string for NULL,
                        // so the ?? fallback never applies to these rows.
                        if (res.Query.UID == 1)
                            lignes.Add(res.DataReader.GetString(0) + ":" + res.DataReader.GetString(1) + ":" + (res.DataReader.GetString(2) ?? "NULL"));
                        else
                            r.ContextReturnData = res.DataReader.GetInt32(0);
                    }
                };
                // The "contexte" string passed here is what ContextDatas[0] returns afterwards.
                reader.Execute(new ProgressTraitment(null, "test"), "contexte");

                Assert.True(connexionPrete);
                Assert.Equal(new[] { 1, 2 }, uids);
                Assert.Equal(new[] { "1:Nord:Lille", "2:Sud:" }, lignes);
                // Query 2 runs last and stores COUNT(*) = 2 in ContextReturnData, and the value
                // survives after Execute returns.
                Assert.Equal(2, reader.ContextReturnData);
                Assert.Equal("contexte", reader.ContextDatas[0]);
                // After Execute the reader no longer holds a connection.
                Assert.Null(reader.SQLConnection);
            }
        }

        [Fact]
        public void ErreurSQL_RemonteEtRendLaConnexion()
        {
            using (var b = new BaseDeTest(Schema))
            {
                // With MaxConcurrentConnect = 1 the pool has a single place, so the GetConnection
                // below can only succeed within 1000 ms if Execute handed its connection back
                // after the error.
                var pool = new SqlConnectionsPool(b.ConnectionString) { MaxConcurrentConnect = 1 };
                var reader = new SQLDirectReader(pool, "SELECT inconnue FROM magasin");
                bool traite = false;
                reader.DatasTraitment += (r, res) => traite = true;
                // The column inconnue does not exist, so the query fails before any result reaches
                // DatasTraitment.
                Assert.ThrowsAny<Exception>(() => reader.Execute(new ProgressTraitment(null, "test")));
                Assert.False(traite);

                // La seule place du pool a été rendue malgré l'erreur.
                IDbConnection c = pool.GetConnection(null, 1000);
                // Returns the borrowed connection so the pool is left as it was found.
                pool.Delock(c);
            }
        }

        [Fact]
        public void AnnulationDeLaSource_ArreteLaLecture()
        {
            using (var b = new BaseDeTest(Schema))
            {
                // The same ProgressTraitment is given to Execute and cancelled from inside the
                // handler.
                var source = new ProgressTraitment(null, "test");
                var reader = new SQLDirectReader(new SqlConnectionsPool(b.ConnectionString), "SELECT nom FROM magasin");
                int lues = 0;
                reader.DatasTraitment += (r, res) =>
                {
                    while (res.DataReader.Read())
                    {
                        r.CancelCheck();
                        lues++;
                        // Row 1: CancelCheck passes, lues becomes 1, and the source is cancelled.
                        // Row 2: CancelCheck throws before lues++, so the second of the two rows
                        // is never counted.
                        source.UserCancel();
                    }
                };
                Assert.Throws<CancelException>(() => reader.Execute(source));
                Assert.Equal(1, lues);
            }
        }
    }
}
