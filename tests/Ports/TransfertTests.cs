/*
 * Prints a transfer preparation slip for one seeded stock movement through the program's report
 * path to a stub ESC/POS printer, then checks the printed header, barcode, article line and total.
 * The test changes three pieces of global state: the ticket printer's store number, the thread
 * culture and the shared connection pool. Only the culture and the pool are put back in finally.
 * The printer's store number keeps the value set here for later tests.
 */
using System.Linq;
using global::RepGestionSQL;
using Magasin.Tests.RepGestionSQL;
using Port;
using Port.Params;
using Stubs.Devices;
using Xunit;

namespace Magasin.Tests.Ports
{
    public class TransfertTests
    {
        // Une préparation de transfert (mouvement de type 27) de Lille vers Roubaix : 3 pulls rouges en M.
        private const string Donnees =
            "INSERT INTO magasin (no_magasin, nom, ville, t_nomsociete, code_magasin, quarantaine) VALUES (1, 'Lille Centre', 'LILLE', 'SARL Nord', 1, 0), (2, 'Roubaix', 'ROUBAIX', 'SARL Nord', 2, 0);" +
            "INSERT INTO collection (no_collection, libelle) VALUES (4, 'Hiver 2026');" +
            "INSERT INTO niveau1 (no_niveau1, libelle) VALUES (1, 'Rouge');" +
            "INSERT INTO niveau2 (no_niveau2, libelle) VALUES (1, '');" +
            "INSERT INTO niveau3 (no_niveau3, libelle) VALUES (1, '');" +
            "INSERT INTO niveau4 (no_niveau4, libelle) VALUES (1, '');" +
            "INSERT INTO marque (no_marque, nom) VALUES (1, 'Laine et Co');" +
            "INSERT INTO sous_famille (no_sous_famille, libelle, code_rfs) VALUES (8, 'Pulls', 'PUL');" +
            "INSERT INTO modele (no_modele, code_modele, libelle, quarantaine, no_marque, no_sous_famille) VALUES (1, 'm1', 'pull col roulé', 0, 1, 8);" +
            "INSERT INTO critmod (no_critmod, libelle, no_modele, no_niveau1, no_niveau2, no_niveau3, no_niveau4, quarantaine, no_collection) VALUES (2, 'Rouge', 1, 1, 1, 1, 1, 0, 4);" +
            "INSERT INTO libtaille (no_libtaille, libelle, ordre) VALUES (4, 'm', 1);" +
            "INSERT INTO article (no_article, no_critmod, no_libtaille, quarantaine, no_magasin) VALUES (5, 2, 4, 0, 1);" +
            "INSERT INTO code (no_code, code, type) VALUES (6, '2000000000053', 0);" +
            "INSERT INTO critcode (no_critmod, no_libtaille, no_code) VALUES (2, 4, 6);" +
            "INSERT INTO mvtent (no_mvtent, libelle) VALUES (1, 'Réassort');" +
            "INSERT INTO mvtmagasin (no_mvtmagasin, typeent, code_ent, no_collection, datevaleur, no_magasin, no_magasinlien, no_mvtent) VALUES ({0}, 27, 5, 4, '2026-03-10', 1, 2, 1);" +
            "INSERT INTO mvtlig (no_mvtlig, no_critmod, no_mvtmagasin) VALUES (1, 2, {0});" +
            "INSERT INTO mvtdet (no_mvtdet, no_article, no_mvtlig, qt_cde, qt_mvt, qt_a) VALUES (1, 5, 1, 3, 0, 0);";

