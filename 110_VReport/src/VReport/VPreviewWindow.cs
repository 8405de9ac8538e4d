/*
 * Shows a formatted report one page at a time, with a toolbar to step between pages, print through
 * the Windows print dialog and save as PDF. The constructor asks the formatter for its pages once
 * and keeps that list. Aller clamps a page index into the list, updates the "n / total" label and
 * invalidates the view. The view's Paint handler then scales the current page to fit and draws it
 * through GdiRenderer. Printing and PDF export go back to the formatter, not to the cached pages.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using AvForm;
using LoadResources;
using VReport.Formaters;
using VReport.Renderer;

namespace VReport
{
    /// <summary>
    /// Aperçu d'une édition : une page à la fois, pages précédente / suivante, impression sur
    /// l'imprimante choisie et enregistrement en PDF.
    /// </summary>
    public class VPreviewWindow : VForm
    {
        private readonly IPrintableFormater _Formater;
        private readonly List<FormatedPage> _Pages;
        /// <summary>
        /// Double buffering stops the full repaints, which run on every resize, from flickering.
        /// </summary>
        private readonly Panel _Vue = new DoubleBufferedPanel();
        private readonly Label _NoPage = new Label();
        /// <summary>
        /// Index into _Pages, kept in range by Aller; it stays 0 when there are no pages.
        /// </summary>
        private int _Page;

        private class DoubleBufferedPanel : Panel
        {
            public DoubleBufferedPanel() { DoubleBuffered = true; }
        }

        public VPreviewWindow(IPrintableFormater Formater)
        {
            _Formater = Formater;
            _Pages = Formater.GetPages();
            Text = LoadPack.Translate("Aperçu");
            Size = new Size(700, 900);
            FlowLayoutPanel barre = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 32 };
            barre.Controls.Add(Bouton("<", delegate { Aller(_Page - 1); }));
            barre.Controls.Add(Bouton(">", delegate { Aller(_Page + 1); }));
            barre.Controls.Add(Bouton(LoadPack.Translate("Imprimer"), delegate { Imprimer(); }));
            barre.Controls.Add(Bouton(LoadPack.Translate("PDF"), delegate { EnregistrerPDF(); }));
            _NoPage.AutoSize = true;
            _NoPage.Margin = new Padding(6, 8, 0, 0);
            barre.Controls.Add(_NoPage);
            _Vue.Dock = DockStyle.Fill;
            _Vue.BackColor = Color.Gray;
            _Vue.Paint += Vue_Paint;
            // The scale depends on the panel size, so every resize must redraw the page.
            _Vue.Resize += delegate { _Vue.Invalidate(); };
            // The toolbar is added after the view so that it is docked first and the Fill view
            // takes only the remaining space.
            Controls.Add(_Vue);
            Controls.Add(barre);
            // Sets the label and shows the first page before the window opens.
            Aller(0);
        }

        private static Button Bouton(string Texte, EventHandler Click)
        {
            Button b = new Button { Text = Texte, AutoSize = true };
            b.Click += Click;
            return b;
        }

        private void Aller(int Page)
        {
            // With 5 pages, Aller(7) gives 4 and Aller(-1) gives 0. With no pages, Min gives -1
            // and Max lifts it to 0, so the label reads "1 / 0".
            _Page = Math.Max(0, Math.Min(_Pages.Count - 1, Page));
            _NoPage.Text = string.Format("{0} / {1}", _Page + 1, _Pages.Count);
            _Vue.Invalidate();
        }

        private void Vue_Paint(object sender, PaintEventArgs e)
        {
            if (_Pages.Count == 0) return;
            FormatedPage p = _Pages[_Page];
            // Leaves a 10-pixel margin on each side and keeps the smaller ratio so the whole page
            // fits. For a 600 by 800 page in a 620 by 1020 panel, the width ratio is 600/600 = 1
            // and the height allows more, so 1 is used.
            float echelle = Math.Min((_Vue.Width - 20) / p.Size.Width, (_Vue.Height - 20) / p.Size.Height);
            // A panel 20 pixels or smaller gives a ratio of zero or less, and nothing is drawn.
            if (echelle <= 0) return;
            e.Graphics.TranslateTransform(10, 10);
            // The scaled page area is painted white over the gray background before its content is
            // drawn.
            e.Graphics.FillRectangle(Brushes.White, 0, 0, p.Size.Width * echelle, p.Size.Height * echelle);
            GdiRenderer.Draw(e.Graphics, p, echelle);
        }

        private void Imprimer()
        {
            // The dialog edits the printer settings of the wrapped Windows document, and printing
            // starts only on OK.
            Renderer.PrintDocument doc = new Renderer.PrintDocument(_Formater);
            using (PrintDialog dlg = new PrintDialog { Document = doc.WindowsDocument, UseEXDialog = true })
                if (dlg.ShowDialog(this) == DialogResult.OK)
                    doc.WindowsDocument.Print();
        }

        private void EnregistrerPDF()
        {
            // The suggested file name is the window title. The PDF is written from the formatter
            // only after OK.
            using (SaveFileDialog dlg = new SaveFileDialog { Filter = "PDF (*.pdf)|*.pdf", FileName = Text + ".pdf" })
                if (dlg.ShowDialog(this) == DialogResult.OK)
                    new PDF(_Formater).Render(null, global::Parametre.CurrentUser.Params, dlg.FileName);
        }

        /// <summary>Ouvre l'aperçu de l'édition ; null si elle n'a pu être mise en pages.</summary>
        public static VForm CreatePreviewBox(IPrintableFormater Formater)
        {
            // Without a formatter, no window is created and null is returned.
            if (Formater == null) return null;
            VPreviewWindow w = new VPreviewWindow(Formater);
            w.ShowOwned();
            return w;
        }
    }
}
