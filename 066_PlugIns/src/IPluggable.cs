using System;

namespace PlugIns
{
    /// <summary>
    /// Code lancé par un point d'entrée de plug-in (menu, comportement).
    /// </summary>
    public interface IPluggable
    {
        /// <summary>
        /// Levé quand le code lancé a fini son travail.
        /// </summary>
        event EventHandler EvPlugIn;

        void RunPlug(PluginEntry Options, object Param);
    }
}
