using System.ComponentModel;
using System.Security.Permissions;
using System.Windows.Forms;

namespace MelnoBex
{
    /// <summary>
    /// Wraper du WebBroser
    /// </summary>
    public class VWebBrowser : WebBrowser
    {
        /// <summary>
        /// Constructeur
        /// </summary>
        public VWebBrowser()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.ResizeRedraw, false);
            PreviewKeyDown += new System.Windows.Forms.PreviewKeyDownEventHandler(VWebBrowser_PreviewKeyDown);
        }

        void VWebBrowser_PreviewKeyDown(object sender, System.Windows.Forms.PreviewKeyDownEventArgs e)
        {
            if (e.Control && e.KeyCode == Keys.C)
            {
                // The clipboard is cleared first, so Ctrl+C with no selection leaves it empty.
                System.Windows.Forms.Clipboard.Clear();
                string selection = GetBrowserSelection();
                if (!string.IsNullOrEmpty(selection))
                    System.Windows.Forms.Clipboard.SetText(selection);
            }
        }

        /// <summary>
        /// Retourne le texte sélectionné dans le document
        /// </summary>
        /// <returns></returns>
        private string GetBrowserSelection()
        {
            // An unloaded document or a non-MSHTML DOM yields an empty string.
            if (this.Document == null)
                return "";
            mshtml.IHTMLDocument2 doc =
            this.Document.DomDocument as mshtml.IHTMLDocument2;
            if (doc == null)
                return "";

            mshtml.IHTMLSelectionObject currentSelection = doc.selection;
            if (currentSelection != null)
            {
                mshtml.IHTMLTxtRange range =
                  currentSelection.createRange() as mshtml.IHTMLTxtRange;

                if (range != null)
                {
                    // Only the plain text of the selection is copied; formatting is lost.
                    return range.text;
                }
            }
            return "";
        }

        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }
        #endregion
    }
}
