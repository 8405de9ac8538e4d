using AvForm.VirtualForms;
using TemplateObjet;

namespace norteRo.GeoLocalisation
{
  /// <summary>
  /// Arguments de la tâche « Localisation des codes postaux » (TacheCronCoordonnees) : elle n'en prend aucun.
  /// </summary>
  public class CronArgsCoordonnees : SerializableXml<CronArgsCoordonnees>
  {
  }

  /// <summary>
  /// Réglage de la tâche « Localisation des codes postaux », nommé par l'entrée du plug-in : rien que sa période.
  /// </summary>
  public class ArgsCoordonnees : CronConfControl<CronArgsCoordonnees>
  {
  }
}
