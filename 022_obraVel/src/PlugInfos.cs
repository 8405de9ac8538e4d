/*
 * Registers the plugin under a fixed name and required specific, and exposes three scheduled
 * tasks. Each entry pairs a translated title, the task type, the assembly-qualified name of its
 * argument class, the translated menu path "Import - Export/Pririfen" and the single right
 * CSTRights.Traitement.
 */
using PlugIns;
using LoadResources;
using IOLicence;

namespace obraVel
{
	public class PlugInfos : Plugin
	{
        protected override string GetName() 
		{
			return "ralrifen-Pririfen";
		}

        protected override string GetSpecificsNeed()
        {
            return "Pririfen";
        }

		protected override PluginEntry[] GetEntries()
		{
			return new PluginEntry[] {
				new PluginCronTache(LoadPack.Translate("Pririfen exportation"), typeof(TachePririfen), "Pririfen.ArgsPririfen, Pririfen", LoadPack.Translate("Import - Export/Pririfen"), new CSTRights[] { CSTRights.Traitement }),
				new PluginCronTache(LoadPack.Translate("Pririfen importation client"), typeof(TachePririfenClient), "Pririfen.ArgsPririfenClient, Pririfen", LoadPack.Translate("Import - Export/Pririfen"), new CSTRights[] { CSTRights.Traitement }),
				new PluginCronTache(LoadPack.Translate("Importation Vente JL"), typeof(TacheVte), "Pririfen.ArgsVte, Pririfen", LoadPack.Translate("Import - Export/Pririfen"), new CSTRights[] { CSTRights.Traitement })
				};
		}
	}
}
