using Listes;

namespace Browse
{
    /// <summary>
    /// Colonne d'une liste de consultation.
    /// </summary>
    public class BrowseColumnHeader : BColumnHeader
    {
    }
}
