/*
 * Declares the ralrifen-Fidelisa plugin, which needs nothing specific and exposes one cron task
 * entry running TacheFidelisa, listed under the translated "Import - Export/Cartes sur mobiles"
 * label.
 */
using IOLicence;
using LoadResources;
using PlugIns;
using TemplateObjet;

namespace torbeZo
{
  /// <summary>
  /// Regroupe les informations sur le plug de la gestion des clients
  /// </summary>
  public class PlugInfos : Plugin
  {
    protected override string GetName()
    {
      return "ralrifen-Fidelisa";
    }

    protected override string GetSpecificsNeed()
    {
      return "";
    }

    protected override PluginEntry[] GetEntries()
    {
      // The entry pairs the task type with its settings control, given as a "Type, assembly" name
      // string, and requires the combined modify, create, delete, block and admin rights.
      PluginEntry[] list1 = 
        {
          new PluginCronTache(LoadPack.Translate("Gestion des cartes sur mobiles"), typeof(TacheFidelisa),
                              "ElneVel.CronTabConfControls.ArgsFidelisa,ElneVel",
                              LoadPack.Translate("Import - Export/Cartes sur mobiles"),
                              CSTRights.Base_Modifier | CSTRights.Base_Creer | CSTRights.Base_Supprimer | CSTRights.Base_Bloquer | CSTRights.Base_Admin)
        };

      return list1;
    }
  }
}
