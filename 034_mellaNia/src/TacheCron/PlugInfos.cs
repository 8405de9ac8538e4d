/*
 * Registers the mellaNia plug-in's three scheduled tasks. Each task type is linked to its settings
 * control by an assembly-qualified type name; all three share the same translated group and
 * require the Traitement right.
 */
using PlugIns;
using LoadResources;
using IOLicence;

namespace mellaNia.TacheCron
{
	/// <summary>
	/// Plug-in des tâches planifiées de mellaNia : export EDI, retaille des photos et importation de fichiers.
	/// </summary>
	public class PlugInfos : Plugin
	{
		protected override string GetName()
		{
			return "mellaNia";
		}

		protected override PluginEntry[] GetEntries()
		{
			// The settings controls are named by strings, so renaming an Args class or the
			// assembly breaks an entry without any compile error.
			return new PluginEntry[] {
				new PluginCronTache(LoadPack.Translate("Exportation EDI"), typeof(TacheCronExportEDI), "mellaNia.TacheCron.ArgsExportEDI, mellaNia", LoadPack.Translate("Import - Export"), new CSTRights[] { CSTRights.Traitement }),
				new PluginCronTache(LoadPack.Translate("Retaille des photos"), typeof(TacheCronPhotoReTaille), "mellaNia.TacheCron.ArgsPhotoReTaille, mellaNia", LoadPack.Translate("Import - Export"), new CSTRights[] { CSTRights.Traitement }),
				new PluginCronTache(LoadPack.Translate("Importation de fichiers"), typeof(TacheCronImportation), "mellaNia.TacheCron.ArgsImportation, mellaNia", LoadPack.Translate("Import - Export"), new CSTRights[] { CSTRights.Traitement })
				};
		}
	}
}
