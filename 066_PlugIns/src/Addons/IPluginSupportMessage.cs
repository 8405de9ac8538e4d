using DesignProgress;

namespace PlugIns.Addons
{
    /// <summary>
    /// Moment de la vie de la fenêtre parente signalé à ses extensions.
    /// </summary>
    public enum PluginMessage
    {
        /// <summary>L'enregistrement de la fiche vient d'être écrit (Reference : sa référence).</summary>
        AfterRecordSet
    }

    /// <summary>
    /// Extension avertie des moments de la vie de sa fenêtre parente.
    /// </summary>
    public interface IPluginSupportMessage
    {
        void GetPluginParentMessage(Traitment Source, object Parent, PluginMessage Message, object Reference);
    }
}
