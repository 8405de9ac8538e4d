using PlugIns;
using LoadResources;
using IOLicence;

namespace melbeRia
{
	/// <summary>
	/// Plug-in des échanges de clients entre licences : export des fichiers ClientPrivate et leur import.
	/// </summary>
	public class PlugInfos : Plugin
	{
		protected override string GetName()
		{
			return "melbeRia";
		}

		protected override PluginEntry[] GetEntries()
		{
			return new PluginEntry[] {
				new PluginCronTache(LoadPack.Translate("Exportation des clients"), typeof(TacheExportClient), "melbeRia.ArgsExportClient, melbeRia", LoadPack.Translate("Import - Export"), new CSTRights[] { CSTRights.Traitement }),
				new PluginCronTache(LoadPack.Translate("Importation des clients"), typeof(TacheImportClient), "melbeRia.ArgsImportClient, melbeRia", LoadPack.Translate("Import - Export"), new CSTRights[] { CSTRights.Traitement })
				};
		}
	}
}
