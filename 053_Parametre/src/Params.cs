using System.ComponentModel;
using System.Diagnostics;

namespace Parametre
{
    public static class Params
    {
        /// <summary>Vrai quand le code tourne dans le concepteur de fenêtres.</summary>
        public static bool DesignMode
        {
            get
            {
                return LicenseManager.UsageMode == LicenseUsageMode.Designtime
                    || Process.GetCurrentProcess().ProcessName.Equals("devenv", System.StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
