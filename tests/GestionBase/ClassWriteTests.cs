/*
 * Integration tests that build a throwaway database from the shop schema plus seed rows, then
 * check the object layer in both directions. In one direction, objects are read through a
 * SQLDirectReader callback. In the other, objects are turned into Instructions that an Operation
 * applies. Each test opens a BaseDeTest in a using block, so the database lives only for that
 * test. SchemaMagasin supplies the schema text, Lire runs one read against the test database, and
 * Appliquer runs a batch of instructions and returns the result from which new keys are taken.
 * Scalaire then queries the tables directly, to check what was actually written rather than what
 * the objects claim.
 */
using System;
using System.IO;
using global::GestionBase.ClassWrite;
using global::RepGestionBase;
using global::RepGestionBase.Replication;
using global::RepGestionSQL;
using Magasin.Tests.RepGestionSQL;
using TemplateObjet;
using Xunit;

namespace Magasin.Tests.GestionBase
{
    public class ClassWriteTests
    {
        /// <summary>
        /// Le schéma du programme (043_RepGestionBase/src/Schema/magasin.sql).
        /// </summary>
        private static string SchemaMagasin()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test output folder one parent at a time until the schema file
            // appears. If it never does, GetDirectoryName ends up returning null and Path.Combine
            // throws, so the test fails instead of looping forever.
            while (!File.Exists(Path.Combine(dir, "043_RepGestionBase", "src", "Schema", "magasin.sql")))
                dir = Path.GetDirectoryName(dir);
            return File.ReadAllText(Path.Combine(dir, "043_RepGestionBase", "src", "Schema", "magasin.sql"));
        }

        private static void Lire(BaseDeTest b, Action<SQLDirectReader> Lecture)
        {
            // The callback is attached to RawTraitement before Execute, so the object construction
            // passed in runs against the live reader r. Results leave only through variables
            // captured by the lambda, which is why callers declare a null local first and assign
            // it inside.
            var reader = new SQLDirectReader(new SqlConnectionsPool(b.ConnectionString));
            reader.RawTraitement += r => Lecture(r);
            reader.Execute();
        }

        private static NoReturns Appliquer(BaseDeTest b, Instructions Instructions)
        {
            // Puts the instructions into a single Operation and runs it in a replication
            // environment built on the test database's own connection pool. Tests read generated
            // keys from the returned NoReturns with ReturnNo_Interne.
            var op = new Operation();
            op.Instructions.Add(Instructions);
            return op.TraitementOperation(new ProgressTraitment(null, "test"), new RepEnvironment(new ReplicationDaemon(new SqlConnectionsPool(b.ConnectionString)), null, "1"), null);
        }

        [Fact]
        public void Lecture_ColonnesJointuresEtListeFille()
        {
            // Seed data: group 5 has a NULL label. Taxes 10 and 11 are for country 1, tax 12 is
            // for country 2, and tax 13 is quarantined. Tax 10 has three dated rates and tax 11
            // has one.
            using (var b = new BaseDeTest(SchemaMagasin() +
                "INSERT INTO groupe_taxe (no_groupe_taxe, libelle) VALUES (5, NULL);" +
                "INSERT INTO taxe (no_taxe, no_groupe_taxe, no_pays, ordre, quarantaine) VALUES (10, 5, 1, 1, 0), (11, 5, 1, 10, 0), (12, 5, 2, 1, 0), (13, 5, 1, 1, 1);" +
                "INSERT INTO tauxtaxe (no_taxe, date, taux, quarantaine) VALUES (10, '2020-01-01', 0.196, 0), (10, '2024-01-01', 0.2, 0), (10, '2030-01-01', 0.25, 0), (11, '2020-01-01', 0.055, 0);"))
            {
                LGroupe_Taxe groupe = null;
                // The read is for country "1" on 2026-06-01. Among tax 10's rates, the 2024 one is
                // expected (0.2): the 2020 rate is older and the 2030 rate has not started yet.
                Lire(b, r => groupe = LGroupe_Taxe.CreateOnGroupe_Taxe("5", "1", new DateTime(2026, 6, 1), r));

                Assert.True(groupe.ReadOk());
                Assert.Equal("5", groupe.No_Interne);
                // Une colonne NULL se lit "%nil%".
                Assert.Equal("%nil%", groupe.Libelle);
                // Liste fille : les taxes du groupe pour le pays, hors quarantaine, chacune avec son taux du jour (jointure).
                Assert.Equal(2, groupe.Taxes.Count);
                // Taxes 12 (other country) and 13 (quarantined) are left out, leaving tax 10 then
                // tax 11, which is their ordre 1 then 10.
                Assert.Equal(0.2m, groupe.Taxes[0].TauxTaxe.Taux);
                Assert.Equal(0.055m, groupe.Taxes[1].TauxTaxe.Taux);
                // Le HT et le TTC se calculent par la même taxe principale (ordre 1) : HT(TTC(100)) = 100.
                Assert.Equal(120m, groupe.CalculTTC(100m, 2));
                // Worked numbers: 100 × (1 + 0.2) = 120 from tax 10 alone, so tax 11's 0.055 is
                // not added in. Dividing 120 by 1.2 gives back 100.
                Assert.Equal(100m, groupe.CalculHT(120m, 2));
            }
        }

