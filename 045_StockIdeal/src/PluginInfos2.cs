/*
 * Registers a plugin whose one menu entry opens the replenishment-priority entry form. It allows
 * use across several shops and requires the Retraitstock right.
 */
using PlugIns;
using IOLicence;
using Browse;
using LoadResources;
using RepCommon;
using AvForm;

namespace StockIdeal
{
    public class PluginInfos2 : Plugin
    {

        protected override string GetName()
        {
            return "StockIdealTra";
        }


        protected override int GetPriority()
        {
            return 220;
        }

        protected override bool PluginMonoBoutique()
        {
            return false;
        }

        protected override PluginEntry[] GetEntries()
        {
            // Builds a translated menu path whose levels are separated by "|", and keeps the
            // trailing separator so that the entry's own label can be appended.
            string Ressource = LoadPack.Translate("&Stock") + "|" + LoadPack.Translate("Stock d'&alerte") + "|";

            // One entry opens a SaisiePrioReapro form under the Stock › alert-stock menu,
            // restricted to users with the Retraitstock right.
            PluginEntry[] Res = new PluginEntry[]
                {
                    new VFormPluginEntry("",Ressource+LoadPack.Translate("Priorités réapprovisionnement") , "", typeof(TransfertsAuto.SaisiePrioReapro), new CSTRights[]{ CSTRights.Retraitstock })
                };

            return Res;
        }
    }
}
