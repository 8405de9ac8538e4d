/*
 * Checks the EAN-13 helpers: the check digit for given digits, the full code with that digit
 * appended, verification of a 13-digit code, and display grouping.
 */
using TemplateObjet.API;
using Xunit;

namespace Magasin.Tests.Core
{
    public class Ean13Tests
    {
        [Fact]
        public void Cle()
        {
            // Weights 1 and 3 alternate from the left, so 4+0+3+1+3+9 = 20 plus 3×(0+6+8+3+3+3) =
            // 69 gives 89, and the key is 90 − 89 = 1.
            Assert.Equal(1, Ean13.CalCulKey("400638133393"));
            Assert.Equal(0, Ean13.CalCulKey("000000000000"));
            Assert.Equal("4006381333931", Ean13.CalculEan("400638133393"));
        }

        [Fact]
        public void Verification()
        {
            Assert.True(Ean13.VerificationKey("4006381333931"));
            Assert.False(Ean13.VerificationKey("4006381333932"));
            Assert.False(Ean13.VerificationKey("400638133393"));
            Assert.False(Ean13.VerificationKey("40063813339A1"));
            // Un code d'une autre longueur (saisi, scan à 12 chiffres, « 12. ») : la clé que ses chiffres attendraient.
            Assert.Equal(8, Ean13.CalCulKey("1234"));
            Assert.Equal(Ean13.CalCulKey("12"), Ean13.CalCulKey("12."));
        }

        [Fact]
        public void MiseEnForme()
        {
            Assert.Equal("4 006381 333931", Ean13.FormatEan("4006381333931"));
            Assert.Equal("ABC12", FormatString.FormatageCodeBarre(" ABC12 "));
        }
    }
}
