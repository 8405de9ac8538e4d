using System;
using System.Windows.Forms;
using AvForm;
using IOLicence;

namespace PlugIns
{
    /// <summary>
    /// Entrée de menu qui ouvre une fenêtre (VForm).
    /// </summary>
    public class VFormPluginEntry : PluginEntry
    {
        public VFormPluginEntry(string Name, string Title, string Icon, Type CallEntry, params CSTRights[] Rights)
            : base(Name, Title, Icon, CallEntry, Rights)
        {
            if (!typeof(VForm).IsAssignableFrom(CallEntry))
                throw new ArgumentException(CallEntry + " n'est pas une VForm", "CallEntry");
        }

        /// <summary>
        /// Ouvre la fenêtre ; Param, s'il est une Form, en devient le propriétaire.
        /// </summary>
        public override object Launch(object Param)
        {
            VForm form = (VForm)CreateCallEntry();
            form.Owner = Param as Form;
            form.ShowOwned();
            return form;
        }
    }
}
