using System;
using System.IO;
using global::GestionBase.ClassWrite;
using global::RepGestionBase;
using global::RepGestionBase.Replication;
using global::RepGestionSQL;
using global::torbeZo;
using Magasin.Tests.RepGestionSQL;
using TemplateObjet;
using Xunit;

namespace Magasin.Tests.GestionBase
{
    public class CartesEtCodesTests
    {
        private static string SchemaMagasin()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "043_RepGestionBase", "src", "Schema", "magasin.sql")))
                dir = Path.GetDirectoryName(dir);
            return File.ReadAllText(Path.Combine(dir, "043_RepGestionBase", "src", "Schema", "magasin.sql"));
        }

        private static NoReturns Appliquer(BaseDeTest b, Instructions Instructions)
        {
            var op = new Operation();
            op.Instructions.Add(Instructions);
            return op.TraitementOperation(new ProgressTraitment(null, "test"), new RepEnvironment(new ReplicationDaemon(new SqlConnectionsPool(b.ConnectionString)), null, "1"), null);
        }

        [Fact]
        public void CodeBarres_NumeroSuivantAvecCle_EtCodeDonneGarde()
        {
            using (var b = new BaseDeTest(SchemaMagasin() +
                // Un code d'un autre type et un code d'un autre masque ne comptent pas.
                "INSERT INTO code (code, type) VALUES ('2900000000049', 3), ('2800000000070', 4);"))
            {
                string n1 = Appliquer(b, new TCode { Type = RepCommon.TTypeDeCode.CodeBarres_Bon }.InstructionWrite()).ReturnNo_Interne("code");
                string n2 = Appliquer(b, new TCode { Type = RepCommon.TTypeDeCode.CodeBarres_Membre }.InstructionWrite()).ReturnNo_Interne("code");
                // 29 + numéro sur 10 chiffres + clé EAN13.
                Assert.Equal("2900000000018", b.Scalaire("SELECT code FROM code WHERE no_code = " + n1));
                Assert.Equal("2900000000025", b.Scalaire("SELECT code FROM code WHERE no_code = " + n2));

                var lu = new TCode { Code = "2912345678906" };
                string n3 = Appliquer(b, lu.InstructionWrite()).ReturnNo_Interne("code");
                Assert.Equal("2912345678906", b.Scalaire("SELECT code FROM code WHERE no_code = " + n3));
            }
        }

        [Fact]
        public void TypeCarte_OptionsRelues_SelonLeurGenre()
        {
            var point = new TPoint { ActionCarte = TypeCarte.CartePoint, Validite = Validite.Consecutif, NbJour = 30, PointFlottant = true, NMoisPointFlottant = 3, NbPalier = 2 };
            point.Paliers.Add(new System.Collections.Generic.List<decimal> { 100, 5 });
            point.Paliers.Add(new System.Collections.Generic.List<decimal> { 200, 15 });
            string xml = new SerialiseurOption(point).ToXml();
            using (var b = new BaseDeTest(SchemaMagasin() +
                "INSERT INTO typecarte (no_typecarte, libelle, paramobject, quarantaine) VALUES (1, 'points', '" + xml.Replace("'", "''") + "', 0), (2, 'vide', NULL, 0), (3, 'abimee', '<pas', 0);"))
            {
                Func<string, TTypeCarte> lire = no =>
                {
                    TTypeCarte t = null;
                    var reader = new SQLDirectReader(new SqlConnectionsPool(b.ConnectionString));
                    reader.RawTraitement += r => t = TTypeCarte.CreateTypeCarte(no, r);
                    reader.Execute();
                    return t;
                };

                var relu = Assert.IsType<TPoint>(lire("1").OptionCarte);
                Assert.Equal(Validite.RelativeVente, relu.Validite);
                Assert.Equal(3, relu.NMoisPointFlottant);
                Assert.Equal(15m, relu.Paliers[1][1]);
                // Le palier atteint : le plus haut dont le seuil est atteint.
                Assert.Equal(-1, relu.ReturnPalier(99));
                Assert.Equal(0, relu.ReturnPalier(150));
                Assert.Equal(1, relu.ReturnPalier(250));
                // Sans options, ou options illisibles : options par défaut, sans avantage.
                Assert.Equal(TypeCarte.Aucune, lire("2").OptionCarte.ActionCarte);
                Assert.IsType<TOptionCarte>(lire("3").OptionCarte);
            }
        }

        [Fact]
        public void Instructions_NilEnNull_AjoutEtDateDeMaj()
        {
            using (var b = new BaseDeTest(SchemaMagasin() +
                "INSERT INTO carte (no_carte, n_point, total_vente, t_lastmaj) VALUES (1, 5, NULL, '2000-01-01');" +
                "INSERT INTO cp_carte (no_cp_carte, valeur, date_validite) VALUES (1, 10, '2030-01-01');"))
            {
                Appliquer(b, new Instructions {
                    // Un champ fait à la main à "%nil%" part en NULL.
                    new InstructionUpdate("cp_carte", new Field("date_validite", "%nil%"), "1"),
                    // InstMaj ajoute (NULL comptant zéro) ; la carte, qui a t_lastmaj, est datée.
                    new InstMaj("carte", "1", true, new Field("n_point", 3), new Field("total_vente", 12.5m)),
                    new InstMaj("cp_carte", "1", false, new Field("valeur", -4m)) });
                Assert.Equal("8|12.5|true", b.Scalaire("SELECT n_point || '|' || total_vente || '|' || (t_lastmaj > '2001-01-01') FROM carte"));
                Assert.Equal("6|true", b.Scalaire("SELECT valeur::int || '|' || (date_validite IS NULL) FROM cp_carte"));

                // Sans MAJUpdate, la date de mise à jour reste.
                var technique = new InstructionUpdateWithCondition("carte", new Field("flag", 1), new Field("no_carte", 1));
                technique.MAJUpdate = false;
                b.Scalaire("UPDATE carte SET t_lastmaj = '2000-01-01'");
                Appliquer(b, new Instructions { technique });
                Assert.Equal("1|2000-01-01", b.Scalaire("SELECT flag || '|' || t_lastmaj::date FROM carte"));
            }
        }
    }
}
