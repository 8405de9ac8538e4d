/*
 * Export tab of a mailing: a filter list bound to the mailing's parameters and a button that asks
 * for a CSV path, then runs the mailing's file export as a background Traitment and reports how
 * many clients were written. The owner must set _MetierMailing and then call SaisieExport_Load so
 * the list shows the mailing's Filtres. While _MetierMailing is null, both the load and the button
 * do nothing.
 */
using System;
using System.Windows.Forms;
using DesignProgress;
using LienSGBDM;
using LoadResources;
using MelnoBex;
using norteRo.Metier.Client;
using TemplateObjet;

namespace Mailing
{
    /// <summary>
    /// Onglet Export du mailing : les filtres qui choisissent les clients, et « Exporter », qui écrit les
    /// clients dans un fichier choisi.
    /// </summary>
    public class SaisieExport : VUserControl
    {
        /// <summary>
        /// Set by the owning form. Every entry point here checks it for null before use.
        /// </summary>
        internal MetierMailing _MetierMailing;
        internal BMailingFilter browse1;
        private VButton vExporter;

        public SaisieExport()
        {
            browse1 = new BMailingFilter { Dock = DockStyle.Fill, Name = "browse1" };
            vExporter = new VButton { Text = LoadPack.Translate("Exporter"), Dock = DockStyle.Bottom, Height = 23, Name = "vExporter" };
            vExporter.Click += vExporter_Click;
            Controls.Add(browse1);
            Controls.Add(vExporter);
            Name = "SaisieExport";
            Size = new System.Drawing.Size(486, 428);
        }

        /// <summary>Montre les filtres du mailing.</summary>
        public void SaisieExport_Load()
        {
            if (_MetierMailing != null)
                browse1.Liste = _MetierMailing.GetMailingParams().Filtres;
        }

        private void vExporter_Click(object sender, EventArgs e)
        {
            if (_MetierMailing == null)
                return;
            string Fichier;
            // The default file name is the mailing's label plus .csv. The using block disposes the
            // dialog before the export starts, so only the chosen path is kept.
            using (SaveFileDialog Choix = new SaveFileDialog { Filter = "CSV|*.csv", FileName = _MetierMailing.GetMailingLibelle() + ".csv" })
            {
                if (Choix.ShowDialog(FindForm()) != DialogResult.OK)
                    return;
                Fichier = Choix.FileName;
            }
            // Captured by both delegates: TraitmentProc writes the count returned by
            // ExportFichier, and TraitmentComplete reads it for the message.
            int Nombre = 0;
            Traitment Export = new Traitment();
            Export.TraitmentProc += delegate (Traitment Source, ProgressStats Stats)
            {
                Nombre = _MetierMailing.ExportFichier(new ContexteFrontEnd(Source), Fichier);
            };
            Export.TraitmentComplete += delegate (Traitment Source, Exception Error, ref bool ExceptionHandled)
            {
                // The count is shown only when the export raised no error. ExceptionHandled is
                // left unchanged here.
                if (Error == null)
                    MessageBox.Show(FindForm(), LoadPack.StringFormat("{0} client(s) exporté(s)", Nombre));
            };
            // No arguments are passed, because the closures already carry the path and the
            // mailing.
            Export.BeginExecute(FindForm(), new object[] { });
        }
    }
}
