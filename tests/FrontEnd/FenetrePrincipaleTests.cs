using System.Linq;
using System.Windows.Forms;
using AvForm;
using FrontEnd;
using PlugIns;
using Xunit;

namespace Magasin.Tests.FrontEnd
{
    public class FenetrePrincipaleTests
    {
        public class Ecran : VForm { }

        private static MenuItem Item(Menu Parent, params string[] Chemin)
        {
            foreach (string Niveau in Chemin)
                Parent = Parent.MenuItems.Cast<MenuItem>().Single(m => m.Text == Niveau);
            return (MenuItem)Parent;
        }

        [Fact]
        public void Le_menu_suit_les_chemins_des_entrees_permises_et_ouvre_leur_ecran()
        {
            // Licence et droits posés par le test : deux boutiques, droit Retraitstock.
            global::IOLicence.IOLicence Licence = global::IOLicence.IOLicence.CreateLicenceFromString("<licence id='t' magasins='2'></licence>");
            PluginManager m = new PluginManager(typeof(DocsVideo.PlugInfos).Assembly);
            PluginEntry[] Entrees = m.GetEntriesByType(typeof(PluginEntry), Licence, global::IOLicence.Rights.FromString("Retraitstock", false))
                .Concat(new PluginEntry[] { new PluginCronTache("Tâche", typeof(object), "", "Import - Export/Essai"), new VFormPluginEntry("", "&Ventes|Ecran", "", typeof(Ecran)) }).ToArray();
            using (FenetrePrincipale f = new FenetrePrincipale(Entrees))
            {
                Assert.Equal(new[] { "&Zalvaren-info.fr", "&Les nouveautés de Polaris", "&Aide vidéo" }, Item(f.MenuPrincipal, "&?").MenuItems.Cast<MenuItem>().Select(i => i.Text));
                Assert.NotNull(Item(f.MenuPrincipal, "Import - Export", "Essai", "Tâche"));
                Assert.DoesNotContain(f.MenuPrincipal.MenuItems.Cast<MenuItem>(), i => i.Text == "GraphStat");

                Assert.NotNull(Item(f.MenuPrincipal, "&Stock", "Stock d'&alerte", "Priorités réapprovisionnement"));

                Item(f.MenuPrincipal, "&Ventes", "Ecran").PerformClick();
                VForm Ouvert = WindowsManager.Manager.Windows.OfType<Ecran>().Single();
                Assert.Same(f, Ouvert.Owner);
                Ouvert.Kill();
            }
        }
    }
}
