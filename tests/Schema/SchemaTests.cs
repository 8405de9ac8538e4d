/*
 * Finds magasin.sql by climbing from the test binary folder, creates a database from it, applies
 * it a second time and then checks that no cartepointflottant row has no_carte 0 and quarantaine
 * 0.
 */
using System;
using System.IO;
using Magasin.Tests.RepGestionSQL;
using Xunit;

namespace Magasin.Tests.Schema
{
    public class SchemaTests
    {
        // Le schéma s'applique à chaque démarrage : une seconde application sur la même base doit passer.
        [Fact]
        public void SchemaSAppliqueDeuxFois()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Each pass moves up one directory until the schema file is found under that folder.
            while (!File.Exists(Path.Combine(dir, "043_RepGestionBase", "src", "Schema", "magasin.sql")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            string sql = File.ReadAllText(Path.Combine(dir, "043_RepGestionBase", "src", "Schema", "magasin.sql"));
            using (var b = new BaseDeTest(sql))
            {
                // This second run on the already-built database is the step under test.
                b.Scalaire(sql);
                Assert.Equal(0L, b.Scalaire("SELECT count(*) FROM cartepointflottant WHERE no_carte = 0 AND quarantaine = 0"));
            }
        }
    }
}
