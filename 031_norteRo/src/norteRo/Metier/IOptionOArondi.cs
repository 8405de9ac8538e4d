using TemplateObjet.ParamsControl.TypeParametre;

namespace norteRo.Metier
{
    /// <summary>
    /// Objet métier qui porte une règle d'arrondi des prix qu'il calcule.
    /// </summary>
    public interface IOptionOArondi
    {
        Arrondi GetArrondi();
    }
}
