using System.Windows.Forms;

namespace MelnoBex.Designers
{
    /// <summary>
    /// Contrôle dont le concepteur place les contrôles ajoutés dans un contrôle intérieur.
    /// </summary>
    public interface ISupportNestedDesigner
    {
        Control GetNestedControl();
    }
}
