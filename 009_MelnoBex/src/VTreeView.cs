using System.Windows.Forms;
using Parametre;

namespace MelnoBex
{
    /// <summary>
    /// Wraper du treeviexw 
    /// </summary>
    public class VTreeView : TreeView
    {
        /// <summary>
        /// Constructeur
        /// </summary>
        public VTreeView()
        {
            // Double buffering reduces flicker when nodes are expanded or scrolled.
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