        [Fact]
        public void Ecriture_InstructionsAppliqueesPuisRelues()
        {
            using (var b = new BaseDeTest(SchemaMagasin()))
            {
                // Neither the grid nor its sizes has a key yet, so the whole tree is new.
                var grille = new TGrille_Taille { Libelle = "Adulte" };
                grille.LibTailles.Add(new TLibTaille { Libelle = "S", Ordre = 1 });
                grille.LibTailles.Add(new TLibTaille { Libelle = "M", Ordre = 2 });

                Instructions insts = grille.InstructionWrite();
                // Une insertion de la grille, ses tailles en instructions filles (elles reçoivent sa clé).
                var insert = Assert.IsType<InstructionInsert>(Assert.Single(insts));
                Assert.Equal("grille_taille", insert.Table);
                Assert.Equal(2, insert.Instructions.Count);
                Assert.Equal("libtaille", insert.Instructions[0].Table);

                // The key comes from the database for the grid row. The reread children carry it
                // as No_Grille_Taille, which shows the child inserts received it.
                string no = Appliquer(b, insts).ReturnNo_Interne("grille_taille");

                TGrille_Taille relue = null;
                Lire(b, r => relue = TGrille_Taille.CreateGrille_Taille(no, r));
                // The label comes back lowercased: "Adulte" was written and "adulte" is read.
                Assert.Equal("adulte", relue.Libelle);
                Assert.Equal(2, relue.LibTailles.Count);
                // Index 1 is M, the second size that was added.
                Assert.Equal("M", relue.LibTailles[1].Libelle);
                Assert.Equal(no, relue.LibTailles[1].No_Grille_Taille);
                // Rien n'a changé depuis la lecture : rien à écrire.
                Assert.Empty(relue.InstructionWrite());

                // Une valeur changée donne une mise à jour de la ligne lue, sous sa clé.
                relue.Libelle = "Enfant";
                // Only the grid itself yields an instruction, because the unchanged sizes add
                // none, so Single holds.
                var update = Assert.IsType<InstructionUpdate>(Assert.Single(relue.InstructionWrite()));
                Appliquer(b, new Instructions { update });
                // Checked in the tables: the new label is lowercased and both sizes are still
                // linked, which gives "enfant|2".
                Assert.Equal("enfant|2", b.Scalaire("SELECT g.libelle || '|' || count(l.*) FROM grille_taille AS g JOIN libtaille AS l USING (no_grille_taille) WHERE g.no_grille_taille = " + no + " GROUP BY g.libelle"));
            }
        }

