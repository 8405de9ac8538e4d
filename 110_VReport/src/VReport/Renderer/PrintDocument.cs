using System.Collections.Generic;
using System.Drawing.Printing;
using VReport.Formaters;

namespace VReport.Renderer
{
    /// <summary>
    /// Impression Windows d'une édition : WindowsDocument imprime les pages du formateur, une par
    /// page imprimante (l'orientation suit l'option "landscape" du formateur).
    /// </summary>
    public class PrintDocument
    {
        public readonly IPrintableFormater Formater;
        public readonly System.Drawing.Printing.PrintDocument WindowsDocument = new System.Drawing.Printing.PrintDocument();
        private List<FormatedPage> _Pages;
        private int _Page;

        public PrintDocument(IPrintableFormater Formater)
        {
            this.Formater = Formater;
            WindowsDocument.BeginPrint += delegate
            {
                _Pages = Formater.GetPages();
                _Page = 0;
            };
            WindowsDocument.QueryPageSettings += delegate(object s, QueryPageSettingsEventArgs e)
            {
                e.PageSettings.Landscape = Formater.GetReportOption("landscape") == 1;
                e.PageSettings.Margins = new Margins(0, 0, 0, 0);
            };
            WindowsDocument.PrintPage += delegate(object s, PrintPageEventArgs e)
            {
                // Le Graphics de l'imprimante est en centièmes de pouce : 100/72 par point.
                e.Graphics.PageUnit = System.Drawing.GraphicsUnit.Display;
                GdiRenderer.Draw(e.Graphics, _Pages[_Page++], 100f / 72f);
                e.HasMorePages = _Page < _Pages.Count;
            };
        }
    }
}
