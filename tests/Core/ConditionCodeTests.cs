/*
 * Checks that each ConditionCode helper builds a WHERE fragment on the alias it is given that
 * selects only its own code types, using a scratch code table with one code per type from 0 to 12
 * and one extra type 11 code linked to cp_carte.
 */
using global::RepCommon;
using Magasin.Tests.RepGestionSQL;
using Xunit;

namespace Magasin.Tests.Core
{
    public class ConditionCodeTests
    {
        [Fact]
        public void ChaqueConditionRetientSesTypesDeCode()
        {
            // Un code de chaque type de 0 à 12, plus un code de type 11 d'une carte prépayée (cp_carte).
            using (var b = new BaseDeTest("CREATE TABLE code (no_code bigserial PRIMARY KEY, code text, type int);" +
                "INSERT INTO code (code, type) SELECT 'c' || t, t FROM generate_series(0, 12) AS t;" +
                "CREATE TABLE cp_carte (no_cp_carte bigserial PRIMARY KEY, no_code bigint);" +
                "INSERT INTO code (no_code, code, type) VALUES (100, 'cp', 11); INSERT INTO cp_carte (no_code) VALUES (100);"))
            {
                // Types runs the fragment against the code table and joins the matching types in
                // ascending order, so a type shows up twice when two rows share it; types 6, 7 and
                // 12 match none of the four conditions.
                System.Func<string, object> Types = Condition => b.Scalaire("SELECT string_agg(c.type::text, ',' ORDER BY c.type) FROM code AS c WHERE " + Condition);
                Assert.Equal("0,1,2,9,10", Types(ConditionCode.RetourWhereArticle("c")));
                Assert.Equal("3,4,8", Types(ConditionCode.RetourWhereClient("c")));
                Assert.Equal("5", Types(ConditionCode.RetourWhereBon("c")));
                // Both type 11 rows match, 'c11' with no cp_carte row and 'cp' with one.
                Assert.Equal("11,11", Types(ConditionCode.RetourWhereCarteInterne("c")));
            }
        }
    }
}