        [Fact]
        public void Liste_EcritLesElementsChangesEtAjoutes()
        {
            // The seeded rows are keyed 1 and 2 for entvte 7 and 3 for entvte 8, as the final
            // check shows. The list read for entvte 7 therefore has two rows.
            using (var b = new BaseDeTest(SchemaMagasin() +
                "INSERT INTO gestioncaisse (no_entvte, no_monnaies, fondcaisse, remiseespece) VALUES (7, 3, 100, 0), (7, 4, 50, 0), (8, 3, 10, 0);"))
            {
                LGestionCaisses caisses = null;
                Lire(b, r => caisses = LGestionCaisses.CreateGestionCaissesOnEntVte("7", r));
                Assert.Equal(2, caisses.Count);
                Assert.Empty(caisses.InstructionWrite());

                // Changes the second row (key 2): its remise goes from 0 to 20.
                caisses[1].RemiseEspece = 20m;
                // A new line with no key and no currency set.
                caisses.Add(new LGestionCaisse { No_EntVte = "7", FondCaisse = 30m });
                Instructions insts = caisses.InstructionWrite();
                // La ligne inchangée ne s'écrit pas ; la modifiée par sa clé, la nouvelle en insertion.
                Assert.Equal(2, insts.Count);
                // The instructions follow list order: first the changed row as an update under key
                // "2", then the added row.
                Assert.Equal("2", Assert.IsType<InstructionUpdate>(insts[0]).No_Interne.Value);
                Assert.IsType<InstructionInsert>(insts[1]);
                Appliquer(b, insts);
                // Sa monnaie laissée vide part en NULL.
                Assert.Equal(1L, Convert.ToInt64(b.Scalaire("SELECT count(*) FROM gestioncaisse WHERE no_gestioncaisse = 4 AND no_monnaies IS NULL")));
                // Expected rows: key 1 untouched at 100/0, key 2 with remise 20, and the new row
                // as key 4 (after the seeded key 3) with fond 30.
                Assert.Equal("1:100:0,2:50:20,4:30:0", b.Scalaire("SELECT string_agg(no_gestioncaisse || ':' || fondcaisse::int || ':' || remiseespece::int, ',' ORDER BY no_gestioncaisse) FROM gestioncaisse WHERE no_entvte = 7"));
            }
        }

        [Fact]
        public void JointureAbsente_EtNilEcritNull()
        {
            using (var b = new BaseDeTest(SchemaMagasin()))
            {
                // "%nil%" part en NULL ; relue, la sous-famille n'a pas de groupe de taxes joint.
                var sf = new VSous_Famille { Libelle = "chemises", No_Groupe_Taxe = "%nil%" };
                // The key is returned from the insert, and the count below confirms that the
                // "%nil%" value was stored as NULL.
                string no = Appliquer(b, sf.InstructionWrite()).ReturnNo_Interne("sous_famille");
                Assert.Equal(1L, System.Convert.ToInt64(b.Scalaire("SELECT count(*) FROM sous_famille WHERE no_groupe_taxe IS NULL AND no_sous_famille = " + no)));

                VSous_Famille relue = null;
                // The read uses country "1" and today's date. With no group to join, Groupe_Taxe
                // is still an object, but an unread one.
                Lire(b, r => relue = VSous_Famille.CreateToSousFamille(no, "1", DateTime.Today, r));
                Assert.True(relue.ReadOk());
                Assert.Equal("%nil%", relue.No_Groupe_Taxe);
                // The joined object is not null when the join finds nothing: ReadOk is false and
                // its tax list is empty.
                Assert.False(relue.Groupe_Taxe.ReadOk());
                Assert.Equal(0, relue.Groupe_Taxe.Taxes.Count);
            }
        }

        [Fact]
        public void NouvelleCarte_EcriteAvecSonCodeBarres()
        {
            using (var b = new BaseDeTest(SchemaMagasin()))
            {
                // Une carte neuve (clé vide) s'écrit sans qu'une valeur ait changé, avec son code-barres calculé et leur lien.
                string no = Appliquer(b, TCarte.CreateCarte().InstructionWrite()).ReturnNo_Interne("carte");
                Assert.False(string.IsNullOrEmpty(no));
                // The pattern is 29 followed by 11 digits, 13 characters in all. The code is
                // reached only through the codecarte row, so a match also proves the link was
                // written.
                Assert.Matches("^29[0-9]{11}$", (string)b.Scalaire("SELECT c.code FROM codecarte AS cc JOIN code AS c USING (no_code) WHERE cc.no_carte = " + no));
            }
        }

