using global::RepGestionBase;
using global::RepGestionSQL;
using Magasin.Tests.RepGestionSQL;
using TemplateObjet;
using Xunit;

namespace Magasin.Tests.RepGestionBase
{
    /// <summary>
    /// Mise à jour d'un fichier de retour fournisseur scanné (MAJRetBar, « no_entmvtbar on|off ») : un bon par fournisseur,
    /// les codes traités marqués validés, qu'une nouvelle mise à jour ne reprend pas.
    /// </summary>
    public class RetourFournisseurTests
    {
        // Magasin 1 (euro, franc) ; article 100 (PULL ROUGE M de la marque 3, fournisseur 4, EAN 3012345678901, 7 en stock à 8) ; fichier de retour 5 : 2 pulls scannés.
        private const string Donnees =
            "INSERT INTO monnaies (no_monnaies, nom, quarantaine) VALUES (1, 'Euro', 0), (2, 'Franc', 0);" +
            "INSERT INTO parites (no_monnaies, date_debut, date_fin, flag, parite) VALUES (1, '2000-01-01', '2100-01-01', 0, 1), (2, '2000-01-01', '2100-01-01', 0, 6.55957);" +
            "INSERT INTO magasin (no_magasin, code_magasin, nom, no_monnaies, no_double_monnaie, quarantaine) VALUES (1, 7, 'LILLE', 1, 2, 0);" +
            "INSERT INTO marque (no_marque, no_fournisseur, nom) VALUES (3, 4, 'LAINE'); INSERT INTO lienfourmarque (no_fournisseur, no_marque) VALUES (4, 3);" +
            "INSERT INTO modele (no_modele, code_modele, libelle, no_marque, quarantaine) VALUES (5, 'PULL', 'Pull', 3, 0);" +
            "INSERT INTO critmod (no_critmod, libelle, no_modele, pm, quarantaine) VALUES (10, 'ROUGE', 5, false, 0);" +
            "INSERT INTO libtaille (no_libtaille, libelle) VALUES (20, 'M');" +
            "INSERT INTO code (no_code, code, type) VALUES (30, '3012345678901', 0);" +
            "INSERT INTO critcode (no_code, no_critmod, no_libtaille) VALUES (30, 10, 20);" +
            "INSERT INTO article (no_article, no_critmod, no_libtaille, no_magasin, stock, pa, pva) VALUES (100, 10, 20, 1, 7, 8, 20);" +
            "INSERT INTO entmvtbar (no_entmvtbar, date, flag, libelle, maj, no_collection, no_magasin) VALUES (5, '2026-03-10', 1, 'retour', 0, 1, 1);" +
            "INSERT INTO mvtcode (no_entmvtbar, code, qte_d, qte_m, maj, quarantaine) VALUES (5, '3012345678901', 2, 0, 0, 0);";

        // Un seul bon, au fournisseur de la marque (0 pour un fichier d'invendus, sans fournisseur), validé (maj 2) avec sa ligne ;
        // chaque code scanné validé, sa quantité appliquée (un second scan du même article compris).
        [Theory]
        [InlineData("", "4:2:-2|2:2|2")]
        [InlineData("INSERT INTO mvtcode (no_entmvtbar, code, qte_d, qte_m, maj, quarantaine) VALUES (5, '3012345678901', 3, 0, 0, 0);", "4:2:-5|2:2,2:3|2")]
        [InlineData("UPDATE modele SET no_marque = NULL; UPDATE entmvtbar SET flag = 0;", "0:2:-2|2:2|2")]
        public void MAJRetBar_RejoueeNeRepostePasLesCodesTraites(string Scans, string Attendu)
        {
            using (var b = new BaseDeTest(Magasin.Tests.norteRo.QueVeuxTuTests.Schema() + Donnees + Scans))
            {
                var pool = new SqlConnectionsPool(b.ConnectionString);
                var env = new RepEnvironment(new ReplicationDaemon(pool), new TemplateObjet.ParamsControl.ParamsValues(), "1");
                for (int i = 0; i < 2; i++)
                {
                    var pt = new ProgressTraitment(null, "test");
                    var conn = pool.GetConnection(pt);
                    try
                    {
                        var maj = new global::RepGestionBase.Utilitaire.MAJRetBar();
                        maj.InitTraitment(pt, env, conn, System.Globalization.CultureInfo.InvariantCulture, "5 off");
                        maj.Execute();
                    }
                    finally
                    {
                        pool.Delock(conn);
                    }
                }
                Assert.Equal(Attendu, b.Scalaire(
                    "SELECT string_agg(COALESCE(e.no_fournisseur, 0) || ':' || e.maj || ':' || (SELECT sum(d.qt_liv) FROM ligmvt l JOIN detmvt d USING (no_ligmvt) WHERE l.no_entmvt = e.no_entmvt), ',') || '|' || " +
                    "(SELECT string_agg(maj || ':' || qte_m, ',' ORDER BY no_mvtcode) FROM mvtcode) || '|' || (SELECT maj FROM entmvtbar) FROM entmvt e"));
            }
        }
    }
}
