/*
 * Draws a bar chart. Series are kept in a list of name and series pairs, and adding a name again
 * replaces the older entry. Draw collects every abscissa in order of first appearance, then scales
 * values over a range that always includes zero. It draws the axes and six value labels, one group
 * of bars per abscissa, and a legend along the bottom. ToImage runs Draw on a white bitmap.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using VReport.Graphs.TypeDonnees;

namespace VReport.Graphs
{
    /// <summary>
    /// Graphique en barres : séries nommées, dessinées côte à côte pour chaque abscisse (dans
    /// l'ordre de la première série qui la porte), avec l'axe des valeurs, les libellés et la légende.
    /// </summary>
    public class Statistique
    {
        /// <summary>
        /// Series colours cycle through these six by series index.
        /// </summary>
        private static readonly Color[] _Couleurs = { Color.SteelBlue, Color.IndianRed, Color.SeaGreen, Color.Goldenrod, Color.MediumPurple, Color.Gray };
        private readonly List<KeyValuePair<string, Serie>> _Series = new List<KeyValuePair<string, Serie>>();

        public IEnumerable<KeyValuePair<string, Serie>> Series { get { return _Series; } }

        public void Clear()
        {
            _Series.Clear();
        }

        public void Add(string Nom, Serie Serie)
        {
            // Replacing a name moves that series to the end, which changes its colour and its
            // place in the legend.
            _Series.RemoveAll(s => s.Key == Nom);
            _Series.Add(new KeyValuePair<string, Serie>(Nom, Serie));
        }

        public static Color Couleur(int Index)
        {
            return _Couleurs[Index % _Couleurs.Length];
        }

        public void Draw(Graphics g, Rectangle Zone, Font Police)
        {
            List<string> abscisses = new List<string>();
            foreach (var s in _Series) foreach (PointSerie p in s.Value) if (!abscisses.Contains(p.Libelle)) abscisses.Add(p.Libelle);
            // No points means nothing is drawn. This also keeps Max and Min below off an empty
            // sequence.
            if (abscisses.Count == 0) return;
            decimal max = Math.Max(0, _Series.SelectMany(s => s.Value).Max(p => p.Valeur));
            decimal min = Math.Min(0, _Series.SelectMany(s => s.Value).Min(p => p.Valeur));
            // The range always spans zero. When both ends are equal (all values zero), max becomes
            // 1, so the scale never divides by zero.
            if (max == min) max = min + 1;
            int hTexte = (int)Police.GetHeight(g) + 2;
            // Leaves 60 pixels on the left for value labels, one text height above, and two text
            // heights below for abscissa labels and the legend.
            Rectangle tracé = new Rectangle(Zone.Left + 60, Zone.Top + hTexte, Zone.Width - 70, Zone.Height - 3 * hTexte);
            // Maps a value to a pixel row, with min at the bottom and max at the top. For min −10,
            // max 30 and height 200, y(0) is bottom − 50.
            Func<decimal, float> y = v => tracé.Bottom - (float)((v - min) / (max - min)) * tracé.Height;
            // Axes, graduations en cinq pas.
            g.DrawLine(Pens.Black, tracé.Left, tracé.Top, tracé.Left, tracé.Bottom);
            g.DrawLine(Pens.Black, tracé.Left, y(0), tracé.Right, y(0));
            // Value labels use the first series' format for every series.
            string fmt = _Series[0].Value.Format;
            for (int i = 0; i <= 5; i++)
            {
                // i from 0 to 5 gives six labels, from min up to max.
                decimal v = min + (max - min) * i / 5;
                g.DrawString(v.ToString(fmt), Police, Brushes.Black, new RectangleF(Zone.Left, y(v) - hTexte / 2, 56, hTexte), new StringFormat { Alignment = StringAlignment.Far });
            }
            float largeur = (float)tracé.Width / abscisses.Count;
            // Each abscissa gets an equal slot, with 10 % margin on each side and 80 % shared by
            // the series. For a 400 px plot, 4 abscissas and 2 series, the slot is 100 and each
            // bar 40.
            float barre = largeur * 0.8f / _Series.Count;
            for (int a = 0; a < abscisses.Count; a++)
            {
                float x = tracé.Left + a * largeur + largeur * 0.1f;
                for (int s = 0; s < _Series.Count; s++)
                {
                    // A series lacking this abscissa leaves a gap in the group.
                    PointSerie p = _Series[s].Value.FirstOrDefault(pt => pt.Libelle == abscisses[a]);
                    if (p == null) continue;
                    // The bar runs from the zero line to the value, so negatives hang below the
                    // axis. It is at least 1 pixel wide.
                    float y0 = y(0), y1 = y(p.Valeur);
                    using (Brush b = new SolidBrush(Couleur(s)))
                        g.FillRectangle(b, x + s * barre, Math.Min(y0, y1), Math.Max(1, barre - 1), Math.Abs(y1 - y0));
                }
                g.DrawString(abscisses[a], Police, Brushes.Black, new RectangleF(tracé.Left + a * largeur, tracé.Bottom + 2, largeur, hTexte), new StringFormat { Alignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter });
            }
            // Légende sous l'axe.
            float lx = tracé.Left;
            for (int s = 0; s < _Series.Count; s++)
            {
                using (Brush b = new SolidBrush(Couleur(s))) g.FillRectangle(b, lx, Zone.Bottom - hTexte + 2, hTexte - 4, hTexte - 4);
                g.DrawString(_Series[s].Key, Police, Brushes.Black, lx + hTexte, Zone.Bottom - hTexte);
                // The next legend entry starts after the swatch, the measured name and 10 pixels.
                lx += hTexte + g.MeasureString(_Series[s].Key, Police).Width + 10;
            }
        }

        /// <summary>Image du graphique, fond blanc.</summary>
        public Bitmap ToImage(int Largeur, int Hauteur)
        {
            // The returned bitmap is not disposed here.
            Bitmap bmp = new Bitmap(Largeur, Hauteur);
            using (Graphics g = Graphics.FromImage(bmp))
            using (Font f = new Font(FontFamily.GenericSansSerif, 8))
            {
                g.Clear(Color.White);
                Draw(g, new Rectangle(0, 0, Largeur, Hauteur), f);
            }
            return bmp;
        }
    }
}
