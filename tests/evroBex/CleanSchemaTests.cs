using Magasin.Tests.RepGestionSQL;
using Npgsql;
using RepCommon;
using Xunit;

namespace Magasin.Tests.evroBex
{
    public class CleanSchemaTests
    {
        // Le nettoyage (Clean) suit les clés étrangères du schéma : la fille et son action à la suppression, la colonne
        // de la clé trouvée dans les Champs de la fille même quand une colonne avant elle a été supprimée.
        [Fact]
        public void RelationsLuesDansLeCatalogue()
        {
            using (var b = new BaseDeTest("CREATE TABLE critmod (no_critmod bigserial PRIMARY KEY);" +
                "CREATE TABLE lotcomposant (x int, no_lotcomposant bigserial PRIMARY KEY, no_critmod bigint REFERENCES critmod ON DELETE CASCADE);" +
                "ALTER TABLE lotcomposant DROP COLUMN x;"))
            using (var c = new NpgsqlConnection(b.ConnectionString))
            {
                c.Open();
                InfoTables s = InfoTables.GetShema(c);
                DescriptionRelation r = Assert.Single(s.ReturnObject("critmod").RelationDescendante);
                Assert.Equal(ActionRule.Cascade, r.TypeDelete);
                Assert.Equal("no_critmod", s.ReturnObject(r.ForeignTable).Champs[r.ForeignIndex[0]].Nom);
                Assert.Equal("critmod", Assert.Single(s.ReturnObject("lotcomposant").RelationMontante).ForeignTable);
            }
        }
    }
}
