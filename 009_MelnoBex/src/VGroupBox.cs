using System.ComponentModel;
using System.Windows.Forms;

namespace MelnoBex
{
    /// <summary>
    /// Cadre ; Themed le dessine avec le style visuel du système.
    /// </summary>
    public class VGroupBox : GroupBox
    {
        private bool _Themed = true;

        [DefaultValue(true)]
        public bool Themed
        {
            get { return _Themed; }
            set
            {
                _Themed = value;
                FlatStyle = value ? FlatStyle.System : FlatStyle.Standard;
            }
        }

        /// <summary>
        /// Nom de la classe de style visuel utilisée quand Themed est vrai.
        /// </summary>
        [DefaultValue("")]
        public string ThemeName { get; set; } = "";
    }
}
