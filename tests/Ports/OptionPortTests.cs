/*
 * Checks the USB port option from the settings dialog through to storage. The dialog, given a
 * printer it no longer lists, falls back to "Aucun", and confirming keeps that value. An option
 * holding a driver value then goes through XmlSerializer inside SerialiseurOption. It must come
 * back with the same type, port kind and text, and still create a USB port.
 */
using System.IO;
using System.Windows.Forms;
using System.Xml.Serialization;
using Port;
using Xunit;

namespace Magasin.Tests.Ports
{
    public class OptionPortTests
    {
        [Fact]
        public void PiloteUSB_AbsentDeLaListe_ValideAucun_PuisRangeEtRelu()
        {
            var usb = new TOptionUSB { DiversUSB = "Imprimante débranchée" };
            using (var f = new SaisieParamUSB(usb))
            {
                // The dialog must be shown before its OK button's PerformClick has any effect, so
                // the click that writes back into usb follows ShowOwned.
                f.ShowOwned(null);
                // L'imprimante rangée n'est plus présente : l'écran revient à « Aucun », que Valider garde.
                ((Button)f.Controls["vOk"]).PerformClick();
            }
            Assert.Equal("Aucun", usb.DiversUSB);

            usb.DiversUSB = "NEXT:/dev/usb/lp3";
            var xs = new XmlSerializer(typeof(SerialiseurOption));
            var w = new StringWriter();
            xs.Serialize(w, new SerialiseurOption { OptionPort = usb });
            var relu = (SerialiseurOption)xs.Deserialize(new StringReader(w.ToString()));

            var option = Assert.IsType<TOptionUSB>(relu.OptionPort);
            Assert.Equal(TypePortParam.Usb, option.TypePortParam);
            // ParamToString puts "Pilote USB " before the stored value unchanged, so the prefix
            // survives the round trip.
            Assert.Equal("Pilote USB NEXT:/dev/usb/lp3", option.ParamToString());
            Assert.IsType<USB>(option.CreatePort());
        }
    }
}
