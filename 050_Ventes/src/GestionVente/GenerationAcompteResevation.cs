/*
 * A small fixed-size dialog asks whether an advance payment is an acompte or arrhes and what
 * percentage of the total it covers. The caller reads Acompte and P100 once the dialog has closed;
 * the two buttons close it with OK or Cancel as the result.
 */
using System;
using System.Windows.Forms;
using AvForm;
using LoadResources;

namespace Ventes.GestionVente
{
    /// <summary>
    /// Règlement d'avance d'une réservation ou d'une commande : acompte (Acompte vrai) ou arrhes,
    /// en pourcentage (P100, de 0 à 100) du total ; validé par OK.
    /// </summary>
    public class GenerationAcompteResevation : VForm
    {
        /// <summary>
        /// Both radio buttons sit in the same panel, so checking one clears the other; Acompte is
        /// on by default.
        /// </summary>
        private readonly RadioButton _Acompte = new RadioButton { Text = LoadPack.Translate("Acompte"), Checked = true, AutoSize = true };
        private readonly RadioButton _Arrhes = new RadioButton { Text = LoadPack.Translate("Arrhes"), AutoSize = true };
        /// <summary>
        /// Percentage with two decimals, held between 0 and 100, starting at 30.
        /// </summary>
        private readonly NumericUpDown _P100 = new NumericUpDown { Minimum = 0, Maximum = 100, DecimalPlaces = 2, Value = 30, Width = 80 };

        public GenerationAcompteResevation()
        {
            Text = LoadPack.Translate("Acompte sur la réservation");
            Size = new System.Drawing.Size(340, 170);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            FlowLayoutPanel Saisie = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(8) };
            Saisie.Controls.AddRange(new Control[] { _Acompte, _Arrhes, new Label { Text = LoadPack.Translate("Pourcentage du total"), AutoSize = true, Margin = new Padding(3, 7, 3, 0) }, _P100 });
            FlowLayoutPanel Boutons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 34, FlowDirection = FlowDirection.RightToLeft };
            Button Annuler = new Button { Text = LoadPack.Translate("&Annuler"), DialogResult = DialogResult.Cancel };
            // Each button carries a DialogResult, which already closes a modal dialog; the Click
            // handlers also call Close.
            Button Valider = new Button { Text = LoadPack.Translate("&Valider"), DialogResult = DialogResult.OK };
            Annuler.Click += (sender, e) => Close();
            Valider.Click += (sender, e) => Close();
            Boutons.Controls.AddRange(new Control[] { Annuler, Valider });
            Controls.Add(Saisie);
            Controls.Add(Boutons);
            AcceptButton = Valider;
            CancelButton = Annuler;
            FocusControl = _P100;
        }

        /// <summary>
        /// False means Arrhes was chosen.
        /// </summary>
        public bool Acompte { get { return _Acompte.Checked; } }
        public decimal P100 { get { return _P100.Value; } }
    }
}
