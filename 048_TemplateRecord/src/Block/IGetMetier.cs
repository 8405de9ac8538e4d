namespace TemplateRecord.Block
{
    /// <summary>
    /// Fiche qui porte un objet métier, pour les blocs de saisie qu'elle contient.
    /// </summary>
    public interface IGetMetier
    {
        RepMetier.CMetier Metier { get; }
    }
}
