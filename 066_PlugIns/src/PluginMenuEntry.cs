using System;
using IOLicence;

namespace PlugIns
{
    /// <summary>
    /// Entrée de menu qui lance un IPluggable.
    /// </summary>
    public class PluginMenuEntry : PluginEntry
    {
        public PluginMenuEntry(string Name, string Title, string Icon, Type CallEntry, params CSTRights[] Rights)
            : base(Name, Title, Icon, CallEntry, Rights)
        {
            // Checked here so the cast in Launch cannot fail on a wrong type.
            if (!typeof(IPluggable).IsAssignableFrom(CallEntry))
                throw new ArgumentException(CallEntry + " n'implémente pas IPluggable", "CallEntry");
        }

        public override object Launch(object Param)
        {
            IPluggable plug = (IPluggable)CreateCallEntry();
            plug.RunPlug(this, Param);
            // Returns the plug-in instance after RunPlug has returned.
            return plug;
        }
    }
}
