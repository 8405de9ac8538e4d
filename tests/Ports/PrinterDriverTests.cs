/*
 * Serializes a Windows printer driver option inside SerialiseurOption and reads it back. The
 * concrete type, printer name, port kind and display text must all survive the round trip.
 */
using System.IO;
using System.Xml.Serialization;
using Port;
using Xunit;

namespace Magasin.Tests.Ports
{
    public class PrinterDriverTests
    {
        /// <summary>L'imprimante Windows choisie est rangée avec le réglage du port et relue comme telle.</summary>
        [Fact]
        public void ImprimanteWindows_RangeeEtRelue()
        {
            var xs = new XmlSerializer(typeof(SerialiseurOption));
            var w = new StringWriter();
            xs.Serialize(w, new SerialiseurOption { OptionPort = new TOptionPrinterDriver { PrinterName = "Ticket 80 mm" } });
            // The text is read back with the same serializer. The IsType check below fails if the
            // XML loses which option subclass was written.
            var relu = (SerialiseurOption)xs.Deserialize(new StringReader(w.ToString()));

            var option = Assert.IsType<TOptionPrinterDriver>(relu.OptionPort);
            Assert.Equal("Ticket 80 mm", option.PrinterName);
            Assert.Equal(TypePortParam.Printer, option.TypePortParam);
            Assert.Equal("Imprimante Windows Ticket 80 mm", option.ParamToString());
        }
    }
}
