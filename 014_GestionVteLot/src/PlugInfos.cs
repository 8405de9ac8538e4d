using IOLicence;
using LoadResources;
using PlugIns;

namespace GestionVte.Lot
{
    /// <summary>
    /// Plug-in des lots : l'écran des plans de lots et promotions (SaisiePlanLot), sous le menu des ventes.
    /// </summary>
    public class PlugInfos : Plugin
    {
        protected override string GetName()
        {
            return "GestionVteLot";
        }

        protected override PluginEntry[] GetEntries()
        {
            return new PluginEntry[] {
                new VFormPluginEntry("", LoadPack.Translate("&Ventes") + "|" + LoadPack.Translate("Plan de &lots et promotions"), "", typeof(SaisiePlanLot), new CSTRights[] { CSTRights.Rights_Create, CSTRights.Rights_Modify })
            };
        }
    }
}
