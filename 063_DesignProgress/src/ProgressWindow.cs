/*
 * Shows a small fixed dialog tied to one Traitment: its title, a progress bar and a cancel button.
 * The constructor subscribes to the Traitment's general-progression and item-counter events, which
 * are raised on the worker thread. Each update is passed to the window's own thread with
 * BeginInvoke, where Affiche clamps the percentage and picks the label text. OnFormClosed removes
 * both subscriptions, so the Traitment's events stop reaching a closed window.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DesignProgress
{
    /// <summary>
    /// Fenêtre de progression d'un traitement : son titre, l'étape en cours, l'avancement général
    /// et un bouton d'annulation.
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
            pBar = new ProgressBar { Name = "pBar", Minimum = 0, Maximum = 100, Location = new Point(12, 36), Size = new Size(336, 18) };
            bAnnuler = new Button { Name = "bAnnuler", Text = LoadResources.LoadPack.Translate("&Annuler"), Location = new Point(273, 66), Size = new Size(75, 23) };
            bAnnuler.Click += (s, e) =>
            {
                // The button is disabled before cancelling, so further clicks cannot raise
                // Canceling again.
                bAnnuler.Enabled = false;
                _Traitment.Cancel();
            };
            Controls.AddRange(new Control[] { lTitre, pBar, bAnnuler });
            Traitment.Stats.ChangeGeneralProgression += Stats_ChangeGeneralProgression;
            Traitment.ItemChange += Traitment_ItemChange;
            // The window can open after QuietTime has elapsed, so this first call shows the
            // progress already reached.
            Affiche(Traitment.Stats.GeneralProgression);
        }

        /// <summary>
        /// Avancement en éléments (Item sur LenProcess) quand le traitement les compte.
        /// </summary>
        private void Traitment_ItemChange(object sender, EventArgs e)
        {
            // LenProcess must be above zero so the division is defined. For example, Item 3 of
            // LenProcess 12 gives 3*100/12 = 25. BeginInvoke needs a live handle, so updates that
            // arrive before the window is shown or after it is disposed are dropped.
            Traitment.Compteur c = _Traitment.ProgressValue;
            if (c.LenProcess > 0 && IsHandleCreated && !IsDisposed)
                BeginInvoke((Action)(() => Affiche(c.Item * 100 / c.LenProcess)));
        }

        private void Affiche(int Pourcent)
        {
            // ProgressBar rejects values outside Minimum..Maximum, so 130 becomes 100 and -5
            // becomes 0.
            pBar.Value = Math.Max(0, Math.Min(100, Pourcent));
            TemplateObjet.ProgressStats s = _Traitment.Stats;
            // Uses the current step's title when CurrentStep is a valid index and the title is not
            // empty; otherwise it uses the Traitment's title.
            lTitre.Text = s.Count > 0 && s.CurrentStep < s.Count && !string.IsNullOrEmpty(s[s.CurrentStep].Title) ? s[s.CurrentStep].Title : _Traitment.Title;
        }

        /// <summary>
        /// Avancement signalé par le fil de travail : affiché par le fil de la fenêtre.
        /// </summary>
        private void Stats_ChangeGeneralProgression(TemplateObjet.ProgressStats Stats, int Percent)
        {
            if (IsHandleCreated && !IsDisposed)
                BeginInvoke((Action)(() => Affiche(Percent)));
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _Traitment.Stats.ChangeGeneralProgression -= Stats_ChangeGeneralProgression;
            _Traitment.ItemChange -= Traitment_ItemChange;
            base.OnFormClosed(e);
        }
    }
}
