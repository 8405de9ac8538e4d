using TemplateObjet;

namespace norroZo.Utilitaire
{
    /// <summary>
    /// Tâche automatisée dont le paramétrage est un objet T lu du XML de la planification.
    /// </summary>
    public abstract class CronTacheWithArgs<T> : CronTache where T : SerializableXml<T>, new()
    {
        protected T _Configuration = new T();

        protected override void LoadConfiguration(string Configuration)
        {
            _Configuration = string.IsNullOrEmpty(Configuration) ? new T() : SerializableXml<T>.LoadFromXMLWithError(Configuration);
        }
    }
}
