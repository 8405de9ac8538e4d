using System.ComponentModel;
using Listes;

namespace Browse
{
    /// <summary>
    /// Colonne d'une liste de consultation : AutoGt en fait le total (donneeTotal), AutoTrie la
    /// trie au premier affichage.
    /// </summary>
    public class BrowseColumnHeader : BColumnHeader
    {
        [DefaultValue(false)]
        public bool AutoGt { get; set; }
    }
}
