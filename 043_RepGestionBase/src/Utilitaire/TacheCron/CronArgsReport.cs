using TemplateObjet;

namespace RepGestionBase.Utilitaire.TacheCron
{
    /// <summary>
    /// Réglages d'une édition produite par une tâche planifiée : le nom de son fichier ({y}{m}{d}{h}{i} : date et heure
    /// de la production).
    /// </summary>
    public class CronArgsReport : SerializableXml<CronArgsReport>
    {
        public string Name = "";
    }
}
