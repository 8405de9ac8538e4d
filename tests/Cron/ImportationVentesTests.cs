using System;
using System.Collections.Generic;
using System.IO;
using mellaNia.Common;
using mellaNia.TacheCron;
using norroZo.Utilitaire;
using Magasin.Tests.RepGestionSQL;
using NetworkLayer.Utilitaires;
using Xunit;

namespace Magasin.Tests.Cron
{
    public class ImportationVentesTests
    {
        // Référencier 1 : réglages puis disposition des lignes des ventes (1er champ : type d'enregistrement).
        const string Referencier =
            "INSERT INTO param_referencier (no_param_referencier, libelle, params) VALUES (1, 'Caisses', E'" +
            "SautLigne=0\\nTypeDePrix=False\\nTypeDate=YYYYMMDD\\nMagasinPolaris=True\\nTypeEntVte=e\\nTypeDebVte=d\\nTypeDetVte=l\\nTypeRegVte=r\\n" +
            "Vente.EntVte=1\\nVente.DebVte=1\\nVente.DetVte=1\\nVente.RegVte=1\\nVente.Magasin=2\\nVente.DateVte=3\\nVente.Caisse=4\\n" +
            "Vente.Code_debit=2\\nVente.LibelleVente=3\\nVente.Ean=2\\nVente.Qte=3\\nVente.PVU=4\\nVente.PVT=5\\nVente.Rg=2\\nVente.MontantRg=3\\nVente.Groupe3=6');" +
            "INSERT INTO sous_famille (no_sous_famille, libelle, no_groupe_taxe, quarantaine) VALUES (6, 'ACCESSOIRES', 1, 0);" +
            "INSERT INTO ref_sous_famille (no_param_referencier, code_sous_famille, no_sous_famille) VALUES (1, 'ACC', 6);";

        static CronTache.CronTacheRunOutArgs Importe(string Contenu, Action<BaseDeTest> Verifie)
        {
            CronTache.CronTacheRunOutArgs res = null;
            string dossier = Path.Combine(Path.GetTempPath(), "ivente-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dossier);
            File.WriteAllText(Path.Combine(dossier, "caisse0305.vte"), Contenu);
            File.WriteAllText(Path.Combine(dossier, "autre.txt"), "e;7;20260306;3\n");
            ExportComptaTests.AvecContexte(PririfenTests.Catalogue + Referencier, (ctx, b) =>
            {
                var args = new CronArgsImportation { URL = new VNWURL { Path = dossier }, No_Param_Referencier = "1", No_Sous_Famille = "5", TypeImportations = TImp.Vente,
                    TypeFileImport = new List<CronArgsImportation.ImportFile> { new CronArgsImportation.ImportFile { TImp = TImp.Vente, TypeFile = "*.vte" } } };
                res = new TacheCronImportation().Execute(ctx, args.ToXml(), "");
                Verifie(b);
            });
            Directory.Delete(dossier, true);
            return res;
        }

        [Fact]
        public void FichierDeCaisse_JourneeDebitsLignesEtReglementsEcrits()
        {
            // Types d'enregistrement sans tenir compte de la casse.
            var res = Importe("E;7;20260305;2\n" +
                "D;12;Vente du matin\n" +
                "L;3012345678901;2;10.00;20.00;ACC\n" +
                "L;;1;5.00;5.00;ACC\n" +
                "R;RG;25.00\n" +
                "d;13\n" +
                "l;3012345678901;-1;10.00;-10.00;ACC\n" +
                "r;rg;-10.00\n", b =>
            {
                // Une journée (magasin de code 7, caisse 2) ; le fichier .txt n'est pas lu.
                Assert.Equal("1|2|2026-03-05", b.Scalaire("SELECT string_agg(no_magasin || '|' || caisse || '|' || date_vte, ',') FROM entvte"));
                // Débits numérotés en << 14 ; la ligne sans code passe sur la sous-famille mappée par le référencier.
                Assert.Equal("196608 Vente du matin:3012345678901 2 20.00,6 1 5.00|212992 :3012345678901 -1 -10.00", b.Scalaire(
                    "SELECT string_agg(d, '|' ORDER BY d) FROM (SELECT (l.n_debit & ~16383) || ' ' || COALESCE(l.libelle, '') || ':' || string_agg(COALESCE(dv.code, dv.no_sous_famille::text) || ' ' || dv.qt_vte || ' ' || dv.pvt::numeric(10,2), ',' ORDER BY dv.no_detvte) AS d " +
                    "FROM ligvte l JOIN detvte dv USING (no_ligvte) GROUP BY l.no_ligvte) x"));
                Assert.Equal("25.00|-10.00", b.Scalaire("SELECT string_agg(m.rg::numeric(10,2)::text, '|' ORDER BY l.n_debit) FROM modreg m JOIN ligvte l USING (no_ligvte) WHERE m.no_reglement = 3"));
                Assert.Equal(1L, b.Scalaire("SELECT count(*) FROM filecontrol WHERE type = 32"));
                // La mise à jour de la journée (MAJVTE) a passé les lignes et compté les ventes de l'article (2 - 1).
                Assert.Equal("2,2,2|1", b.Scalaire("SELECT (SELECT string_agg(maj::text, ',') FROM detvte) || '|' || (SELECT qvt FROM article WHERE no_article = 100)"));
            });
            Assert.False(res.IsError, res.Message);
        }

        [Fact]
        public void DebitDesequilibre_EcritMaisSignaleEnErreur()
        {
            var res = Importe("e;7;20260305;2\nd;12\nl;3012345678901;2;10.00;20.00;ACC\nr;rg;15.00\n", b =>
            {
                Assert.Equal("20|15", b.Scalaire("SELECT (SELECT sum(pvt) FROM detvte)::int || '|' || (SELECT sum(rg) FROM modreg)::int"));
                Assert.Equal(1L, b.Scalaire("SELECT count(*) FROM lignelogapplicatif WHERE typeligne = 2 AND message LIKE 'Erreur débit % déséquilibré%'"));
            });
            Assert.True(res.IsError);
        }

        [Fact]
        public void LigneIllisible_RienNEstEcrit()
        {
            var res = Importe("e;7;20260305;2\nd;12\nl;3012345678901;2x;10.00;20.00;ACC\nr;rg;20.00\n", b =>
            {
                // Une ligne rejetée à la lecture arrête l'écriture de tout le fichier, qui n'est pas marqué importé.
                Assert.Equal("0|0|0", b.Scalaire("SELECT (SELECT count(*) FROM entvte) || '|' || (SELECT count(*) FROM ligvte) || '|' || (SELECT count(*) FROM filecontrol)"));
                Assert.Equal(1L, b.Scalaire("SELECT count(*) FROM lignelogapplicatif WHERE typeligne = 2 AND message LIKE 'Ligne 3 rejetée%'"));
            });
            Assert.True(res.IsError);
        }
    }
}
