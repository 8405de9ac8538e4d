/*
 * Draws a FormatedPage onto any Graphics by scaling its point coordinates. Each item is drawn as
 * an image when ImagePath is set, as a line when Text is null, and as text otherwise. ToImage
 * derives the scale from Dpi, as a point is 1/72 inch.
 */
using System.Drawing;
using VReport.Formaters;

namespace VReport.Renderer
{
    /// <summary>
    /// Dessine une page mise en forme sur un Graphics (aperçu, impression, image) ; Echelle
    /// convertit les points de la page dans les unités du Graphics.
    /// </summary>
    public static class GdiRenderer
    {
        public static void Draw(Graphics g, FormatedPage Page, float Echelle)
        {
            foreach (FormatedItem it in Page.Items)
            {
                // Every coordinate is multiplied by the same factor.
                RectangleF r = new RectangleF(it.Rect.X * Echelle, it.Rect.Y * Echelle, it.Rect.Width * Echelle, it.Rect.Height * Echelle);
                if (it.ImagePath != null)
                {
                    // The file is loaded for each item and stretched to the rectangle.
                    using (Image img = Image.FromFile(it.ImagePath)) g.DrawImage(img, r);
                    continue;
                }
                if (it.Text == null)
                {
                    // The pen width is half the scale, which is half a point.
                    using (Pen p = new Pen(it.Color, Echelle / 2))
                        g.DrawLine(p, r.Left, r.Bottom, r.Right, r.Bottom);
                    continue;
                }
                // The font size is given in pixels so it follows the scale. Text stays on one
                // line, centred vertically, and ends in an ellipsis when too long.
                using (Font f = new Font(FontFamily.GenericSansSerif, it.FontSize * Echelle, it.Bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel))
                using (Brush b = new SolidBrush(it.Color))
                using (StringFormat sf = new StringFormat(StringFormatFlags.NoWrap) { Alignment = it.Align, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter })
                    g.DrawString(it.Text, f, b, r, sf);
            }
        }

        /// <summary>Image d'une page, Dpi points par pouce, fond blanc.</summary>
        public static Bitmap ToImage(FormatedPage Page, float Dpi)
        {
            // At 150 dpi the scale is about 2.08, so a 595-point-wide page becomes 1239 pixels.
            float e = Dpi / 72f;
            Bitmap bmp = new Bitmap((int)(Page.Size.Width * e), (int)(Page.Size.Height * e));
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                Draw(g, Page, e);
            }
            return bmp;
        }
    }
}
