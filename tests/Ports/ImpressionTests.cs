using System.Linq;
using ImpressionDirect;
using ImpressionDirect.Afficheur;
using ImpressionDirect.BandeCaisse;
using ImpressionDirect.Ticket;
using Port;
using Stubs.Devices;
using Xunit;

namespace Magasin.Tests.Ports
{
    public class ImpressionTests
    {
        static IEditPort Module(string Nom)
        {
            return (IEditPort)System.Activator.CreateInstance(System.Type.GetType(Nom, true), true);
        }

        [Fact]
        public void TicketDeTest_TexteCoupeEtTiroir_SurLImprimante()
        {
            using (var p = new Peripherique<ImprimanteEscPos>("imprimante", c => new ImprimanteEscPos(c)))
            {
                // Le réglage du poste nomme le port ; TOptionPort charge le module par son nom.
                new TOptionFichier { Chemin = p.Paire.CotePoste }.TestImpressionTicket(null);
                // Module du tiroir chargé par son nom, comme TOptionPort.OpenTiroirCode.
                IEditPort tiroir = Module(ParamPort.OptionPort.Assembly[(int)TypePortParam.Fichier].Tiroir);
                tiroir.Port = p.PortPoste();
                tiroir.Print(null, null);

                Peripherique<ImprimanteEscPos>.Attend(() => p.Appareil.ImpulsionsTiroir > 0);
                Assert.Contains("ticket: Impression de test", p.Appareil.Lignes);
                Assert.Equal(1, p.Appareil.Coupes);
                Assert.Equal(1, p.Appareil.ImpulsionsTiroir);

                byte[] recu = p.Appareil.Recu;
                // ESC @, page PC858, station ticket, puis coupe GS V 1 et impulsion ESC p 0 25 250.
                Assert.Equal(new byte[] { 0x1B, 0x40, 0x1B, 0x74, 19, 0x1B, 0x63, 0x30, 0x02 }, recu.Take(9));
                Assert.Equal(new byte[] { 0x1D, 0x56, 0x01, 0x1B, 0x70, 0x00, 25, 250 }, recu.Skip(recu.Length - 8));
            }
        }

        [Fact]
        public void MessageTiroir_SurLaBandeCaisse_RevientAuTicket()
        {
            using (var p = new Peripherique<ImprimanteEscPos>("bande", c => new ImprimanteEscPos(c)))
            {
                IEditPort message = Module(ParamPort.OptionPort.Assembly[(int)TypePortParam.Serie].MessageTiroir);
                message.Port = p.PortPoste();
                message.Print(null);

                Peripherique<ImprimanteEscPos>.Attend(() => p.Appareil.Lignes.Count >= 2);
                var lignes = p.Appareil.Lignes;
                Assert.StartsWith("bande: --", lignes[0]);
                Assert.Equal("bande: Ouverture tiroir", lignes[1]);
                Assert.Equal(0x02, p.Appareil.Recu.Last());
            }
        }

        [Fact]
        public void EtiquetteDeTest_SurLEltron()
        {
            using (var p = new Peripherique<EtiquetteEltron>("eltron", c => new EtiquetteEltron(c)))
            {
                IEditPort test = Module(ParamPort.OptionPort.Assembly[(int)TypePortParam.Serie].TestImpressionEltron);
                test.Port = p.PortPoste();
                test.Print(null);

                Peripherique<EtiquetteEltron>.Attend(() => p.Appareil.Etiquettes.Count > 0);
                var etiquette = Assert.Single(p.Appareil.Etiquettes);
                Assert.Contains("A337,155,2,3,1,1,N,\"Impression de test\"", etiquette);
                Assert.Contains(etiquette, l => l.StartsWith("B290,100,2,E30"));
            }
        }

        [Fact]
        public void Cheque_MontantEnLettres_SurLaStationCheque()
        {
            using (var p = new Peripherique<ImprimanteEscPos>("cheque", c => new ImprimanteEscPos(c)))
            {
                new TOptionFichier { Chemin = p.Paire.CotePoste }.PrintCheque(null, new OptionCheque { Montant = 280.71m, OrdreCheque = "SARL DUPONT", Ville = "LYON", Date = new System.DateTime(2026, 12, 13) });

                Peripherique<ImprimanteEscPos>.Attend(() => p.Appareil.Lignes.Count > 0);
                string page = Assert.Single(p.Appareil.Lignes);
                Assert.StartsWith("facturette: **280,71**", page);
                Assert.Contains("**DEUX CENT QUATRE-VINGTS EUROS ET SOIXANTE ET ONZE CENTIMES", page);
                Assert.Contains("SARL DUPONTLYON13/12/2026", page);
            }
        }

