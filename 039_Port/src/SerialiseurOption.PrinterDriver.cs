using System.Xml.Serialization;

namespace Port
{
    /// <summary>Réglage rangé : l'imprimante Windows (TOptionPrinterDriver) est aussi reconnue.</summary>
    [XmlInclude(typeof(TOptionPrinterDriver))]
    public partial class SerialiseurOption
    {
    }
}
