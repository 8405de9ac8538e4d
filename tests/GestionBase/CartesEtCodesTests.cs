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
        [Fact]
        public void ReportsDeVente_CarteArticleCompteClientEtBon()
        {
            using (var b = new BaseDeTest(SchemaMagasin() +
                "INSERT INTO familleclient (no_familleclient, t_totalavoir) VALUES (1, 5);" +
                "INSERT INTO membre (no_membre, no_familleclient) VALUES (1, 1);" +
                "INSERT INTO carte (no_carte, no_membre, n_point, total_vente, total_passage) VALUES (1, 1, 10, 100, 4);" +
                "INSERT INTO entvte (no_entvte, date_vte) VALUES (1, '2026-03-10'), (2, '2026-05-17');" +
                "INSERT INTO ligvte (no_ligvte, no_entvte, no_carte, maj) VALUES (1, 1, 1, 0), (2, 2, 1, 0);" +
                "INSERT INTO reglement (no_reglement, flag) VALUES (1, " + (int)RepCommon.ComportementReglement.AvoirAAvoir + "), (2, 0);" +
                "INSERT INTO modreg (no_ligvte, no_reglement, rg, quarantaine) VALUES (2, 1, 20, 0), (2, 2, 50, 0), (2, 1, 7, 1);" +
                "INSERT INTO cartepointflottant (no_carte, point, pointconso, datecreation, quarantaine) VALUES (1, 4, 1, '2026-02-03', 0), (1, 50, 0, '2026-01-31', 0);" +
                "INSERT INTO article (no_article, qvt, qvs) VALUES (1, 3, NULL);" +
                "INSERT INTO detvte (no_detvte, no_article, qt_vte, pv, pvt, date_vte, maj) VALUES (1, 1, 2, 10, 15, '2026-05-17', 0);" +
                "INSERT INTO bon (no_bon, n_retour) VALUES (1, NULL);"))
            {
                var carte = new InstMajCarte("1") { TotalArticle = 2, TotalPassage = 1, TotalVente = 15m, Date_Vte = new DateTime(2026, 5, 17), PointFlottant = true, NMoisPointFlottant = 3,
                    ModifDateValidite = true, NBJour = 30, No_LigVteExcud = "2" };
                Appliquer(b, new Instructions { carte, new InstMajClient("2"), new InstMajDetvte("1"), new InstMajBon("1") });

                // Points flottants valides depuis le 1er février ; validité : 30 jours après la dernière autre vente.
                Assert.Equal("3|115|5|2026-05-17 00:00:00|2026-04-09", b.Scalaire("SELECT n_point || '|' || total_vente::int || '|' || total_passage || '|' || date_passage || '|' || date_validite::date FROM carte"));
                // Seul l'avoir non supprimé compte ; la vente reportée ne l'est plus une seconde fois.
                Appliquer(b, new Instructions { new InstMajClient("2") });
                Assert.Equal("25|2", b.Scalaire("SELECT (SELECT t_totalavoir::int FROM familleclient) || '|' || (SELECT maj FROM ligvte WHERE no_ligvte = 2)"));
                // Vendu en promotion (15 sous 2 x 10) : qvt et qvs.
                Assert.Equal("5|2|2|2026-05-17", b.Scalaire("SELECT a.qvt || '|' || a.qvs || '|' || d.maj || '|' || a.derniere_date_vte::date FROM article AS a, detvte AS d"));
                Assert.Equal(1, b.Scalaire("SELECT n_retour FROM bon"));
            }
        }
        [Fact]
        public void Monnaies_Gencods_EtCommandeClient()
        {
            using (var b = new BaseDeTest(SchemaMagasin() +
                "INSERT INTO article (no_article, no_critmod, no_magasin, no_libtaille, stock) VALUES (1, 7, 2, 1, 10), (2, 7, 2, 2, 0), (3, 8, 2, 1, 5);" +
                "INSERT INTO pamonnaies (no_article, no_monnaies, pa, pamp) VALUES (1, 4, 8, 8);" +
                "INSERT INTO ligvtecdecli (no_ligvte, no_si_entcdecli) VALUES (1, 9);"))
            {
                var gencods = new Fields { new Field("code", "12345670"), new Field("type", 9) };
                Appliquer(b, new Instructions {
                    // Entrée de 10 pièces à 10 : (8 x 10 + 10 x 10) / 20 ; sans stock, le prix d'entrée.
                    new InstMajPAMP_M("7", "2", "4", 10m, 10),
                    new InstMajPrix_M("7", "2", 0m, 12m, "4"),
                    new InstDoublon(gencods, "7", "1"), new InstDoublon(new Fields { new Field("code", "12345670"), new Field("type", 9) }, "8", "1"),
                    new InstGencod(new Fields { new Field("code", "3000000000017"), new Field("type", 1) }, "7", "2"),
                    new InstMajCdeCli("9", "5") });
                Assert.Equal("1:9:12,2:10:12", b.Scalaire("SELECT string_agg(no_article || ':' || pamp::int || ':' || pa::int, ',' ORDER BY no_article) FROM pamonnaies WHERE no_monnaies = 4"));
                // Le gencod partagé n'est écrit qu'une fois, lié aux deux modèles.
                Assert.Equal("1|2|3", b.Scalaire("SELECT (SELECT count(*) FROM code WHERE code = '12345670') || '|' || (SELECT count(*) FROM critcode AS c JOIN code USING(no_code) WHERE code = '12345670') || '|' || (SELECT count(*) FROM critcode)"));
                Assert.Equal("5", b.Scalaire("SELECT string_agg(no_ligvte::text, ',') FROM ligvtecdecli WHERE no_si_entcdecli = 9"));
            }
        }
    }
}
