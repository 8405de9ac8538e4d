/*
 * Lays out label sheets. Format walks the dataset and repeats each label by its quantity. A
 * running slot number drives the page breaks, and it returns to zero on every new page, whether
 * the page filled up or the break key changed. Dessiner maps a slot to a position on the sheet in
 * millimetres, and Points converts that position to points. PiedDePage adds an optional page
 * number to each page.
 */
using System;
using System.Drawing;
using System.Globalization;
using VReport.Etiquette;
using VReport.Formaters;

namespace EditionsSpec.Etiquettes
{
    /// <summary>
    /// Mise en page d'une planche : chaque étiquette est tirée autant de fois que sa quantité, de
    /// gauche à droite puis de haut en bas, NbColonnes x NbLignes par page, en commençant après
    /// les DecalageLine lignes et DecalageColumn colonnes déjà utilisées de la première planche.
    /// Un changement de la clé de saut de page (PageBreakOn) ouvre une page.
    /// </summary>
    public class PlancheEtiquettesFormater : VReportFormater
    {
        private const float PointsParMm = 72f / 25.4f;

        public int DecalageColumn;
        public int DecalageLine;
        public bool Pagination;

        public PlancheEtiquettesDataSet ResultDataSet { get { return (PlancheEtiquettesDataSet)Datas; } }

        protected override void Titre()
        {
        }

        protected override void EnTeteDePage()
        {
        }

        protected override void Format()
        {
            PlancheEtiquettesDataSet ds = ResultDataSet;
            Etiquettes planche = ds.Etiquette;
            // Clamped to one so that a zero column or row count still gives a page size the
            // full-page test below can reach.
            int parPage = Math.Max(1, planche.NbColonnes * planche.NbLignes);
            // Skips the slots already used on the first sheet, counted row by row: with 3 columns,
            // DecalageLine 2 and DecalageColumn 1 give slot 7. The clamp to parPage - 1 keeps at
            // least one free slot on that sheet.
            int position = Math.Min(parPage - 1, DecalageLine * planche.NbColonnes + DecalageColumn);
            string cle = null;
            ds.Rewind();
            PlancheEtiquettesDataSet.CoupleEtiquetteData c;
            while ((c = ds.Read()) != null)
            {
                string k = Convert.ToString(c.Data.CleIntercalaire, CultureInfo.InvariantCulture);
                // A change of break key opens a page only when a previous key exists and the
                // current page already holds a label, so neither the first record nor a
                // still-empty page produces a blank sheet.
                if (!string.IsNullOrEmpty(ds.PageBreakOn) && cle != null && k != cle && position > 0)
                {
                    NouvellePage();
                    position = 0;
                }
                cle = k;
                // A quantity of zero or less draws nothing, though its key still counts for the
                // next break test.
                for (int n = 0; n < c.Data.Qty; n++)
                {
                    // The page is switched only when another label needs a slot, so a page filled
                    // by the last label is not followed by an empty one.
                    if (position == parPage)
                    {
                        NouvellePage();
                        position = 0;
                    }
                    Dessiner(planche, c, position++, ds.ShowMarquee);
                }
                // Read returns the current record and Next(false) advances; the loop stops when no
                // record follows.
                if (!ds.Next(false)) break;
            }
        }

        private void Dessiner(Etiquettes Planche, PlancheEtiquettesDataSet.CoupleEtiquetteData Couple, int Position, bool Marquee)
        {
            // Slot to millimetres: the column is Position % NbColonnes and the row is Position /
            // NbColonnes, each step being the label size plus its gap; slot 7 on 3 columns is
            // column 1, row 2.
            float x = Planche.MargeGauche + (Position % Planche.NbColonnes) * (Planche.Largeur + Planche.EspaceColonnes);
            float y = Planche.MargeHaut + (Position / Planche.NbColonnes) * (Planche.Hauteur + Planche.EspaceLignes);
            // Marquee : traits de coupe au haut et au bas de l'étiquette.
            if (Marquee)
                foreach (RectangleF bord in new[] { new RectangleF(x, y - Planche.Hauteur, Planche.Largeur, Planche.Hauteur), new RectangleF(x, y, Planche.Largeur, Planche.Hauteur) })
                    Poser(new FormatedItem { Rect = Points(bord), Text = null, Color = Color.LightGray });
            foreach (EtiquetteField f in Couple.Etiquette.Normal._Fields)
            {
                string texte;
                // Fields with no text for this record, or with an empty text, are not drawn.
                if (!Couple.Data.Textes.TryGetValue(f, out texte) || texte == "") continue;
                Poser(new FormatedItem { Rect = Points(new RectangleF(x + f.X, y + f.Y, f.Largeur, f.Hauteur)), Text = texte, FontSize = f.TaillePolice, Bold = f.Gras });
            }
        }

        private static RectangleF Points(RectangleF Mm)
        {
            // Millimetres to points at 72 per inch: 25.4 mm becomes 72 pt, and 70 mm about 198.4
            // pt.
            return new RectangleF(Mm.X * PointsParMm, Mm.Y * PointsParMm, Mm.Width * PointsParMm, Mm.Height * PointsParMm);
        }

        protected override void PiedDePage(FormatedPage Page, int Numero, int Total)
        {
            // The number sits right-aligned in a band 10 high, 12 units above the page bottom and
            // 6 short of its right edge, in the units of Page.Size.
            if (Pagination)
                Page.Items.Add(new FormatedItem { Rect = new RectangleF(0, Page.Size.Height - 12, Page.Size.Width - 6, 10), Text = string.Format(Culture, "{0} / {1}", Numero, Total), FontSize = 6, Align = StringAlignment.Far });
        }
    }
}
