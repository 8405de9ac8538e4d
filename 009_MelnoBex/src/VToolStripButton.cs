/*
 * Draws a small rounded badge showing PuceText over the bottom-right corner of an ordinary tool
 * strip button, on top of the normal painting. The three public fields are read each time the
 * button paints, so a change appears at the next repaint. Before drawing, the badge text loses
 * characters from its start until it fits within 70% of the content width, and is then marked with
 * an ellipsis.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using utilitaires;

namespace MelnoBex
{
    /// <summary>
    /// Un wraper du controle ToolStripButton
    /// </summary>
    public class VToolStripButton : ToolStripButton
    {
        /// <summary>
        /// Text of the badge; leaving it empty or null turns the badge off.
        /// </summary>
        public string PuceText = "";

        /// <summary>
        /// Couleure du puce du controle
        /// </summary>
        public Color PuceColor = Color.Crimson;

        /// <summary>
        /// Couleur du textde la puce
        /// </summary>
        public Color PuceTextColor = Color.White;

        /// <summary>
        /// Constructeur
        /// </summary>
        public VToolStripButton()
        {}

        /// <summary>
        /// Evenement lance au de la fin du rendue au cas ou
        /// </summary>
        /// <param name="e"></param>
        protected override void OnPaint(PaintEventArgs e)
        {
            // The standard button is painted first so the badge lies over its image and text.
            base.OnPaint(e); //dessine

            // Null fails the second test, so both null and "" skip all badge drawing.
            if (PuceText != "" && PuceText!=null)
            {
                using (Brush PuceBrush = new SolidBrush(PuceColor))
                {
                    using (Brush PuceTextBrush = new SolidBrush(PuceTextColor))
                    {
                        using (Font pFontPuce = new Font(Font, FontStyle.Bold))
                        {
                            using (StringFormat pFormatPuce = new StringFormat())
                            {
                                e.Graphics.SmoothingMode = SmoothingMode.HighQuality;
                                e.Graphics.InterpolationMode = InterpolationMode.High;
                                e.Graphics.CompositingQuality = CompositingQuality.HighQuality;
                                pFormatPuce.Alignment = StringAlignment.Center;
                                pFormatPuce.LineAlignment = StringAlignment.Center;

                                //verificaction de la largeur du texte
                                string texteAconsidere = PuceText;
                                bool supprimedebut = false;
                                SizeF taillePuce;
                                // Keeps the end of the text: with a content width of 40, the limit
                                // is 28 pixels, and a 35-pixel string loses its first characters
                                // one by one until it measures 28 or less, or becomes empty.
                                do
                                {
                                    taillePuce = e.Graphics.MeasureString(texteAconsidere, pFontPuce);
                                    if (taillePuce.Width > ContentRectangle.Width * 0.70f)
                                    {
                                        texteAconsidere = texteAconsidere.Substring(1);
                                        supprimedebut = true;
                                    }
                                    else break;
                                } while (texteAconsidere != "");

                                // The ellipsis is added after the fit check, so its width is not
                                // counted against the 70% limit.
                                if (supprimedebut)
                                    texteAconsidere = texteAconsidere +"…";

                                // The extra "W" is measured but not drawn, which pads the badge by
                                // one wide character around the centred text.
                                taillePuce = e.Graphics.MeasureString(texteAconsidere + "W", pFontPuce);

                                // Anchors the badge to the bottom-right using only the content
                                // width and height as offsets from the origin.
                                var RectPuce = new RectangleF(ContentRectangle.Width - taillePuce.Width, ContentRectangle.Height - taillePuce.Height, taillePuce.Width, taillePuce.Height);
                                var path = Drawsplus.GetRoundedRect(RectPuce, 3f);
                                // The 2-pixel outline uses the text colour, so the border matches
                                // the badge text.
                                using (var Puce = new Pen(PuceTextBrush, 2f))
                                {
                                    // Fill, then border, then text, so each layer stays visible
                                    // over the one before.
                                    e.Graphics.FillPath(PuceBrush, path);
                                    e.Graphics.DrawPath(Puce, path);
                                    e.Graphics.DrawString(texteAconsidere, pFontPuce, PuceTextBrush, RectPuce, pFormatPuce);
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
