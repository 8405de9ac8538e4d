/*
 * Records a real sale in a test database and prints it through the project's port code to a
 * simulated ESC/POS printer over a serial pair. AvecVente seeds the base, opens a sales day, adds
 * two articles and the test's payments, and saves. It then hands the reloaded ticket and a file
 * port option to the test's print action. Each test checks the decoded printer lines, and
 * sometimes raw bytes or database columns, afterwards.
 */
using System;
using System.Linq;
using global::evroBex;
using global::RepGestionBase;
using global::RepGestionSQL;
using global::norteRo;
using ImpressionDirect.Ticket;
using Magasin.Tests.RepGestionSQL;
using Port;
using System.Collections.Generic;
using Stubs.Devices;
using TemplateObjet;
using TemplateObjet.ParamsControl;
using Xunit;

namespace Magasin.Tests.Ports
{
    /// <summary>Tickets de vente enregistrés en base, imprimés sur l'imprimante ESC/POS simulée.</summary>
    public class TicketVenteTests
    {
        /// <summary>
        /// The fixture holds the smallest set of rows a sale needs: store, currency, payment types,
        /// a vendor, a tax at rate 0.2, one article with its barcode, and a service ticket. Inside
        /// the PostgreSQL E'' literal, the \r\n escapes become a real line break in textticket.
        /// </summary>
        private const string Donnees =
            "INSERT INTO profil (no_profil, utilisateur, quarantaine) VALUES (1, 'caisse', 0);" +
            "INSERT INTO monnaies (no_monnaies, nom, symbole, quarantaine) VALUES (1, 'Euro', 'EUR', 0);" +
            "INSERT INTO pays (no_pays, pays, province) VALUES (1, 'France', '');" +
            "INSERT INTO societe (no_societe, nom, siret, code_naf) VALUES (1, 'SARL Nord Mode', '12345678900011', '4771Z');" +
            // Champs facultatifs du magasin (adresses 2 et 3, fax, mail, site) laissés NULL.
            "INSERT INTO magasin (no_magasin, nom, adresse1, code_postal, ville, tel1, t_symbole, t_nomsociete, no_monnaies, no_pays, no_societe, quarantaine, code_magasin) " +
            "VALUES (1, 'Lille Centre', '3 rue Nationale', '59000', 'LILLE', '0320000000', '€', 'SARL Nord Mode', 1, 1, 1, 0, 1);" +
            "INSERT INTO reglement (no_reglement, flag, libelle, libellecourt, no_monnaies, quarantaine, type_reg) VALUES (1, 2097152, 'Espèces', 'ESP', 1, 0, 'ES');" +
            // Chèque différé : type chèque (1 << 19) et bit 64.
            "INSERT INTO reglement (no_reglement, flag, libelle, libellecourt, no_monnaies, quarantaine, type_reg) VALUES (2, 524352, 'Chèque différé', 'CHQ DIF', 1, 0, 'CD');" +
            "INSERT INTO vendeur (no_vendeur, code_vendeur, nom, prenom, quarantaine) VALUES (3, 12, 'Durand', 'Léa', 0);" +
            "INSERT INTO groupe_taxe (no_groupe_taxe, libelle) VALUES (1, 'TVA');" +
            "INSERT INTO taxe (no_taxe, no_groupe_taxe, no_pays, ordre, quarantaine) VALUES (1, 1, 1, 1, 0);" +
            "INSERT INTO tauxtaxe (no_tauxtaxe, no_taxe, date_debut, date_fin, taux, quarantaine) VALUES (1, 1, '2020-01-01', '2100-01-01', 0.2, 0);" +
            "INSERT INTO sous_famille (no_sous_famille, libelle) VALUES (8, 'Pulls');" +
            "INSERT INTO modele (no_modele, code_modele, libelle, quarantaine, unite, tailleenvente, no_sous_famille, no_groupe_taxe) VALUES (1, 'M1', 'Pull', 0, 0, 1, 8, 1);" +
            "INSERT INTO critmod (no_critmod, libelle, no_modele, quarantaine, no_collection) VALUES (2, 'Rouge', 1, 0, 1);" +
            "INSERT INTO libtaille (no_libtaille, libelle) VALUES (4, 'M');" +
            "INSERT INTO article (no_article, no_critmod, no_libtaille, quarantaine, no_magasin, pva) VALUES (5, 2, 4, 0, 1, 15);" +
            "INSERT INTO code (no_code, code, type) VALUES (6, '2000000000053', 0);" +
            "INSERT INTO critcode (no_critmod, no_libtaille, no_code) VALUES (2, 4, 6);" +
            "INSERT INTO ticketservice (no_ticketservice, no_critmod, titre, textticket, quarantaine) VALUES (7, 2, 'RETOUCHE', E'Ourlet du pull\\r\\nA retirer sous 8 jours', 0);";

