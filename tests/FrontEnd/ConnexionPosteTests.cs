using System;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Forms;
using FrontEnd;
using LienSGBDM;
using Magasin.Tests.Ventes;
using PlugIns;
using RepClient.Constantes;
using TemplateObjet.ParamsControl;
using Xunit;

namespace Magasin.Tests.FrontEnd
{
    public class ConnexionPosteTests
    {
        [Fact]
        public void Reglages_du_poste_ouvrent_le_lien_puis_l_inactivite_deconnecte_et_la_reconnexion_reprend_le_profil()
        {
            using (var s = new SessionDeVente())
            {
                SGBDM.Replicateur.Close();
                PluginManager.DefaultManager.SetParamsList(ParamsSet.Global);
                // Les réglages du poste sous le nom de leurs paramètres, comme le fichier de réglages les donne.
                using (var Poste = new ConnexionPoste(new NameValueCollection {
                    { "ParamsRepLinkHost", "127.0.0.1" }, { "ParamsRepLinkPort", s.Service.LocalPort.ToString() },
                    { "ParamsAutoConnect", "true" }, { "ParamsAutoConnectProfil", "caisse" }, { "ParamsAutoConnectPassword", "secret" },
                    { "IdleMaxTime", "5" }, { "ParamsRepAutoReconnect", "true" }, { "ParamsRepAutoReconnectAskPassword", "false" } }))
                {
                    Poste.Ouvrir(new TemplateObjet.ProgressTraitment(null, "Connexion"));
                    Assert.Equal("caisse", SGBDM.Replicateur.CurrentUser.Login);
                    Assert.True(SGBDM.Replicateur.DisableZipping);

                    // Surveillé depuis le fil des fenêtres, comme au programme : la chute du lien y est traitée.
                    System.Threading.SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                    Poste.Surveiller();
                    Assert.False(Poste.VerifieInactivite(DateTime.Now.AddMinutes(4)));
                    using (IDisposable Oui = Repondre(DialogResult.Yes))
                    {
                        Assert.True(Poste.VerifieInactivite(DateTime.Now.AddMinutes(6)));
                        Assert.Equal(RepBrokeReason.IdleTimeOut, SGBDM.Replicateur.BrokeReason);
                        // La reconnexion proposée reprend le profil avec le mot de passe gardé par le lien.
                        Assert.True(SessionDeVente.Attendre(() => (SGBDM.Replicateur.LinkState & RepLinkStatus.Authentificated) != 0));
                    }
                    Assert.Equal("caisse", SGBDM.Replicateur.CurrentUser.Login);
                }
            }
        }

        [Fact]
        public void Sans_connexion_automatique_le_profil_et_son_mot_de_passe_sont_demandes()
        {
            using (var s = new SessionDeVente())
            {
                SGBDM.Replicateur.Close();
                PluginManager.DefaultManager.SetParamsList(ParamsSet.Global);
                using (var Poste = new ConnexionPoste(new NameValueCollection {
                    { "ParamsRepLinkHost", "127.0.0.1" }, { "ParamsRepLinkPort", s.Service.LocalPort.ToString() }, { "ParamsAutoConnect", "false" } }))
                using (var Saisie = new Timer { Interval = 50 })
                {
                    // La demande ouverte : profil, Tab, mot de passe, Entrée.
                    Saisie.Tick += (o, e) =>
                    {
                        Form Demande = Application.OpenForms.OfType<Form>().FirstOrDefault(f => f.Controls.Find("Profil", false).Any(c => c.Visible && c.Focused));
                        if (Demande == null) return;
                        Saisie.Stop();
                        SessionDeVente.Frappe(Demande, Keys.C, Keys.A, Keys.I, Keys.S, Keys.S, Keys.E, Keys.Tab, Keys.S, Keys.E, Keys.C, Keys.R, Keys.E, Keys.T, Keys.Enter);
                    };
                    Saisie.Start();
                    Poste.Ouvrir(new TemplateObjet.ProgressTraitment(null, "Connexion"));
                }
                Assert.Equal("caisse", SGBDM.Replicateur.CurrentUser.Login);
            }
        }

        /// <summary>Tant que le minuteur rendu vit, la réponse donnée ferme les questions (MessageBox) posées.</summary>
        private static IDisposable Repondre(DialogResult Reponse)
        {
            var Minuteur = new Timer { Interval = 50 };
            Minuteur.Tick += (o, e) => { foreach (Form f in Application.OpenForms.OfType<Form>().Where(f => f.GetType().Name.Contains("MessageBox")).ToList()) f.DialogResult = Reponse; };
            Minuteur.Start();
            return Minuteur;
        }
    }
}
