using System.Windows.Forms.VisualStyles;

namespace utilitaires
{
    /// <summary>
    /// État des styles visuels du système.
    /// </summary>
    public static class ThemeRoutines
    {
        /// <summary>
        /// Parties des boutons fléchés (spin).
        /// </summary>
        public enum SPNP
        {
            Up = 1,
            Down = 2,
            Right = 3,
            Left = 4
        }

        /// <summary>
        /// 1 quand les styles visuels sont actifs pour le programme, 0 sinon.
        /// </summary>
        public static int IsThemeActive()
        {
            return VisualStyleRenderer.IsSupported ? 1 : 0;
        }
    }
}
