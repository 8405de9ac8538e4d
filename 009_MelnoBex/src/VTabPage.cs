using System.Windows.Forms;

namespace MelnoBex
{
    /// <summary>
    /// Onglet des écrans.
    /// </summary>
    public class VTabPage : TabPage
    {
        private int _Place = -1;

        /// <summary>
        /// Retire l'onglet de ses onglets (sa place est gardée pour Show).
        /// </summary>
        public void Hide(TabControl Onglets)
        {
            int i = Onglets.TabPages.IndexOf(this);
            if (i < 0)
                return;
            _Place = i;
            Onglets.TabPages.Remove(this);
        }

        /// <summary>
        /// Remet l'onglet à sa place dans ses onglets.
        /// </summary>
        public void Show(TabControl Onglets)
        {
            if (Onglets.TabPages.Contains(this))
                return;
            Onglets.TabPages.Insert(_Place < 0 ? Onglets.TabPages.Count : System.Math.Min(_Place, Onglets.TabPages.Count), this);
        }
    }
}
