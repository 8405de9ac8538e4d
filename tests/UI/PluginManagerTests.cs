/*
 * Loads plugins through a PluginManager built on the assembly of DocsVideo.PlugInfos. It checks
 * plugin discovery and the Help menu entries, the priority order, the licence checks on store
 * count and on the Specifiques list, the case with no licence, the rights required by an entry,
 * and title reloading.
 */
using System.Linq;
using PlugIns;
using Xunit;

namespace Magasin.Tests.UI
{
    public class PluginManagerTests
    {
        /// <summary>
        /// Each test builds its own manager, so no state carries over between tests.
        /// </summary>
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
            // The three Help entries appear in this order and each one is a menu entry.
            Assert.Equal(new[] { "WebZalvaren", "WebWiki", "WebVideo" }, entrees.Select(e => e.CallEntry.Name));
            Assert.All(entrees, e => Assert.IsType<PluginMenuEntry>(e));
            // Each path has exactly two levels, and the first level is always "&?".
            Assert.All(entrees, e => Assert.Equal(new[] { "&?", e.Path[1] }, e.Path));
            Assert.Equal("&Aide vidéo", entrees[2].Path[1]);
        }

        [Fact]
        public void Plugins_tries_par_priorite()
        {
            int[] priorites = Manager().Plugins.Select(p => p.Priority).ToArray();
            // Comparing the priorities with a sorted copy proves that they are in non-decreasing
            // order.
            Assert.Equal(priorites.OrderBy(x => x), priorites);
        }

        /// <summary>
        /// Builds a licence with the given store count and, only when Specifique is given, a
        /// Specifiques list holding that single value.
        /// </summary>
        private static global::IOLicence.IOLicence Licence(int Magasins, string Specifique = null)
        {
            return global::IOLicence.IOLicence.CreateLicenceFromString("<licence id='t' magasins='" + Magasins + "'>"
                + (Specifique == null ? "" : "<list name='Specifiques'><value>" + Specifique + "</value></list>") + "</licence>");
        }

        /// <summary>
        /// PluginDev has no entries and requires the specific "Dev".
        /// </summary>
        private class PluginDev : Plugin
        {
            protected override string GetName() { return "dev"; }
            protected override string GetSpecificsNeed() { return "Dev"; }
            protected override PluginEntry[] GetEntries() { return new PluginEntry[0]; }
        }

        [Fact]
        public void Licence_valide_donne_les_entrees_et_le_multi_boutique_filtre()
        {
            PluginManager m = Manager();
            // With a one-store licence, all three Help entries are still given.
            Assert.Equal(3, m.GetEntriesByType(typeof(PluginMenuEntry), Licence(1)).Count(e => e.Owner is DocsVideo.PlugInfos));
            // The StockIdeal form entry is withheld with one store and given with two, so it
            // requires more than one store.
            Assert.DoesNotContain(m.GetEntriesByType(typeof(VFormPluginEntry), Licence(1)), e => e.Owner is StockIdeal.PluginInfos2);
            Assert.Contains(m.GetEntriesByType(typeof(VFormPluginEntry), Licence(2)), e => e.Owner is StockIdeal.PluginInfos2);
        }

        [Fact]
        public void Specifique_exige_dans_la_liste_de_la_licence()
        {
            // A licence with no list, or with a list that lacks "Dev", is refused. Only a list
            // containing "Dev" is accepted.
            Assert.False(PluginManager.IsLicensed(new PluginDev(), Licence(2)));
            Assert.False(PluginManager.IsLicensed(new PluginDev(), Licence(2, "Autre")));
            Assert.True(PluginManager.IsLicensed(new PluginDev(), Licence(2, "Dev")));
        }

        [Fact]
        public void Sans_licence_aucune_entree_n_est_donnee()
        {
            PluginManager m = Manager();
            Assert.NotEmpty(m.GetAllEntries().OfType<PluginMenuEntry>());
            // With a null licence no entry is given, even though entries exist.
            Assert.Empty(m.GetEntriesByType(typeof(PluginMenuEntry), null));
        }

        [Fact]
        public void Les_droits_de_l_entree_sont_exiges()
        {
            PluginEntry stock = Manager().GetAllEntries().Single(e => e.Owner is StockIdeal.PluginInfos2);
            // The entry requires only Retraitstock. Null rights, or rights without Retraitstock,
            // are refused.
            Assert.Equal(new[] { global::IOLicence.CSTRights.Retraitstock }, stock.Rights);
            Assert.False(stock.IsAllowed(null));
            Assert.False(stock.IsAllowed(global::IOLicence.Rights.FromString("Traitement", false)));
            Assert.True(stock.IsAllowed(global::IOLicence.Rights.FromString("Traitement Retraitstock", false)));
        }

        [Fact]
        public void ReloadTitle_remplace_le_dernier_niveau_du_chemin()
        {
            // The path "&Base|&Mappage A" has two levels separated by '|'. Because ReloadTitle
            // supplies a new last level, Title becomes "&Base|&Mappage B".
            PluginMenuEntry e = new PluginMenuEntry("", "&Base|&Mappage A", "", typeof(DocsVideo.PlugInfos).Assembly.GetType("DocsVideo.WebWiki"));
            e.ReloadTitle += (PluginEntry Source, out string Title) => Title = "&Mappage B";
            Assert.Equal("&Base|&Mappage B", e.Title);
        }
    }
}
