using System.Drawing;

namespace VReport.Configuration
{
    /// <summary>
    /// Style appliqué à une ligne : couleur du texte (Color.Empty : celle par défaut) et gras.
    /// </summary>
    public class ReportStyle
    {
        public Color TextColor = Color.Empty;
        public bool Bold;
    }
}
