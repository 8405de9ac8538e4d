using TemplateObjet;

namespace RepClient
{
    /// <summary>
    /// Fichier de configuration du service de réplication (repdconf*.xml) : un service par entrée.
    /// </summary>
    public class RepConfigsCollection : SerializableXml<RepConfigsCollection>
    {
        public RepConfig[] RepServices = new RepConfig[0];
    }
}
