using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace update
{
    /// <summary>
    /// Fenêtre de progression de la mise à jour en mode FrontEnd : l'étape en cours et sa
    /// progression. Step et Progress sont posés depuis le thread de mise à jour ; l'affichage de
    /// la fenêtre libère ce thread, qui attend sur Program.GeneralSignal.
    /// </summary>
    public class FrontEndUpdate : Form
    {
        private readonly Label _Step = new Label();
        private readonly ProgressBar _Progress = new ProgressBar();

        public FrontEndUpdate()
        {
            Text = "Mise à jour";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ControlBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(460, 80);

            _Step.SetBounds(12, 12, 436, 30);
            _Step.Text = "Mise à jour en cours...";
            _Progress.SetBounds(12, 46, 436, 20);
            _Progress.Minimum = 0;
            _Progress.Maximum = 100;
            Controls.Add(_Step);
            Controls.Add(_Progress);
        }

        /// <summary>Texte de l'étape en cours (le dernier message de Logs).</summary>
        public string Step
        {
            get { return _Step.Text; }
            set { _OnUI(delegate { _Step.Text = value; }); }
        }

        /// <summary>Avancement du remplacement des fichiers, de 0 à 100.</summary>
        public int Progress
        {
            get { return _Progress.Value; }
            set { _OnUI(delegate { _Progress.Value = Math.Max(0, Math.Min(100, value)); }); }
        }

        private void _OnUI(ThreadStart Action)
        {
            if (InvokeRequired)
            {
                try { BeginInvoke(Action); }
                catch (InvalidOperationException) { } // fenêtre déjà fermée
            }
            else
                Action();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // La mise à jour attendait que la fenêtre soit à l'écran
            Program.GeneralSignal.Set();
        }
    }
}