        [Theory]
        [InlineData(9L, "0009000000003")]
        [InlineData(12345L, "2345000000000")] // 14 bits bas de 10000 ou plus : leurs quatre derniers chiffres
        public void BonDePreparationDeTransfert_EnteteCodeBarresLigneEtTotal(long NoMvt, string Code)
        {
            // Empties the header buffer the ticket class holds statically, so header output left
            // by an earlier test cannot be printed ahead of this slip.
            ImpressionDirect.Ticket.TicketEpson.AnnuleBufferEntete();
            // Le poste a déjà imprimé pour son magasin (sinon le pied de ticket le demande au service connecté).
            var info = typeof(ImpressionDirect.Ticket.TicketEpson).GetField("_InfoTicket", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            // No_Magasin is a string field on the private static _InfoTicket object, set by
            // reflection. "1" matches the origin store of the seeded movement. Nothing restores it
            // afterwards.
            info.GetType().GetField("No_Magasin").SetValue(info, "1");
            // The thread culture is saved, then replaced by the program's resource culture so the
            // date and labels format as the program prints them. finally restores it.
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            System.Threading.Thread.CurrentThread.CurrentCulture = LoadResources.LoadPack.CurrentCulture;
            // The process-wide pool is kept so finally can restore it, because it is replaced
            // inside the using block.
            var pool = LienSGBDM.SGBDM.ListeConnexions;
            try
            {
                // string.Format puts NoMvt into every {0} of Donnees, so the movement header, its
                // line and the option share one number. With 12345, the header row gets
                // no_mvtmagasin 12345. Donnees has no other braces, so the formatting cannot fail
                // on it.
                using (var b = new BaseDeTest(Magasin.Tests.evroBex.TestsSchema.Magasin() + string.Format(Donnees, NoMvt)))
                using (var p = new Peripherique<ImprimanteEscPos>("transfert", c => new ImprimanteEscPos(c)))
                {
                    // Le bon lit ses lignes par les connexions du programme.
                    LienSGBDM.SGBDM.ListeConnexions = new SqlConnectionsPool(b.ConnectionString);
                    // The option selects transfer mode and lists the movement headers to print.
                    // Only the one seeded header is added.
                    var option = new OptionSaisieBarre { TypeSaisie = TypeSaisie.Transfert };
                    option.No_Entetes.Add(NoMvt);
                    // The host side of the stub device pair is given as the output path, so the
                    // slip reaches the stub printer. The test context wraps the same pool the
                    // program now uses.
                    new TOptionFichier { Chemin = p.Paire.CotePoste }.ImpressionTransfert(new Magasin.Tests.Reports.ContexteDeTest(LienSGBDM.SGBDM.ListeConnexions), option);

                    // The condition passed to Attend holds only once the footer text has arrived
                    // and the received bytes end with the three-byte closing sequence. The
                    // assertions below therefore see the whole slip, not a partial one.
                    Peripherique<ImprimanteEscPos>.Attend(() => p.Appareil.Lignes.Any(l => l.Contains("Reçu par")) && p.Appareil.Recu.Skip(p.Appareil.Recu.Length - 3).SequenceEqual(new byte[] { 0x1D, 0x56, 0x01 }));
                    // Une seule coupe, après le pied (aucune dans l'entête du bon).
                    Assert.Equal(1, p.Appareil.Coupes);
                    // Every captured line is expected to begin with "ticket: ". That prefix and
                    // the surrounding spaces are cut off so lines compare as plain text.
                    var lignes = p.Appareil.Lignes.Select(l => l.Substring("ticket: ".Length).Trim()).ToList();
                    // The title and date are checked at fixed positions, first and third, so any
                    // change in header layout shifts these indexes.
                    Assert.Equal("PRÉPARATIONS DE TRANSFERTS", lignes[0]);
                    Assert.Equal("Date : 10/03/2026", lignes[2]);
                    // Le code du bon : numéro du mouvement en EAN 13, en code-barres et en clair.
                    string code = Assert.Single(p.Appareil.CodesBarres);
                    // The single barcode sent must equal the expected text and also appear among
                    // the printed lines as readable text.
                    Assert.Equal(Code, code);
                    Assert.Contains(code, lignes);
                    // The seeded model code 'm1' prints upper-cased and its label 'pull col roulé'
                    // prints capitalised on the next line. IndexOf gives -1 when the code is
                    // absent, and the failure message joins all lines with |.
                    int modele = lignes.IndexOf("M1");
                    Assert.True(modele > 0, string.Join("|", lignes));
                    Assert.Equal("Pull col roulé", lignes[modele + 1]);
                    // The article line starts with the seeded EAN and ends with the ordered
                    // quantity 3 from qt_cde. The total also ends with 3 because the slip has only
                    // that one line.
                    Assert.Contains(lignes, l => l.StartsWith("2000000000053") && l.EndsWith(" 3"));
                    Assert.Contains(lignes, l => l.StartsWith("Quantité totale") && l.EndsWith("3"));
                }
            }
            finally
            {
                LienSGBDM.SGBDM.ListeConnexions = pool;
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
