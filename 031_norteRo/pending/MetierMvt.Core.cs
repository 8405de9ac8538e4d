using TemplateObjet.ParamsControl.TypeParametre;

namespace norteRo.Metier.Mouvement
{
    /// <summary>
    /// Partie de MetierMvt qui ne compile qu'avec les pièces MetierMvt.cs à .7.cs (elle lit leurs champs) :
    /// hors de la compilation tant que ces pièces sont sur la liste NotYetCompiling ; à déplacer dans
    /// src/norteRo/Metier/Mouvement avec elles.
    /// </summary>
    public partial class MetierMvt
    {
        /// <summary>La règle d'arrondi des prix du mouvement (IOptionOArondi).</summary>
        public Arrondi GetArrondi()
        {
            return _Arrondi;
        }
    }
}
