using System;
using System.Collections.Generic;
using System.Linq;
using global::RepGestionSQL;
using Magasin.Tests.RepGestionSQL;
using Port;
using Port.Params;
using RepCommon;
using Stubs.Devices;
using Xunit;

namespace Magasin.Tests.Ports
{
    /// <summary>
    /// Les modules que TOptionPort charge par leur nom (Z, saisies par codes-barres, étiquettes Eltron, édition des
    /// ventes), appelés comme le poste les appelle, sur les appareils simulés.
    /// </summary>
    public class ModulesImpressionTests
    {
        /// <summary>
        /// Journée du 10/03/2026 au magasin 1, caisse 2, clôturée : un débit de 2 pulls à 15 € payé 10 € espèces et
        /// 20 € chèque ; fond de caisse 150 €. Un inventaire, un bon et un client avec sa carte.
        /// </summary>
        private static readonly string Donnees = Magasin.Tests.evroBex.TestsSchema.Magasin() +
            "INSERT INTO monnaies (no_monnaies, nom, symbole, quarantaine) VALUES (1, 'Euro', '€', 0);" +
            "INSERT INTO magasin (no_magasin, code_magasin, nom, ville, t_nomsociete, no_monnaies, quarantaine) VALUES (1, 1, 'Lille Centre', 'LILLE', 'SARL Nord', 1, 0);" +
            string.Format("INSERT INTO reglement (no_reglement, flag, libelle, libellecourt, no_monnaies, quarantaine) VALUES (1, {0}, 'Espèces', 'ESP', 1, 0), (2, {1}, 'Chèque', 'CHQ', 1, 0);",
                (int)ComportementReglement.fEspeces, (int)ComportementReglement.fCheque) +
            "INSERT INTO entvte (no_entvte, no_magasin, caisse, date_vte, findejournee, controle, quarantaine) VALUES (10, 1, 2, '2026-03-10', true, 'OK', 0);" +
            "INSERT INTO collection (no_collection, libelle) VALUES (4, 'Hiver 2026');" +
            "INSERT INTO niveau1 (no_niveau1, libelle) VALUES (1, 'Rouge');" +
            "INSERT INTO modele (no_modele, code_modele, libelle, quarantaine) VALUES (1, 'm1', 'pull col roulé', 0);" +
            "INSERT INTO critmod (no_critmod, libelle, no_modele, no_niveau1, quarantaine, no_collection) VALUES (2, 'Laine', 1, 1, 0, 4);" +
            "INSERT INTO libtaille (no_libtaille, libelle, ordre) VALUES (4, 'm', 1);" +
            "INSERT INTO article (no_article, no_critmod, no_libtaille, quarantaine, no_magasin) VALUES (5, 2, 4, 0, 1);" +
            "INSERT INTO code (no_code, code, type) VALUES (6, '2000000000053', 0), (60, '2700000000601', 0), (70, '2900000000707', 0);" +
            "INSERT INTO critcode (no_critmod, no_libtaille, no_code) VALUES (2, 4, 6);" +
            "INSERT INTO ligvte (no_ligvte, no_entvte, typevente, n_debit) VALUES (100, 10, 0, 7);" +
            "INSERT INTO detvte (no_detvte, no_ligvte, code, no_critmod, qt_vte, pv, pvt, statutvte, defectueux, quarantaine) VALUES (1, 100, '2000000000053', 2, 2, 15, 30, 0, false, 0);" +
            "INSERT INTO modreg (no_ligvte, no_reglement, rg, valeurdevise, date_dif) VALUES (100, 1, 10, 0, '0001-01-01'), (100, 2, 20, 0, '0001-01-01');" +
            "INSERT INTO gestioncaisse (no_entvte, no_monnaies, fondcaisse, remiseespece) VALUES (10, 1, 150, 0);" +
            "INSERT INTO entinvbar (no_entinvbar, libelle, no_magasin, date) VALUES (3, 'Rayon A', 1, '2026-03-11');" +
            "INSERT INTO invcode (no_invcode, code, qte_d, quarantaine, no_entinvbar) VALUES (1, '2000000000053', 4, 0, 3), (2, '2000000000053', 1, 0, 3);" +
            "INSERT INTO membre (no_membre, ident, nom, prenom, quarantaine) VALUES (8, 'c-8', 'dupont', 'anne', 0);" +
            "INSERT INTO carte (no_carte, no_membre, quarantaine) VALUES (9, 8, 0);" +
            "INSERT INTO codecarte (no_carte, no_code) VALUES (9, 70);" +
            "INSERT INTO bon (no_bon, montant, type_bon, flag, no_code, no_monnaies, no_membre, quarantaine) VALUES (50, 12.5, 0, 0, 60, 1, 8, 0);";

