using System.Windows.Forms;

namespace MelnoBex
{
    /// <summary>
    /// Onglet des écrans.
    /// </summary>
    public class VTabPage : TabPage
    {
    }
}
