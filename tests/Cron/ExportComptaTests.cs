using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using global::RepCommon;
using global::RepGestionBase;
using global::RepGestionSQL;
using Magasin.Tests.RepGestionSQL;
using NetworkLayer.Utilitaires;
using TemplateObjet;
using TemplateObjet.ParamsControl;
using valsaNo;
using Xunit;

namespace Magasin.Tests.Cron
{
    public class ExportComptaTests
    {
        internal static string SchemaMagasin()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "043_RepGestionBase", "src", "Schema", "magasin.sql")))
                dir = Path.GetDirectoryName(dir);
            return File.ReadAllText(Path.Combine(dir, "043_RepGestionBase", "src", "Schema", "magasin.sql"));
        }

        /// <summary>Un contexte de tâche sur une base de test remplie par Donnees.</summary>
        internal static void AvecContexte(string Donnees, Action<ContexteReplicateur, BaseDeTest> Action)
        {
            using (var b = new BaseDeTest(SchemaMagasin() + Donnees))
            {
                var daemon = new ReplicationDaemon(new SqlConnectionsPool(b.ConnectionString));
                daemon.Config.TmpPath = Path.Combine(Path.GetTempPath(), "cron-" + Guid.NewGuid().ToString("N"));
                var pt = new ProgressTraitment(null, "cron");
                var conn = daemon.SqlPool.GetConnection(pt);
                try { Action(new ContexteReplicateur(pt, new RepEnvironment(daemon, new ParamsValues(), "1"), conn), b); }
                finally { daemon.SqlPool.Delock(conn); }
            }
        }

        [Fact]
        public void JournalDesFrais_FormatNormal_FichierDeposeEtBonMarqueComptabilise()
        {
            const string donnees =
                "INSERT INTO magasin (no_magasin, code_magasin, no_societe, quarantaine) VALUES (1, 7, 1, 0);" +
                "INSERT INTO fournisseur (no_fournisseur) VALUES (3);" +
                "INSERT INTO collection (no_collection, libelle, quarantaine) VALUES (1, 'Hiver', 0);" +
                "INSERT INTO entmvt (no_entmvt, code_ent, compta, date_ent, maj, no_magasin, no_fournisseur, no_collection, frais, quarantaine) VALUES (9, 42, false, '2026-03-05', 2, 1, 3, 1, 12.5, 0);" +
                "INSERT INTO entmvt (no_entmvt, code_ent, compta, date_ent, maj, no_magasin, no_fournisseur, no_collection, frais, quarantaine) VALUES (10, 43, true, '2026-03-05', 2, 1, 3, 1, 4, 0);" +
                "INSERT INTO cpt_compte (compte, libelle, lien, no_fournisseur, no_magasin, quarantaine) VALUES ('401f', 'Fourn', 2, 3, 1, 0), ('6241', 'Transport', 6, null, 1, 0), ('MAG7', 'Mag', 0, null, 1, 0);";
            string dossier = Path.Combine(Path.GetTempPath(), "compta-" + Guid.NewGuid().ToString("N"));
            AvecContexte(donnees, (ctx, b) =>
            {
                var args = new CronArgsCompta { URL = new VNWURL { Path = dossier }, Format = FormatCompta.Normal, ListJournaux = new List<JournauxCompta> { JournauxCompta.frais }, ListeMagasin = new List<long> { 1 } };
                var res = new TacheCompta().Execute(ctx, args.ToXml(), "");
                Assert.False(res.IsError, res.Message);

                string[] fichiers = Directory.GetFiles(dossier, "Compta-*.csv");
                Assert.Single(fichiers);
                string[] lignes = File.ReadAllLines(fichiers[0]);
                // Le bon déjà comptabilisé (10) n'est pas relu : une écriture, fournisseur au crédit, frais au débit.
                Assert.Equal(2, lignes.Length);
                Assert.StartsWith("FRAIS;05/03/2026;5;;", lignes[0]);
                // En-tête « …;Compte;Crédit;Débit;… » : le fournisseur sous Crédit, les frais sous Débit.
                Assert.Contains(";401F;12.50;0;7;Hiver;", lignes[0]);
                Assert.Contains(";6241;0;12.50;7;Hiver;", lignes[1]);
                Assert.EndsWith(";MAG7", lignes[1]);
                Assert.Equal(true, b.Scalaire("SELECT compta FROM entmvt WHERE no_entmvt = 9"));
            });
            Directory.Delete(dossier, true);
        }
        [Fact]
        public void JournalDesVentes_FormatNormal_EcrituresDuDebitEtJourneeComptabilisee()
        {
            const string donnees =
                "INSERT INTO magasin (no_magasin, code_magasin, no_societe, quarantaine) VALUES (1, 7, 1, 0);" +
                "INSERT INTO entvte (no_entvte, caisse, cloture, compta, date_vte, no_magasin, quarantaine) VALUES (5, 2, true, false, '2026-03-05', 1, 0);" +
                "INSERT INTO ligvte (no_ligvte, no_entvte, n_debit) VALUES (6, 5, 16387);" +
                "INSERT INTO detvte (no_detvte, no_ligvte, pvt, remise, taxe1, no_sous_famille, quarantaine) VALUES (7, 6, 12, 0, 1.2, 8, 0);" +
                "INSERT INTO cpt_compte (no_cpt_compte, compte, libelle, lien, no_magasin, sens, quarantaine) VALUES (1, '411', 'Clients', 0, 1, 0, 0), (2, '44571', 'TVA', 3, 1, 0, 0), (3, '707', 'Ventes', 4, 1, 0, 0);" +
                "INSERT INTO cpt_liencomptarfs (no_cpt_compte, no_sous_famille) VALUES (3, NULL);";
            string dossier = Path.Combine(Path.GetTempPath(), "compta-" + Guid.NewGuid().ToString("N"));
            AvecContexte(donnees, (ctx, b) =>
            {
                var args = new CronArgsCompta { URL = new VNWURL { Path = dossier }, Format = FormatCompta.Normal, ListJournaux = new List<JournauxCompta> { JournauxCompta.ventes }, ListeMagasin = new List<long> { 1 } };
                var res = new TacheCompta().Execute(ctx, args.ToXml(), "");
                Assert.False(res.IsError, res.Message);
                string[] lignes = File.ReadAllLines(Assert.Single(Directory.GetFiles(dossier, "Compta-*.csv")));
                // Le débit : le client au débit de la vente, la TVA et le produit au crédit.
                Assert.Equal(3, lignes.Length);
                Assert.EndsWith(";411;0;12.00;7;2;3-000001;;;411", lignes[0]);
                Assert.EndsWith(";44571;2.00;0;7;2;3-000001;;;411", lignes[1]);
                Assert.EndsWith(";707;10.00;0;7;2;3-000001;;;411", lignes[2]);
                // La journée (no_entvte bigint, lu en texte) est marquée comptabilisée.
                Assert.Equal(true, b.Scalaire("SELECT compta FROM entvte WHERE no_entvte = 5"));
            });
            Directory.Delete(dossier, true);
        }

        [Fact]
        public void JournalDesReglements_DeuxReglementsEgaux_TousExportes()
        {
            const string donnees =
                "INSERT INTO magasin (no_magasin, code_magasin, no_societe, quarantaine) VALUES (1, 7, 1, 0);" +
                "INSERT INTO entvte (no_entvte, caisse, cloture, compta, date_vte, no_magasin, quarantaine) VALUES (5, 2, true, false, '2026-03-05', 1, 0);" +
                "INSERT INTO ligvte (no_ligvte, no_entvte, n_debit, typevente) VALUES (6, 5, 16387, 0);" +
                "INSERT INTO reglement (no_reglement, flag, libelle, type_reg, quarantaine) VALUES (1, 0, 'Especes', 'ES', 0);" +
                "INSERT INTO modreg (no_modreg, no_ligvte, no_reglement, rg, quarantaine) VALUES (1, 6, 1, 6, 0), (2, 6, 1, 6, 0);" +
                "INSERT INTO cpt_compte (no_cpt_compte, compte, libelle, lien, no_magasin, quarantaine) VALUES (1, '411', 'Clients', 0, 1, 0), (2, '530', 'Caisse', 1, 1, 0);";
            string dossier = Path.Combine(Path.GetTempPath(), "compta-" + Guid.NewGuid().ToString("N"));
            AvecContexte(donnees, (ctx, b) =>
            {
                var args = new CronArgsCompta { URL = new VNWURL { Path = dossier }, Format = FormatCompta.Normal, ListJournaux = new List<JournauxCompta> { JournauxCompta.reglements }, ListeMagasin = new List<long> { 1 } };
                var res = new TacheCompta().Execute(ctx, args.ToXml(), "");
                Assert.False(res.IsError, res.Message);
                // Deux espèces de 6 sur le même débit : la caisse reçoit 12.
                decimal caisse = File.ReadAllLines(Assert.Single(Directory.GetFiles(dossier, "Compta-*.csv"))).Where(l => l.Contains(";530;0;"))
                    .Sum(l => decimal.Parse(l.Split(';')[7], System.Globalization.CultureInfo.InvariantCulture));
                Assert.Equal(12m, caisse);
            });
            Directory.Delete(dossier, true);
        }

            [Fact]
        public void CompteManquant_TacheEnErreur_RienDeposeNiMarque()
        {
            const string donnees =
                "INSERT INTO magasin (no_magasin, code_magasin, no_societe, quarantaine) VALUES (1, 7, 1, 0);" +
                "INSERT INTO entmvt (no_entmvt, code_ent, compta, date_ent, maj, no_magasin, frais, quarantaine) VALUES (9, 42, false, '2026-03-05', 2, 1, 12.5, 0);";
            string dossier = Path.Combine(Path.GetTempPath(), "compta-" + Guid.NewGuid().ToString("N"));
            AvecContexte(donnees, (ctx, b) =>
            {
                var args = new CronArgsCompta { URL = new VNWURL { Path = dossier }, ListJournaux = new List<JournauxCompta> { JournauxCompta.frais }, ListeMagasin = new List<long> { 1 } };
                var res = new TacheCompta().Execute(ctx, args.ToXml(), "");
                Assert.True(res.IsError);
                Assert.Contains("Erreur sur le compte fournisseur", res.Message);
                Assert.False(Directory.Exists(dossier) && Directory.GetFiles(dossier).Length > 0);
                Assert.Equal(false, b.Scalaire("SELECT compta FROM entmvt WHERE no_entmvt = 9"));
            });
        }
    }
}
