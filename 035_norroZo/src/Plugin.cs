/*
 * Defines the plugin named "core.System", which exposes no entries. On initialization it lets
 * RepQueuedWork XML serialization include UMessage and registers five UMessage processing
 * handlers. It also adds one boolean option to the parameter set built by the base class.
 */
using TemplateObjet;
using PlugIns;
using TemplateObjet.ParamsControl;
using LoadResources;
using RepCommon;
using RepClient;
using norroZo.IMail;

namespace norroZo
{
    public class Plugin : PlugIns.Plugin
    {
      
        protected override string GetName()
        {
            return "core.System";
        }

        protected override PlugIns.PluginEntry[] GetEntries()
        {
            // An empty array rather than null, so callers get a plugin with zero entries.
            return new PlugIns.PluginEntry[0];
        }

        protected override void OnInitialization()
        {
            base.OnInitialization();

            // Declares UMessage as a RepQueuedWork subtype for SerializableXml.
            SerializableXml<RepQueuedWork>.AddInheritance(typeof(UMessage));
            UMessage.RegisterProcessingHandler(new UMessageIMSG(), false);
            UMessage.RegisterProcessingHandler(new UMessageMAIL(), false);
            UMessage.RegisterProcessingHandler(new UMessageFTP(), false);
            UMessage.RegisterProcessingHandler(new UMessageFILE(), false);
            UMessage.RegisterProcessingHandler(new UMessageSMS(), false);
        }

        public override void SetParamsList(ParamsSet Params)
        {
            base.SetParamsList(Params);

            // Adds the REMOTE_CONFIGURATION boolean to the OptionsGenerales group with true and
            // ParamLocation.InBase, after the base parameters; both texts go through
            // LoadPack.Translate.
            Params.AddParam(new Param("OptionsGenerales", "REMOTE_CONFIGURATION", LoadPack.Translate("Configurer le logiciel automatiquement depuis ZALVAREN Informatique"), ParamType.Bool, true, ParamLocation.InBase, LoadPack.Translate("Quand cette option est cochée, votre logiciel se configure tout seul grâce aux informations que vous avez communiqué à nos consultants.")));

        }

    }

}
