/*
 * Edits a rounding rule through a combo for its type and a numeric input for its step. The Arrondi
 * property builds a new rule from the two inputs on read and pushes a rule into them on write.
 */
using System;
using System.Windows.Forms;
using LoadResources;
using TemplateObjet.ParamsControl.TypeParametre;

namespace Parametrage.Controls
{
    /// <summary>
    /// Saisie d'une règle d'arrondi : son sens (aucun, inférieur, supérieur, au plus proche) et son pas
    /// </summary>
    public class ControlArrondi : UserControl
    {
        private MelnoBex.AvComboBoxEnum avType;
        private MelnoBex.VNumericUpDown vPas;

        public ControlArrondi()
        {
            avType = new MelnoBex.AvComboBoxEnum { Left = 80, Top = 3, Width = 150 };
            avType.EnumType = typeof(Arrondi.TypeArrondi);
            vPas = new MelnoBex.VNumericUpDown { Left = 80, Top = 30, Width = 90, DecimalPlaces = 2, Increment = 0.05m, Maximum = 1000000m };
            Controls.Add(new MelnoBex.VLabel { Text = LoadPack.Translate("Arrondi"), Left = 3, Top = 6, AutoSize = true });
            Controls.Add(new MelnoBex.VLabel { Text = LoadPack.Translate("Pas"), Left = 3, Top = 33, AutoSize = true });
            Controls.Add(avType);
            Controls.Add(vPas);
            Name = "ControlArrondi";
            // Set last, once the combo knows its enum type, so the empty rule can be selected.
            Arrondi = Arrondi.Empty();
        }

        public Arrondi Arrondi
        {
            get
            {
                Arrondi Regle = new Arrondi();
                // With no enum value selected, the rule falls back to Aucun.
                Regle.Type = avType.SelectedItem is Arrondi.TypeArrondi ? (Arrondi.TypeArrondi)avType.SelectedItem : Arrondi.TypeArrondi.Aucun;
                Regle.Pas = vPas.Value;
                return Regle;
            }
            set
            {
                Arrondi Regle = value ?? Arrondi.Empty();
                avType.SelectedItem = Regle.Type;
                // The step is clamped into the control's range, so a step of 2000000 is shown as
                // 1000000. A null rule is shown as the empty one.
                vPas.Value = Math.Min(vPas.Maximum, Math.Max(vPas.Minimum, Regle.Pas));
            }
        }
    }
}
