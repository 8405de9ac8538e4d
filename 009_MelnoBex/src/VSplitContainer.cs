using System.Windows.Forms;

namespace MelnoBex
{
    /// <summary>
    /// Séparation en deux panneaux des écrans.
    /// </summary>
    public class VSplitContainer : SplitContainer
    {
    }
}