        [Fact]
        public void Reglements_SansCartePrepayee_Relus()
        {
            // Rule 3 has no prepaid card and rule 4 uses card 2. Both belong to ligvte 9.
            using (var b = new BaseDeTest(SchemaMagasin() +
                "INSERT INTO cp_param (no_cp_param, libelle, quarantaine) VALUES (1, 'Carte 50', 0);" +
                "INSERT INTO cp_carte (no_cp_carte, no_cp_param, valeur) VALUES (2, 1, 20);" +
                "INSERT INTO modreg (no_modreg, no_ligvte, rg, no_cp_carte, quarantaine) VALUES (3, 9, 30, NULL, 0), (4, 9, 20, 2, 0);"))
            {
                // La carte prépayée (jointe en RIGHT à son paramètre) sous la jointure LEFT du règlement ne retire pas
                // les règlements sans carte.
                var reglements = new TModRegs();
                // TModRegs reads with a where clause, so the live reader must be set on Traitment
                // before Read is called.
                Lire(b, r => { reglements.Traitment = r; reglements.Read("modreg.no_ligvte = 9"); });
                // The count of 2 includes rule 3, the one without a card, as well as rule 4.
                Assert.Equal(2, reglements.Count);
            }
        }

        [Fact]
        public void NouveauModele_InsereSousSaCleMagique()
        {
            using (var b = new BaseDeTest(SchemaMagasin()))
            {
                // La clé du modèle neuf part en MagicField vide : la base la donne.
                var modele = new SModele { Code_Modele = "PULL", Libelle = "Pull" };
                // Ses deux critères s'écrivent sous la clé donnée au modèle.
                modele.CritMods.Add(new SCritMod { Libelle = "rouge" });
                modele.CritMods.Add(new SCritMod { Libelle = "bleu" });
                // The returned key is the one the database gave the model. The critère check below
                // filters on that same key.
                string no = Appliquer(b, modele.InstructionWrite()).ReturnNo_Interne("modele");
                // The code is stored lowercased, as the grid label was.
                Assert.Equal("pull", b.Scalaire("SELECT code_modele FROM modele WHERE no_modele = " + no));
                // Both criteria are found under the model's key, sorted by label.
                Assert.Equal("bleu,rouge", b.Scalaire("SELECT string_agg(libelle, ',' ORDER BY libelle) FROM critmod WHERE no_modele = " + no));
            }
        }

        [Fact]
        public void ToClient_LeMembreFondeSaFamille()
        {
            // Family 100 has member 100 as chef, plus member 101.
            using (var b = new BaseDeTest(SchemaMagasin() +
                "INSERT INTO adresses (no_adresses, ville) VALUES (100, 'Lyon');" +
                "INSERT INTO familleclient (no_familleclient, no_adresses, quarantaine) VALUES (100, 100, 0);" +
                "INSERT INTO membre (no_membre, no_familleclient, nom, chef, quarantaine) VALUES (100, 100, 'A', true, 0), (101, 100, 'B', false, 0);"))
            {
                TFamilleClient famille = null;
                Lire(b, r => famille = TFamilleClient.CreateFamilleClient("100", r));
                // Le membre choisi (une mise à jour sous l'insertion de la famille) prend la clé de sa nouvelle famille.
                string no = Appliquer(b, famille.ToClient("101")).ReturnNo_Interne("familleclient");
                // The new family holds only member 101, now marked chef true where it was seeded
                // false.
                Assert.Equal("101:true", b.Scalaire("SELECT string_agg(no_membre || ':' || chef, ',') FROM membre WHERE no_familleclient = " + no));
                // Member 100 stays behind in the old family.
                Assert.Equal("100", b.Scalaire("SELECT string_agg(no_membre::text, ',') FROM membre WHERE no_familleclient = 100"));
            }
        }

        [Fact]
        public void Copie_ProfondeSaufNonClone()
        {
            // No database here: Clone is checked purely in memory.
            var grille = new TGrille_Taille { Libelle = "Enfant" };
            grille.LibTailles.Add(new TLibTaille { Libelle = "8 ans" });
            var copie = (TGrille_Taille)grille.Clone();
            copie.LibTailles[0].Libelle = "10 ans";
            // Editing the copy's child leaves the original's child at "8 ans". The two lists are
            // distinct objects, so the children were copied as well as the list.
            Assert.Equal("8 ans", grille.LibTailles[0].Libelle);
            Assert.NotSame(grille.LibTailles, copie.LibTailles);
        }
    }
}
