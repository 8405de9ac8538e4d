namespace TemplateRecord.Block
{
    /// <summary>
    /// Bloc de saisie qui travaille sur un objet métier de type T (celui de sa fiche).
    /// </summary>
    public interface IBlockSaisie<T> where T : RepMetier.CMetier
    {
        T Metier { get; }
    }
}
