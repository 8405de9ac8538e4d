using PlugIns;
using LoadResources;
using IOLicence;

namespace mellaNia.TacheCron
{
	/// <summary>
	/// Plug-in des tâches planifiées de mellaNia : export EDI et retaille des photos.
	/// </summary>
	public class PlugInfos : Plugin
	{
		protected override string GetName()
		{
			return "mellaNia";
		}

		protected override PluginEntry[] GetEntries()
		{
			return new PluginEntry[] {
				new PluginCronTache(LoadPack.Translate("Exportation EDI"), typeof(TacheCronExportEDI), "mellaNia.TacheCron.ArgsExportEDI, mellaNia", LoadPack.Translate("Import - Export"), new CSTRights[] { CSTRights.Traitement }),
				new PluginCronTache(LoadPack.Translate("Retaille des photos"), typeof(TacheCronPhotoReTaille), "mellaNia.TacheCron.ArgsPhotoReTaille, mellaNia", LoadPack.Translate("Import - Export"), new CSTRights[] { CSTRights.Traitement })
				};
		}
	}
}
