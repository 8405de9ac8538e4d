using System.Windows.Forms;

namespace MelnoBex
{
    /// <summary>
    /// Panneau des écrans.
    /// </summary>
    public class VPanel : Panel
    {
    }
}
