using PlugIns;
using LoadResources;
using IOLicence;
using sydaZo.PrestaShop.Cron;

namespace sydaZo
{
	/// <summary>
	/// Plug-in du pont PrestaShop : la tâche de synchronisation d'un site (catalogue, stocks et prix, clients, ventes).
	/// </summary>
	public class PlugInfos : Plugin
	{
		protected override string GetName()
		{
			return "sydaZo";
		}

		protected override IOLicenceOptions[] GetLicenceNeed()
		{
			return new IOLicenceOptions[] { IOLicenceOptions.PrestaShopBridge };
		}

		protected override PluginEntry[] GetEntries()
		{
			return new PluginEntry[] {
				new PluginCronTache(LoadPack.Translate("Synchronisation PrestaShop"), typeof(PrestaShopCron), "sydaZo.ArgsPrestaShop, sydaZo", LoadPack.Translate("Import - Export"), new CSTRights[] { CSTRights.Traitement })
				};
		}
	}
}
