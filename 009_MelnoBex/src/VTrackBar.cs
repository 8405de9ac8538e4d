using System.Windows.Forms;

namespace MelnoBex
{
    /// <summary>
    /// Wraper du trackbar
    /// </summary>
    public class VTrackBar : TrackBar
    {
        /// <summary>
        /// Constructeur
        /// </summary>
        public VTrackBar()
        {
            // Double buffering and painting everything in WM_PAINT reduce flicker when the thumb
            // is redrawn.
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
