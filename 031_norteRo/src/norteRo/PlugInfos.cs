using IOLicence;
using LoadResources;
using PlugIns;
using norteRo.GeoLocalisation;

namespace norteRo
{
  /// <summary>
  /// Plug-in de norteRo : la tâche planifiée de localisation des codes postaux.
  /// </summary>
  public class PlugInfos : Plugin
  {
    protected override string GetName()
    {
      return "norteRo";
    }

    protected override PluginEntry[] GetEntries()
    {
      return new PluginEntry[] {
        new PluginCronTache(LoadPack.Translate("Localisation des codes postaux"), typeof(TacheCronCoordonnees), "norteRo.GeoLocalisation.ArgsCoordonnees, norteRo", LoadPack.Translate("Import - Export"), new CSTRights[] { CSTRights.Traitement })
      };
    }
  }
}
