using System.Collections.Generic;
using System.Windows.Forms;

namespace AvForm
{
    /// <summary>
    /// Registre des fenêtres du programme : la fenêtre principale et les VForm ouvertes.
    /// </summary>
    public class WindowsManager
    {
        public static readonly WindowsManager Manager = new WindowsManager();

        private readonly List<VForm> _Windows = new List<VForm>();

        /// <summary>
        /// Fenêtre principale (null tant qu'elle n'est pas affichée, et une fois fermée).
        /// </summary>
        public Form MainWindow
        {
            get { Form f = _MainWindow; return f != null && f.IsHandleCreated && !f.IsDisposed ? f : null; }
            set { _MainWindow = value; }
        }
        private Form _MainWindow;

        /// <summary>
        /// Fenêtres ouvertes.
        /// </summary>
        public VForm[] Windows
        {
            get { lock (_Windows) return _Windows.ToArray(); }
        }

        internal void Register(VForm Window)
        {
            lock (_Windows)
                if (!_Windows.Contains(Window))
                    _Windows.Add(Window);
        }

        internal void Unregister(VForm Window)
        {
            lock (_Windows)
                _Windows.Remove(Window);
        }
    }
}
