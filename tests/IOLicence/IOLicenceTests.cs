/*
 * Checks the licence parser on one XML text whose expiry date is filled in by each test: a far
 * future date exposes options and lists, a past date hides them.
 */
using Xunit;
using L = IOLicence;

namespace Magasin.Tests.IOLicence
{
    public class IOLicenceTests
    {
        /// <summary>
        /// Attributes give the id, the store count and the expiry. Option elements give named
        /// values and list elements give named sets of values.
        /// </summary>
        const string Texte = "<licence id='L42' name='Boutique' passphrase='pp' magasins='3' expire='{0}'>"
            + "<option name='MaxConcurentNegoceUsers' value='2'/><option name='Password' value='secret'/>"
            + "<list name='OPN-2001'><value>SN1</value></list></licence>";

        [Fact]
        public void Licence_DonneSesOptionsEtListes()
        {
            L.IOLicence Lic = L.IOLicence.CreateLicenceFromString(string.Format(Texte, "2999-01-01"));
            Assert.Equal("L42", Lic.LicenceID);
            Assert.Equal(3, Lic.Magasins);
            Assert.Equal(2, Lic.GetValueInt32(L.IOLicenceOptions.MaxConcurentNegoceUsers, 0));
            Assert.True(Lic.ContainsAll(L.IOLicenceOptions.Password));
            // ContainsAll turns false as soon as one of the options is absent.
            Assert.False(Lic.ContainsAll(L.IOLicenceOptions.Password, L.IOLicenceOptions.PrestaShopBridge));
            Assert.Contains("SN1", Lic.Lists.GetList("OPN-2001").Values);
            Assert.Null(Lic.Lists.GetList("autre"));
        }

        [Fact]
        public void LicenceExpiree_NeDonnePlusRien()
        {
            L.IOLicence Lic = L.IOLicence.CreateLicenceFromString(string.Format(Texte, "2000-01-01"));
            // After expiry, options read as absent, as empty text, and as the supplied default,
            // even though the text still declares them.
            Assert.False(Lic.HaveOption(L.IOLicenceOptions.Password));
            Assert.Equal("", Lic.GetOption(L.IOLicenceOptions.Password));
            Assert.Equal(0, Lic.GetValueInt32(L.IOLicenceOptions.MaxConcurentNegoceUsers, 0));
        }
    }
}
