/*
 * Declares the passage-counter plugin. It gives the plugin's name and the CompteurPassage licence
 * option it requires, and offers one cron task entry that runs TacheCompter, which needs the
 * Lancement right.
 */
using LoadResources;
using IOLicence;
using melnoZo.GestionCompter;

namespace melnoZo
{
    public class PlugInfos : PlugIns.Plugin
    {
        protected override string GetName()
        {
            return "pui-CompteurPassage";
        }

        protected override IOLicenceOptions[] GetLicenceNeed()
        {
            return new IOLicenceOptions[] { IOLicenceOptions.CompteurPassage };
        }

        protected override PlugIns.PluginEntry[] GetEntries()
        {
            // TypeCompters.BuildinCompter is called each time the entries are requested, before
            // they are built.
            TypeCompters.BuildinCompter();

            return new PlugIns.PluginEntry[]{
                new PlugIns.PluginCronTache(
                    LoadPack.Translate("Compteurs de passages"),
                    typeof(TacheCompter),
					"CompteurPassage.ArgsCompter, CompteurPassage",
                    new CSTRights[] { CSTRights.Lancement })
				};
        }
    }
}
