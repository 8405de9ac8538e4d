namespace CustomReports.Description
{
    /// <summary>
    /// Définition personnalisée rangée dans la table definitions (format d'édition, graphique) :
    /// son titre par culture.
    /// </summary>
    public interface ICustomDescriptable
    {
        MultiLangText Title { get; }
    }
}