        /// <summary>
        /// La base des données, l'appareil au bout de sa paire, puis Imprime(contexte, port du poste) : les modules
        /// lisent par les connexions du programme, dans la culture du poste.
        /// </summary>
        private static void Avec<T>(Func<string, T> Cree, Action<global::RepGestionBase.ContexteMetier, TOptionPort> Imprime, Action<T> Verifie) where T : Appareil
        {
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            System.Threading.Thread.CurrentThread.CurrentCulture = LoadResources.LoadPack.CurrentCulture;
            var pool = LienSGBDM.SGBDM.ListeConnexions;
            try
            {
                using (var b = new BaseDeTest(Donnees))
                using (var p = new Peripherique<T>("module", Cree))
                {
                    LienSGBDM.SGBDM.ListeConnexions = new SqlConnectionsPool(b.ConnectionString);
                    Imprime(new Magasin.Tests.Reports.ContexteDeTest(LienSGBDM.SGBDM.ListeConnexions), new TOptionFichier { Chemin = p.Paire.CotePoste });
                    Verifie(p.Appareil);
                }
            }
            finally
            {
                LienSGBDM.SGBDM.ListeConnexions = pool;
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        private static List<string> Lignes(ImprimanteEscPos Imprimante)
        {
            Peripherique<ImprimanteEscPos>.Attend(() => Imprimante.Coupes > 0);
            return Imprimante.Lignes.Select(l => l.Substring("ticket: ".Length).Trim()).ToList();
        }

        private static string Ligne(List<string> Lignes, string Debut)
        {
            return System.Text.RegularExpressions.Regex.Replace(Lignes.First(l => l.StartsWith(Debut)), " +", " ");
        }

        /// <summary>Le Z de fin de journée (FinJournee : une caisse, un jour) sur l'imprimante ticket.</summary>
        [Fact]
        public void Z_ChiffresDeLaJournee()
        {
            Avec(c => new ImprimanteEscPos(c), (ctx, port) => port.PrintZ(ctx, new DateTime(2026, 3, 10), new DateTime(2026, 3, 10), new List<string> { "1" },
                false, 2, 2, true, true, true), imprimante =>
            {
                var lignes = Lignes(imprimante);
                Assert.Equal("Z DE CAISSE", lignes[0]);
                Assert.Contains("Caisse 2 du 10/03/2026", lignes);
                Assert.Contains("Journée clôturée", lignes);
                Assert.Equal("Esp 1 10,00", Ligne(lignes, "Esp"));
                Assert.Equal("Chq 1 20,00", Ligne(lignes, "Chq"));
                Assert.Equal("Total encaissé 2 30,00", Ligne(lignes, "Total encaissé"));
                Assert.Equal("Fond de caisse 150,00", Ligne(lignes, "Fond de caisse"));
                Assert.Equal("Ventes 2 30,00", Ligne(lignes, "Ventes "));
                Assert.Equal("Total chèques 1 20,00", Ligne(lignes, "Total chèques"));
                Assert.Equal(1, imprimante.Coupes);
            });
        }

        /// <summary>Un inventaire saisi par codes-barres : entête, modèle, critères, lignes et quantité totale.</summary>
        [Fact]
        public void SaisieBarre_Inventaire()
        {
            Avec(c => new ImprimanteEscPos(c), (ctx, port) =>
            {
                var option = new OptionSaisieBarre { TypeSaisie = TypeSaisie.Inventaire };
                option.No_Entetes.Add(3);
                port.PrintSaisieBarre(ctx, option);
            }, imprimante =>
            {
                var lignes = Lignes(imprimante);
                Assert.Equal("INVENTAIRE", lignes[0]);
                Assert.Equal("Code : 3 Rayon A", lignes[1]);
                Assert.Equal("Date : 11/03/2026", lignes[2]);
                Assert.Equal("3", Assert.Single(imprimante.CodesBarres).TrimStart('0'));
                int modele = lignes.IndexOf("M1");
                Assert.True(modele > 0, string.Join("|", lignes));
                Assert.Equal(new[] { "Pull col roulé", "Laine", "Rouge" }, lignes.Skip(modele + 1).Take(3));
                Assert.Equal(new[] { "2000000000053 M 4", "2000000000053 M 1" }, lignes.Where(l => l.StartsWith("2000000000053")).Select(l => System.Text.RegularExpressions.Regex.Replace(l, " +", " ")));
                Assert.Equal("Quantité totale 5", Ligne(lignes, "Quantité totale"));
                Assert.Equal(1, imprimante.Coupes);
            });
        }

        /// <summary>Les étiquettes de bons et de clients sur l'Eltron, à la mise en page des cartes.</summary>
        [Fact]
        public void EtiquettesBonEtClient_SurLEltron()
        {
            int delai = ImpressionDirect.ParamIDirect.OptionIDirect.EltronDelayCarte;
            ImpressionDirect.ParamIDirect.OptionIDirect.EltronDelayCarte = 0;
            try
            {
                Avec(c => new EtiquetteEltron(c), (ctx, port) =>
                {
                    port.PrintEtiquetteBon(ctx, new OptionBons { No_Bons = { 50 } });
                    port.PrintEtiquetteClient(ctx, new OptionClients { No_Membres = { 8 } });
                }, eltron =>
                {
                    Peripherique<EtiquetteEltron>.Attend(() => eltron.Etiquettes.Count >= 2);
                    var bon = eltron.Etiquettes[0];
                    Assert.Contains(bon, l => l.StartsWith("A337,155,2,3,1,1,N,\"") && l.EndsWith(" 12,50\""));
                    Assert.Contains("A337,130,2,3,1,1,N,\"DUPONT Anne\"", bon);
                    Assert.Contains("B290,100,2,E30,2,1,80,B,\"2700000000601\"", bon);
                    var client = eltron.Etiquettes[1];
                    Assert.Contains("A337,155,2,3,1,1,N,\"DUPONT Anne\"", client);
                    Assert.Contains("A337,130,2,3,1,1,N,\"C-8\"", client);
                    Assert.Contains("B290,100,2,E30,2,1,80,B,\"2900000000707\"", client);
                });
            }
            finally
            {
                ImpressionDirect.ParamIDirect.OptionIDirect.EltronDelayCarte = delai;
            }
        }

        /// <summary>L'édition des ventes d'une caisse et d'un jour, avec les libellés des articles.</summary>
        [Fact]
        public void EditionDesVentes_DebitsLignesEtTotal()
        {
            Avec(c => new ImprimanteEscPos(c), (ctx, port) => port.EditionDesVente(ctx, new DateTime(2026, 3, 10), new DateTime(2026, 3, 10), new List<string> { "1" },
                false, 2, 2, true, false, DateTime.MinValue, DateTime.MinValue, true, 1, 9), imprimante =>
            {
                var lignes = Lignes(imprimante);
                Assert.Equal("EDITION DES VENTES", lignes[0]);
                Assert.Contains("10/03/2026 Lille Centre - Caisse 2", lignes);
                Assert.Contains("Débit 7", lignes);
                Assert.Equal("Pull col roulé 2 30,00", Ligne(lignes, "Pull col roulé"));
                Assert.Equal("Nombre de débits 1", Ligne(lignes, "Nombre de débits"));
                Assert.Equal("TOTAL 30,00", Ligne(lignes, "TOTAL"));
            });
        }
    }
}
