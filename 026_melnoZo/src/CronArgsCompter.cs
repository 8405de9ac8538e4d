using TemplateObjet;
using logger;
using Port;
using NetworkLayer.Utilitaires;

namespace melnoZo
{
    /// <summary>
    /// XML-serialised arguments of the scheduled task: the counter options.
    /// </summary>
    public class CronArgsCompter : SerializableXml<CronArgsCompter>
    {
        /// <summary>
        /// Contient les Options du compteur
        /// </summary>
        public OptionCompter OptionCompter = new OptionCompter();
    }
}
