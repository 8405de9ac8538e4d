using System.Drawing;

namespace TemplateObjet.API
{
    public static class HTML
    {
        /// <summary>Couleur au format HTML « #rrggbb ».</summary>
        public static string CouleurToHtml(Color Couleur)
        {
            return string.Format("#{0:x2}{1:x2}{2:x2}", Couleur.R, Couleur.G, Couleur.B);
        }
    }
}
