using System.Windows.Forms;

namespace MelnoBex
{
    /// <summary>
    /// Le wraper du Timer 
    /// </summary>
    public class VTimer : Timer
    {
        /// <summary>
        /// Constructeur
        /// </summary>
        public VTimer()
        {
            // The timer is kept as a separate type so forms can use it in place of the standard
            // timer.
            InitializeComponent();
        }

        /// <summary>
        /// Initialisation des composants (cree par le designer)
        /// </summary>
        private void InitializeComponent()
        { }
    }
}
