using System.Collections.Generic;
using System.Drawing;

namespace VReport.Formaters
{
    /// <summary>
    /// Élément placé sur une page (coordonnées en points) : un texte dans son cadre, une image
    /// (ImagePath, fichier ajusté au cadre) ou un trait (Text null) le long du bord bas du cadre.
    /// </summary>
    public class FormatedItem
    {
        public RectangleF Rect;
        public string Text;
        public string ImagePath;
        public float FontSize = 8;
        public bool Bold;
        public Color Color = Color.Black;
        public StringAlignment Align = StringAlignment.Near;
    }

    /// <summary>
    /// Page mise en forme, dessinée telle quelle par chaque moteur de rendu (aperçu, impression,
    /// PDF, image).
    /// </summary>
    public class FormatedPage
    {
        public SizeF Size;
        public readonly List<FormatedItem> Items = new List<FormatedItem>();
    }
}
