using System.Windows.Forms;

namespace MelnoBex
{
    /// <summary>
    /// Onglets des écrans.
    /// </summary>
    public class VTabControl : TabControl
    {
    }
}
