using System;
using System.Globalization;
using System.Windows.Forms;
using AvControl;

namespace AvTextBox
{
    /// <summary>
    /// Saisie d'un nombre décimal (culture courante, point accepté) ; Donnee est un decimal.
    /// </summary>
    public class AvRControlNumerique : TextBox, IControlSaisie
    {
        private decimal _Valeur;

        public AvRControlNumerique()
        {
            TextAlign = HorizontalAlignment.Right;
        }

        public object Donnee
        {
            get { return _Valeur; }
            set
            {
                _Valeur = value == null || value is DBNull ? 0m : Convert.ToDecimal(value);
                Text = _Valeur.ToString(CultureInfo.CurrentCulture);
                SelectAll();
            }
        }

        /// <summary>
        /// Plus petite et plus grande valeurs acceptées.
        /// </summary>
        public decimal Minimum { get; set; } = decimal.MinValue;
        public decimal Maximum { get; set; } = decimal.MaxValue;

        /// <summary>
        /// Borne les valeurs acceptées (les dérivés la resserrent).
        /// </summary>
        protected virtual bool Accepte(decimal Valeur)
        {
            return Valeur >= Minimum && Valeur <= Maximum;
        }

        public bool OnValidating()
        {
            decimal v;
            string t = Text.Trim();
            if (t == "")
                t = "0";
            if (!decimal.TryParse(t, NumberStyles.Number, CultureInfo.CurrentCulture, out v)
                && !decimal.TryParse(t.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out v))
                return false;
            if (!Accepte(v))
                return false;
            _Valeur = v;
            return true;
        }
    }
}
