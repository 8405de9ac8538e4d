using Filters;

namespace ExtractionWindow
{
    /// <summary>
    /// Filtre des fenêtres du poste : sous le filtre de session de l'utilisateur connecté
    /// (Parametre.CurrentUser), la requête Query facultative.
    /// </summary>
    public class FrontEndFilterComponent : FilterComponent
    {
        public FrontEndFilterComponent() : this(null)
        {
        }

        public FrontEndFilterComponent(string Query)
            : base(null, global::Parametre.CurrentUser.Params, global::Parametre.CurrentUser.Params.XmlFilter)
        {
            if (Query != null) FilterQuery(Query);
        }
    }
}
