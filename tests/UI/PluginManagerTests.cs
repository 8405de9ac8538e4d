using System.Linq;
using PlugIns;
using Xunit;

namespace Magasin.Tests.UI
{
    public class PluginManagerTests
    {
        private static PluginManager Manager()
        {
            return new PluginManager(typeof(DocsVideo.PlugInfos).Assembly);
        }

        [Fact]
        public void Trouve_le_plugin_Aide_et_ses_trois_entrees_de_menu()
        {
            PluginManager m = Manager();
            Plugin aide = m.Plugins.Single(p => p is DocsVideo.PlugInfos);
            Assert.Equal("Aide", aide.Name);
            Assert.True(aide.Initialized);
            PluginEntry[] entrees = m.GetAllEntries().Where(e => e.Owner == aide).ToArray();
            Assert.Equal(new[] { "WebZalvaren", "WebWiki", "WebVideo" }, entrees.Select(e => e.CallEntry.Name));
            Assert.All(entrees, e => Assert.IsType<PluginMenuEntry>(e));
            Assert.All(entrees, e => Assert.Equal(new[] { "&?", e.Path[1] }, e.Path));
            Assert.Equal("&Aide vidéo", entrees[2].Path[1]);
        }

        [Fact]
        public void Plugins_tries_par_priorite()
        {
            int[] priorites = Manager().Plugins.Select(p => p.Priority).ToArray();
            Assert.Equal(priorites.OrderBy(x => x), priorites);
        }

        [Fact]
        public void Sans_licence_aucune_entree_n_est_donnee()
        {
            PluginManager m = Manager();
            Assert.NotEmpty(m.GetAllEntries().OfType<PluginMenuEntry>());
            Assert.Empty(m.GetEntriesByType(typeof(PluginMenuEntry), null));
        }

        [Fact]
        public void Les_droits_de_l_entree_sont_exiges()
        {
            PluginEntry stock = Manager().GetAllEntries().Single(e => e.Owner is StockIdeal.PluginInfos2);
            Assert.Equal(new[] { IOLicence.CSTRights.Retraitstock }, stock.Rights);
            Assert.False(stock.IsAllowed(null));
        }

        [Fact]
        public void ReloadTitle_remplace_le_dernier_niveau_du_chemin()
        {
            PluginMenuEntry e = new PluginMenuEntry("", "&Base|&Mappage A", "", typeof(DocsVideo.PlugInfos).Assembly.GetType("DocsVideo.WebWiki"));
            e.ReloadTitle += (PluginEntry Source, out string Title) => Title = "&Mappage B";
            Assert.Equal("&Base|&Mappage B", e.Title);
        }
    }
}
