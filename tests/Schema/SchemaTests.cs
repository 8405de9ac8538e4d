using System;
using System.IO;
using Npgsql;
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
            while (!File.Exists(Path.Combine(dir, "043_RepGestionBase", "src", "Schema", "magasin.sql")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            string sql = File.ReadAllText(Path.Combine(dir, "043_RepGestionBase", "src", "Schema", "magasin.sql"));
            using (var cnx = new NpgsqlConnection(Environment.GetEnvironmentVariable("MAGASIN_DB")))
            {
                cnx.Open();
                for (int i = 0; i < 2; i++)
                    using (var cmd = new NpgsqlCommand(sql, cnx))
                        cmd.ExecuteNonQuery();
                using (var cmd = new NpgsqlCommand("SELECT datecreation, point, pointconso FROM cartepointflottant WHERE no_carte = 0 AND quarantaine = 0", cnx))
                using (var dr = cmd.ExecuteReader())
                    Assert.False(dr.Read());
            }
        }
    }
}
