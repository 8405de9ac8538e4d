using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Serialization;
using ImpressionDirect;
using Magasin.Tests.Ventes;
using Port;
using Stubs.Devices;
using TemplateObjet.ParamsControl;
using Xunit;

namespace Magasin.Tests.Ports
{
    /// <summary>
    /// Les ports du poste pris des réglages du programme, comme le front end les applique (déclarés par les
    /// plug-ins, valeurs du poste, ApplyParams) : l'imprimante ticket et l'afficheur client sont atteints, et
    /// l'afficheur montre les lignes de l'écran de vente.
    /// </summary>
    public class PostePortsTests
    {
        private static string Reglage(string Chemin)
        {
            var w = new StringWriter();
            // Each port setting is XML text: a SerialiseurOption whose OptionPort is a
            // TOptionFichier naming the workstation end of the pair, so the pseudo-terminal is
            // opened as a file port.
            new XmlSerializer(typeof(SerialiseurOption)).Serialize(w, new SerialiseurOption { OptionPort = new TOptionFichier { Chemin = Chemin } });
            return w.ToString();
        }

        [Fact]
        public void ReglagesDuPoste_ImprimanteEtAfficheur_LaVenteSAffiche()
        {
            using (var imprimante = new Peripherique<ImprimanteEscPos>("poste-ticket", c => new ImprimanteEscPos(c)))
            using (var afficheur = new Peripherique<AfficheurClient>("poste-afficheur", c => new AfficheurClient(c)))
            {
                var plugin = new PluginImpressionDirect();
                try
                {
                    // Les réglages du programme (frontend.exe.config) : ceux que les plug-ins déclarent pour le poste.
                    plugin.SetParamsList(ParamsSet.Global);
                    var reglages = new System.Collections.Specialized.NameValueCollection
                    {
                        { ParamIDirect.ClePortTicket, Reglage(imprimante.Paire.CotePoste) },
                        { ParamIDirect.ClePortAfficheur, Reglage(afficheur.Paire.CotePoste) },
                        { ParamIDirect.CleTpeActif, "true" },
                    };
                    var valeurs = new ParamsValues();
                    // Only keys that ParamsSet.Global declares with location Poste are copied, as
                    // the front end would; a key no plug-in declared is skipped.
                    foreach (string cle in reglages)
                        if (ParamsSet.Global[cle] != null && ParamsSet.Global[cle].Location == ParamLocation.Poste)
                            valeurs.SetValue(cle, reglages[cle]);
                    plugin.ApplyParams(valeurs);

                    Assert.True(ProtConcert.OptionTPE.OptionTpe.Actif);
                    ParamIDirect.OptionIDirect.PortTicket.TestImpressionTicket(null);
                    // Attend polls every 50 ms for at most 300 rounds (15 s) and returns either
                    // way, so a timeout shows up as the next assertion failing.
                    Peripherique<ImprimanteEscPos>.Attend(() => imprimante.Appareil.Coupes > 0);
                    Assert.Contains("ticket: Impression de test", imprimante.Appareil.Lignes);

                    // L'écran de vente NF525 : un article scanné passe sur l'afficheur, puis le total du débit.
                    var test = typeof(OVentesNF525Tests);
                    // Retrait is a private constant, so its value is read with GetRawConstantValue
                    // and then given to Nettoyage.
                    string retrait = (string)test.GetField("Retrait", BindingFlags.NonPublic | BindingFlags.Static).GetRawConstantValue();
                    using (var s = new SessionDeVente("Vente_ReglementMonnaie") { Nettoyage = retrait })
                    using (var proprietaire = new Form())
                    using ((Form)test.GetMethod("ArticleScanne", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { s, proprietaire, null }))
                    {
                        Peripherique<AfficheurClient>.Attend(() => afficheur.Appareil.Affichage.Ligne1.StartsWith("Total du debit"));
                        // Commas become dots so the amounts match whatever decimal separator the
                        // current culture uses.
                        var vus = afficheur.Appareil.Affichage.Historique.Select(l => l.Replace(',', '.')).ToList();
                        Assert.Contains("1:[3 000000 000024]   ", vus);
                        Assert.Contains(vus, l => l.StartsWith("2:1x25") && l.EndsWith("25.00 EUR"));
                        Assert.Equal("25.00 EUR", afficheur.Appareil.Affichage.Ligne2.Trim().Replace(',', '.'));
                    }
                }
                finally
                {
                    // Poste sans réglage : plus de port, l'afficheur s'arrête.
                    plugin.ApplyParams(new ParamsValues());
                    // Sale mode is cleared on the display manager itself, alongside the empty
                    // settings, so later tests do not start in sale mode.
                    ImpressionDirect.Afficheur.GestionAfficheur.AfficheurEnCours.ModeVente = false;
                }
                // This check runs after the finally block but inside the using scope, so the
                // display port is seen as released while the devices are still running.
                Assert.False(ParamIDirect.OptionIDirect.PortAfficheur.IsParametrage);
            }
        }
    }
}
