using System.Drawing;
using System.Xml.Serialization;
using TemplateObjet.ParamsControl;

namespace CustomReports.Description
{
    /// <summary>
    /// Couleurs d'un format d'édition (HTML, ex. "#203060", ou "param:CLE" pour la couleur d'un
    /// paramètre utilisateur), résolues par InitRendering avant le rendu.
    /// </summary>
    public class CustomReportColorsModule
    {
        [XmlAttribute("titres")]
        public string _Titles = "";
        [XmlAttribute("niveaux")]
        public string _Levels = "";

        [XmlIgnore]
        public Color TitlesColor = Color.Black;
        [XmlIgnore]
        public Color LevelsColor = Color.Black;

        public void InitRendering(IParamsValues UserParams)
        {
            // Both colors are black until this runs, and each call resolves them again from the
            // current parameters.
            TitlesColor = Resoudre(_Titles, UserParams);
            LevelsColor = Resoudre(_Levels, UserParams);
        }

        private static Color Resoudre(string Couleur, IParamsValues UserParams)
        {
            // "param:" is 6 characters: "param:FOND" reads the parameter FOND. Without UserParams
            // the text stays as is and falls to the catch below.
            if (Couleur != null && Couleur.StartsWith("param:") && UserParams != null)
                Couleur = UserParams.GetString(Couleur.Substring(6));
            if (string.IsNullOrEmpty(Couleur)) return Color.Black;
            // Text that is not a valid HTML color gives black instead of stopping the render.
            try { return ColorTranslator.FromHtml(Couleur); }
            catch (System.Exception) { return Color.Black; }
        }
    }
}