        [Fact]
        public void RemiseEnAveugle_SurLaBandeCaisse_ALaLargeurDeLaBande()
        {
            using (var p = new Peripherique<ImprimanteEscPos>("aveugle", c => new ImprimanteEscPos(c)))
            {
                IEditPort message = Module(ParamPort.OptionPort.Assembly[(int)TypePortParam.Serie].Aveugle);
                message.Port = p.PortPoste();
                message.Print(null, 120m, 100m, "chèque", "EUR", new OptionVente { Code_Magasin = "12", Caisse = 3 });

                Peripherique<ImprimanteEscPos>.Attend(() => p.Appareil.Lignes.Count >= 4);
                var lignes = p.Appareil.Lignes;
                Assert.StartsWith("bande: M12C3 ", lignes[1]);
                Assert.All(lignes, l => Assert.True(l.Length <= "bande: ".Length + 42, l));
                Assert.Equal("Changement de la remise en banque du règlement Chèque de 100.00 vers 120.00",
                    string.Concat(lignes.Skip(2).Select(l => l.Substring("bande: ".Length))).Replace(',', '.'));
            }
        }

        [Fact]
        public void PortAbsent_Erreur()
        {
            var e = Assert.Throws<logger.UEG_Exception>(() => new TestImpressionTicket().Print(null));
            Assert.Contains("port", e.Message);
        }

        [Fact]
        public void Afficheur_MontreLesLignesDeVente()
        {
            using (var p = new Peripherique<AfficheurClient>("afficheur", c => new AfficheurClient(c)))
            {
                var gestion = new GestionAfficheur();
                gestion.Demarre(p.PortPoste());
                try
                {
                    gestion.ModeVente = true;
                    gestion.QueueVente.Enqueue(new DonneeVente { Text = "CHEMISE LIN BLEUE", Qte = 2, Prix = 19.90m, PrixTotal = 39.80m, Symbole = "€" });
                    Peripherique<AfficheurClient>.Attend(() => p.Appareil.Affichage.Historique.Count >= 2);
                }
                finally
                {
                    gestion.Arrete();
                }
                Assert.Equal("CHEMISE LIN BLEUE   ", p.Appareil.Affichage.Ligne1);
                Assert.Equal("2x19.90      39.80 €", p.Appareil.Affichage.Ligne2.Replace(',', '.'));
            }
        }

        [Fact]
        public void Afficheur_HorsVente_FaitDefilerLesMessages_PuisMontreLaVente()
        {
            var o = ParamIDirect.OptionIDirect;
            o.MessagesAfficheur = new[] { "BIENVENUE", "SOLDES -50%", "A BIENTOT" };
            o.DefilementAfficheur = 200;
            try
            {
                using (var p = new Peripherique<AfficheurClient>("defile", c => new AfficheurClient(c)))
                {
                    var gestion = new GestionAfficheur();
                    gestion.Demarre(p.PortPoste());
                    try
                    {
                        // Un pas de défilement par tour : la ligne suivante monte en haut, la dernière est suivie d'un blanc.
                        Peripherique<AfficheurClient>.Attend(() => p.Appareil.Affichage.Historique.Count >= 6);
                        Assert.Equal(new[] { "1:BIENVENUE", "2:SOLDES -50%", "1:SOLDES -50%", "2:A BIENTOT", "1:A BIENTOT", "2:" },
                            p.Appareil.Affichage.Historique.Take(6).Select(l => l.TrimEnd()));

                        gestion.ModeVente = true;
                        gestion.QueueVente.Enqueue(new DonneeVente { Text = "JEAN BRUT", Qte = 1, Prix = 49m, PrixTotal = 49m, Symbole = "€" });
                        Peripherique<AfficheurClient>.Attend(() => p.Appareil.Affichage.Ligne1.StartsWith("JEAN"));
                        int n = p.Appareil.Affichage.Historique.Count;
                        System.Threading.Thread.Sleep(600);
                        // En vente, plus rien ne défile.
                        Assert.Equal(n, p.Appareil.Affichage.Historique.Count);
                    }
                    finally
                    {
                        gestion.Arrete();
                    }
                }
            }
            finally
            {
                o.MessagesAfficheur = new string[0];
                o.DefilementAfficheur = 3000;
            }
        }

        [Fact]
        public void AfficheurDerriereLImprimante_BasculeEtRevient()
        {
            using (var p = new Peripherique<ImprimanteEscPos>("prn-afficheur", c => new ImprimanteEscPos(c)))
            {
                ParamIDirect.OptionIDirect.AvecPRN = true;
                try
                {
                    var afficheur = new AfficheurEpson(p.PortPoste());
                    afficheur.Open();
                    afficheur.TextLigne1("BONJOUR");
                    afficheur.Close();
                }
                finally
                {
                    ParamIDirect.OptionIDirect.AvecPRN = false;
                }
                Peripherique<ImprimanteEscPos>.Attend(() => p.Appareil.Afficheur.Historique.Count > 0);
                Assert.Equal("BONJOUR", p.Appareil.Afficheur.Ligne1);
                Assert.Empty(p.Appareil.Lignes);
                Assert.Equal(new byte[] { 0x1B, 0x3D, 0x01 }, p.Appareil.Recu.Skip(p.Appareil.Recu.Length - 3));
            }
        }
    }
}
