/*
 * Checks that the print-type and print-status label functions turn a code given as text or as an
 * enum value into its label, and that a code they can't read, such as "x" or an object array,
 * gives an empty string.
 */
using ElneVel.PreparationImpression;
using Xunit;

namespace Magasin.Tests.Screens
{
    public class ManagePrepaImpressionTests
    {
        [Fact]
        public void LibelleEstLaDescriptionAvantLEgal_CodeStockeEnTexte()
        {
            Assert.Equal("Documents", ManagePrepaImpression.PTypeImpression(null, null, "1"));
            Assert.Equal("Imprimée", ManagePrepaImpression.PStatutImpression(null, null, StatutImpression.Imprimee));
        }

        [Fact]
        public void CodeIllisibleDonneUnLibelleVide()
        {
            Assert.Equal("", ManagePrepaImpression.PStatutImpression(null, null, "x"));
            Assert.Equal("", ManagePrepaImpression.PTypeImpression(null, null, new object[0]));
        }
    }
}
