using System;
using System.Drawing;
using System.Windows.Forms;

namespace DesignProgress
{
    /// <summary>
    /// Fenêtre de progression d'un traitement : son titre, une barre continue et un bouton
    /// d'annulation.
    /// </summary>
    public class ProgressWindow : Form
    {
        private readonly Traitment _Traitment;
        private readonly Label lTitre;
        private readonly ProgressBar pBar;
        private readonly Button bAnnuler;

        public ProgressWindow(Traitment Traitment)
        {
            _Traitment = Traitment;
            Text = Traitment.Title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ControlBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(360, 100);
            lTitre = new Label { Name = "lTitre", Text = Traitment.Title, Location = new Point(12, 10), Size = new Size(336, 20) };
            pBar = new ProgressBar { Name = "pBar", Style = ProgressBarStyle.Marquee, Location = new Point(12, 36), Size = new Size(336, 18) };
            bAnnuler = new Button { Name = "bAnnuler", Text = LoadResources.LoadPack.Translate("&Annuler"), Location = new Point(273, 66), Size = new Size(75, 23) };
            bAnnuler.Click += (s, e) =>
            {
                bAnnuler.Enabled = false;
                _Traitment.Cancel();
            };
            Controls.AddRange(new Control[] { lTitre, pBar, bAnnuler });
        }
    }
}
