using System.Xml.Serialization;

namespace Port
{
    /// <summary>
    /// Réglage de port rangé en XML avec l'objet qui l'emploie : le genre de port (série, USB,
    /// imprimante Windows, fichier) est gardé avec ses valeurs.
    /// </summary>
    [XmlInclude(typeof(TOptionSerie)), XmlInclude(typeof(TOptionUSB)), XmlInclude(typeof(TOptionFichier))]
    public partial class SerialiseurOption
    {
        public TOptionPort OptionPort = new TOptionPort();

        /// <summary>Réglage neuf : aucun port.</summary>
        public static SerialiseurOption Default
        {
            get { return new SerialiseurOption(); }
        }
    }
}
