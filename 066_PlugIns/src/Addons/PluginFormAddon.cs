using System;
using IOLicence;

namespace PlugIns.Addons
{
    /// <summary>
    /// Extension d'une fenêtre : le type d'extension (CallEntry) est créé avec la fenêtre cible
    /// quand celle-ci construit ses extensions (VForm.ConstructPluginsAddons).
    /// </summary>
    public class PluginFormAddon : PluginEntry
    {
        private readonly Type _TargetForm;

        public PluginFormAddon(string Name, Type TargetForm, Type Addon, params CSTRights[] Rights)
            : base(Name, Name, "", Addon, Rights)
        {
            _TargetForm = TargetForm;
        }

        /// <summary>
        /// Type de fenêtre (ou base) que l'extension complète.
        /// </summary>
        public Type TargetForm { get { return _TargetForm; } }

        /// <summary>
        /// Crée l'extension ; si son type a un constructeur prenant la fenêtre, elle la reçoit.
        /// </summary>
        public override object Launch(object Param)
        {
            if (Param != null && CallEntry.GetConstructor(new Type[] { Param.GetType() }) != null)
                return Activator.CreateInstance(CallEntry, Param);
            return CreateCallEntry();
        }
    }
}
