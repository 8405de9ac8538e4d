/*
 * Writes a formatter's pages to a PDF with PdfSharp. When the formatter is a PrintableFormater,
 * its PaperSize is first set from PageType, so the layout from GetPages matches the PDF format.
 * Each PDF page takes the size of its FormatedPage. Items are drawn as an image, a bottom line or
 * text, in the same way as GdiRenderer. The file overload creates or overwrites the file; the
 * stream overload runs without a ProgressTraitment.
 */
using System.Drawing;
using System.IO;
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using TemplateObjet;
using TemplateObjet.ParamsControl;
using VReport.Formaters;

namespace VReport.Renderer
{
    /// <summary>
    /// Rendu PDF d'une édition. PageType donne le format (A4 par défaut) ; à Undefined, la page
    /// fait PageWidth x PageHeight. L'auteur du document est l'utilisateur des paramètres donnés.
    /// </summary>
    public class PDF
    {
        public readonly IPrintableFormater Formater;
        /// <summary>
        /// PageWidth and PageHeight are read only when PageType is Undefined.
        /// </summary>
        public PageSize PageType = PageSize.A4;
        public XUnit PageWidth = XUnit.FromMillimeter(210);
        public XUnit PageHeight = XUnit.FromMillimeter(297);

        public PDF(IPrintableFormater Formater)
        {
            this.Formater = Formater;
        }

        public void Render(ProgressTraitment Traitment, IParamsValues UserParams, string FileName)
        {
            using (FileStream fs = new FileStream(FileName, FileMode.Create, FileAccess.Write))
                Render(Traitment, UserParams, fs);
        }

        public void Render(IParamsValues UserParams, Stream Output)
        {
            Render(null, UserParams, Output);
        }

        private void Render(ProgressTraitment Traitment, IParamsValues UserParams, Stream Output)
        {
            // Installed before any XFont below is created.
            PdfFontResolver.Install();
            PrintableFormater pf = Formater as PrintableFormater;
            if (pf != null)
            {
                // This is set before GetPages, which reads PaperSize through PageSize, so the
                // landscape option still swaps width and height.
                XSize sz = PageType == PageSize.Undefined ? new XSize(PageWidth.Point, PageHeight.Point) : PageSizeConverter.ToSize(PageType);
                pf.PaperSize = new SizeF((float)sz.Width, (float)sz.Height);
            }
            using (PdfDocument doc = new PdfDocument())
            {
                // Without user parameters the Author field is left unset.
                if (UserParams != null) doc.Info.Author = UserParams.Username ?? "";
                foreach (FormatedPage p in Formater.GetPages())
                {
                    // CancelCheck runs once before each page is drawn, after the layout is already
                    // complete.
                    if (Traitment != null) Traitment.CancelCheck();
                    PdfPage page = doc.AddPage();
                    // Both sides use points, so sizes carry over unchanged.
                    page.Width = XUnit.FromPoint(p.Size.Width);
                    page.Height = XUnit.FromPoint(p.Size.Height);
                    using (XGraphics g = XGraphics.FromPdfPage(page))
                        foreach (FormatedItem it in p.Items)
                        {
                            XRect r = new XRect(it.Rect.X, it.Rect.Y, it.Rect.Width, it.Rect.Height);
                            // The colour keeps its alpha channel through the ARGB value.
                            XColor c = XColor.FromArgb(it.Color.ToArgb());
                            if (it.ImagePath != null)
                                using (XImage img = XImage.FromFile(it.ImagePath)) g.DrawImage(img, r);
                            else if (it.Text == null)
                                g.DrawLine(new XPen(c, 0.5), r.Left, r.Bottom, r.Right, r.Bottom);
                            else if (it.Text != "")
                                g.DrawString(it.Text, new XFont("Arial", it.FontSize, it.Bold ? XFontStyleEx.Bold : XFontStyleEx.Regular), new XSolidBrush(c), r,
                                    it.Align == StringAlignment.Far ? XStringFormats.CenterRight : it.Align == StringAlignment.Center ? XStringFormats.Center : XStringFormats.CenterLeft);
                        }
                }
                // The false argument leaves Output open; the file overload closes its own stream
                // through using.
                doc.Save(Output, false);
            }
        }
    }
}
