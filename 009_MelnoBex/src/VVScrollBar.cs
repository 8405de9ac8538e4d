using System.Windows.Forms;

namespace MelnoBex
{
    /// <summary>
    /// Wraper du controle VScrollBar
    /// </summary>
    public class VVScrollBar : VScrollBar
    {
        /// <summary>
        /// Constructeur
        /// </summary>
        public VVScrollBar()
        {
            // Double buffering reduces flicker while the scroll bar is redrawn.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            InitializeComponent();
        }

        /// <summary>
        /// Initialisation des composants (cree par le designer)
        /// </summary>
        private void InitializeComponent()
        {}
    }
}