        /// <summary>Une vente de 2 pulls à 15 € enregistrée en base, puis Imprime(contexte, ticket, port du poste).</summary>
        private static void AvecVente(Action<MetierDebit> Reglements, Action<ContexteMetier, MetierDebit, TOptionPort> Imprime, Action<BaseDeTest, ImprimanteEscPos> Verifie)
        {
            // TicketEpson keeps the store header in static state shared by every test in the
            // process. Both the buffer and the private Lecture flag are cleared, so this test's
            // header is built from this base.
            TicketEpson.AnnuleBufferEntete();
            // L'entête du magasin est relu (un bon imprimé avant le garde sans sa société).
            var info = typeof(TicketEpson).GetField("_InfoTicket", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            info.GetType().GetField("Lecture").SetValue(info, false);
            // Le poste tourne dans la culture de ses libellés (fr-FR), comme une caisse française.
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // Amounts such as "30,00 €" and the date formats asserted below depend on this
            // culture. The finally block puts the thread's previous culture back.
            System.Threading.Thread.CurrentThread.CurrentCulture = LoadResources.LoadPack.CurrentCulture;
            try
            {
            // The printer is disposed before the database, since the inner using closes first.
            using (var b = new BaseDeTest(Magasin.Tests.evroBex.TestsSchema.Magasin() + Donnees))
            using (var p = new Peripherique<ImprimanteEscPos>("vente", c => new ImprimanteEscPos(c)))
            {
                var pool = new SqlConnectionsPool(b.ConnectionString);
                // Profile "1" refers to the profil row inserted by the fixture.
                var env = new RepEnvironment(new ReplicationDaemon(pool), new ParamsValues { No_Profil = "1" }, "1");
                var pt = new ProgressTraitment(null, "test");
                var conn = pool.GetConnection(pt);
                try
                {
                    var ctx = new ContexteReplicateur(pt, env, conn);
                    // The sale numbers asserted later start with V12M1C2. That lines up with
                    // code_vendeur 12 of vendor 3 (used in CreateDebit) and with the 1 and 2
                    // passed here.
                    MetierJourneeVente jour = MetierJourneeVente.CreateMetierJourneeVente(ctx, new DateTime(2026, 3, 10), 1, 2);
                    jour.Sauvegarde(ctx);
                    MetierDebit ticket = jour.CreateDebit(ctx, 3);
                    // Article 5, quantity 2 at 15, gives the 30 total that every payment split
                    // below adds up to. Article 5 reaches barcode 2000000000053 through critcode.
                    ticket.AddDetail(ctx, 5, QueVeuxTu.TAction.Article, 2, 15m);
                    Reglements(ticket);
                    // The ticket is saved before printing. Printing then works from the copy
                    // LoadDebit reads back, not from the object in memory.
                    ticket.Sauvegarde(ctx);
                    // Le réglage du poste nomme le port ; le module est chargé par son nom.
                    Imprime(ctx, jour.LoadDebit(ctx, (long)ticket.GetLigVteNoLigVte()), new TOptionFichier { Chemin = p.Paire.CotePoste });
                }
                finally
                {
                    // Returns the connection to the pool even when creating or printing the sale
                    // throws.
                    pool.Delock(conn);
                }
                // Verifie runs after the connection is released, while the base and the simulated
                // printer are still open.
                Verifie(b, p.Appareil);
            }
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        private static System.Collections.Generic.List<string> Lignes(ImprimanteEscPos Imprimante, string Station)
        {
            // Cuts off a prefix as long as the station name plus 2 characters, then trims. For
            // "ticket" that means 8 characters.
            return Imprimante.Lignes.Select(l => l.Substring(Station.Length + 2).Trim()).ToList();
        }

        [Fact]
        public void TicketDeVente_EnteteLigneTotalReglement_PuisCoupe()
        {
            AvecVente(t => t.AddModReg("ES", 30m), (ctx, t, port) => port.PrintTicket(ctx, t.GetLigVteNoLigVte(), false), (b, imprimante) =>
            {
                // The printer reads on its own thread. Attend polls up to 300 times every 50 ms,
                // about 15 s, and then lets the assertions run either way.
                Peripherique<ImprimanteEscPos>.Attend(() => imprimante.Coupes > 0);
                var lignes = Lignes(imprimante, "ticket");
                Assert.Equal("LILLE CENTRE", lignes[0]);
                // Entête : la société du magasin, puis son Siret et son code NAF.
                Assert.Equal(new[] { "SARL Nord Mode", "Siret : 12345678900011", "Code NAF : 4771Z" }, lignes.Skip(5).Take(3));
                // lignes[9] begins with the sale number, then the sale date.
                Assert.StartsWith("V12M1C2D0-000001 10/03/2026", lignes[9]);
                // The barcode is printed in groups of 1, 6 and 6 digits, with the line total 2 ×
                // 15,00 € = 30,00 € aligned to the right.
                Assert.Equal("[2 000000 000053]                                30,00 €", lignes[11]);
                Assert.Equal("2 x 15,00 €", lignes[12]);
                Assert.Equal("TOTAL                30,00 €", lignes[14]);
                Assert.Contains(lignes, l => l.StartsWith("Es-esp") && l.EndsWith("30,00 €"));
                Assert.Contains("Nombre d'articles : 2", lignes);
                // Exactly one cut, so the ticket was not sent twice.
                Assert.Equal(1, imprimante.Coupes);

                byte[] recu = imprimante.Recu;
                // ESC @, page PC858, station ticket ; la coupe GS V 1 termine le ticket.
                Assert.Equal(new byte[] { 0x1B, 0x40, 0x1B, 0x74, 19, 0x1B, 0x63, 0x30, 0x02 }, recu.Take(9));
                Assert.Equal(new byte[] { 0x1D, 0x56, 0x01 }, recu.Skip(recu.Length - 3));
                // Le ticket est compté sur la ligne de vente.
                Assert.Equal(1, Convert.ToInt32(b.Scalaire("SELECT ticket FROM ligvte")));
                // Vente sans carte : aucune carte n'est créée pour elle.
                Assert.Equal(0L, b.Scalaire("SELECT count(*) FROM carte"));
            });
        }

        [Fact]
        public void TicketDeVente_ChequeDiffere_ImprimeSaDatePuisTvaEtPied()
        {
            // 10 in cash and 20 by deferred cheque add up to the 30 owed.
            AvecVente(t =>
            {
                t.AddModReg("ES", 10m);
                // AddModReg returns the added payment. Its Date_Dif carries the date the cheque is
                // due to be cashed.
                t.AddModReg("CD", 20m).Date_Dif = new DateTime(2026, 4, 15);
            }, (ctx, t, port) => port.PrintTicket(ctx, t.GetLigVteNoLigVte(), false), (b, imprimante) =>
            {
                Peripherique<ImprimanteEscPos>.Attend(() => imprimante.Coupes > 0);
                var lignes = Lignes(imprimante, "ticket");
                // Le chèque différé : libellé, date de remise puis montant, sur une ligne.
                Assert.Contains(lignes, l => l.StartsWith("Cd-chq dif") && l.Contains("15/04/2026") && l.EndsWith("20,00 €"));
                // Le ticket va jusqu'au bout : TVA, caissier, coupe.
                Assert.Contains(lignes, l => l.StartsWith("TVA:"));
                Assert.Contains(lignes, l => l.StartsWith("Vous avez été servi par"));
                Assert.Equal(1, imprimante.Coupes);
            });
        }

        [Fact]
        public void BonSurTicket_MarqueImprime_SansPerdreSesAutresIndicateurs()
        {
            AvecVente(t => t.AddModReg("ES", 30m), (ctx, t, port) =>
            {
                // The voucher row is written through the same context and connection as the sale.
                // Its flag starts at 4.
                ctx.SQLReader("INSERT INTO code (no_code, code, type) VALUES (60, '2700000000601', 0);" +
                    "INSERT INTO bon (no_bon, montant, type_bon, flag, no_code, no_monnaies, quarantaine, date_emis) VALUES (50, 12.5, 0, 4, 60, 1, 0, '2026-03-10')");
                var bon = new global::GestionBase.ClassWrite.TBon();
                // TBon reads the row through the reader ctx supplies, after Traitment is set to
                // that reader.
                ctx.SQLReader(r => { bon.Traitment = r; bon.Read("bon.no_bon = 50"); });
                // No sale is passed in. OptionVente supplies the store, till, sale and vendor
                // values that the voucher print would otherwise take from a ticket.
                port.PrintBon(ctx, bon, null, new TemplateObjet.ParamsControl.TypeParametre.OptionsBon { Titre = "AVOIR" },
                    new OptionVente { No_Magasin = "1", Code_Magasin = "1", Caisse = 2, N_Debit = 1, Code_Vendeur = "12", Date_Vte = new DateTime(2026, 3, 10) });
            }, (b, imprimante) =>
            {
                Peripherique<ImprimanteEscPos>.Attend(() => imprimante.Coupes > 0);
                Assert.Contains("AVOIR", Lignes(imprimante, "ticket"));
                // Bit 1 : imprimé ; le bit 4 du bon reste.
                Assert.Equal(5, Convert.ToInt32(b.Scalaire("SELECT flag FROM bon WHERE no_bon = 50")));
            });
        }

        [Fact]
        public void BandeCaisse_ReglementDiffere_ImprimeSaDate()
        {
            AvecVente(t =>
            {
                t.AddModReg("ES", 10m);
                t.AddModReg("CD", 20m).Date_Dif = new DateTime(2026, 4, 15);
            }, (ctx, t, port) => port.PrintBandeCaisse(ctx, t), (b, imprimante) =>
            {
                // This printout is awaited by its content, the deferred date on the "bande"
                // station, not by a cut.
                Peripherique<ImprimanteEscPos>.Attend(() => Lignes(imprimante, "bande").Contains("15/04/2026"));
                var lignes = Lignes(imprimante, "bande");
                Assert.StartsWith("V12M1C2D0-000001 10/03/2026", lignes[1]);
                // The till roll prints amounts without the € sign.
                Assert.Contains(lignes, l => l.StartsWith("TOTAL") && l.EndsWith("30,00"));
                int cheque = lignes.FindIndex(l => l.StartsWith("Cd-chq dif"));
                // The failure message lists every line, joined with |, so a layout change can be
                // read from the test output.
                Assert.True(cheque > 0, string.Join("|", lignes));
                Assert.EndsWith("20,00", lignes[cheque]);
                // Le règlement différé est suivi de sa date, le comptant non.
                Assert.Equal("15/04/2026", lignes[cheque + 1]);
                // The line after the cash payment must not start with two digits and a slash,
                // meaning no date follows a cash payment.
                Assert.DoesNotMatch(@"^\d\d/", lignes[lignes.FindIndex(l => l.StartsWith("Es-esp")) + 1]);
            });
        }

        [Fact]
        public void TicketDeService_TitreTexteLigneALigneDateEtMessage()
        {
            AvecVente(t => t.AddModReg("ES", 30m), (ctx, t, port) =>
            {
                // Service ticket 7 is the fixture row whose text holds two lines.
                var service = global::norteRo.Metier.Vente.MetierTicketService.LoadFromTicketService(ctx, 7);
                // The array gives extra message lines, and the last argument the expected delivery
                // date printed in the footer.
                port.TicketService(ctx, service, t, new[] { "Client pressé" }, new DateTime(2026, 3, 17));
            }, (b, imprimante) =>
            {
                Peripherique<ImprimanteEscPos>.Attend(() => imprimante.Coupes > 0);
                var lignes = Lignes(imprimante, "ticket");
                int titre = lignes.IndexOf("RETOUCHE");
                Assert.True(titre > 0, string.Join("|", lignes));
                // The sale number sits two lines below the title.
                Assert.StartsWith("V12M1C2D0-000001 10/03/2026", lignes[titre + 2]);
                // Le texte du ticket de service, une ligne imprimée par ligne saisie.
                Assert.Equal(new[] { "Ourlet du pull", "A retirer sous 8 jours" }, lignes.Skip(titre + 3).Take(2));
                Assert.Contains("Livraison prévisionnelle au 17/03/2026", lignes);
                Assert.Contains("Client pressé", lignes);
            });
        }

        [Fact]
        public void BonDeChequeDiffere_MontantEtDate_PuisCoupe()
        {
            // GetNotRemises returns payments not yet remitted. Single makes the test fail unless
            // exactly one of them is of type CD.
            AvecVente(t =>
            {
                t.AddModReg("ES", 10m);
                t.AddModReg("CD", 20m).Date_Dif = new DateTime(2026, 4, 15);
            }, (ctx, t, port) => port.PrintBonCD(ctx, t.GetNotRemises().Single(m => m.Type_Reg == "CD")), (b, imprimante) =>
            {
                Peripherique<ImprimanteEscPos>.Attend(() => imprimante.Coupes > 0);
                var lignes = Lignes(imprimante, "ticket");
                Assert.Equal("Bon de chèque différé", lignes[0]);
                Assert.StartsWith("V12M1C2D0-000001 10/03/2026", lignes[3]);
                // The amount and the due date share one line.
                Assert.Equal("20,00 € 15/04/2026", lignes[4]);
            });
        }
    }
}
