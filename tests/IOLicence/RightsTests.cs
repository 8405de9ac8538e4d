/*
 * Tests the rights set built from a comma-separated list: a combined flag needs every part,
 * CST_ALL grants everything except minus-prefixed names, and the text form round-trips.
 */
using IOLicence;
using Xunit;

namespace Magasin.Tests.IOLicence
{
    public class RightsTests
    {
        [Fact]
        public void DroitCombine_ExigeChacunDeSesDroits()
        {
            Rights R = Rights.FromString("IDPLAY_STOCK,Base_Creer,Base_Modifier", false);
            Assert.True(R[CSTRights.IDPLAY_STOCK]);
            // A combined right holds only when each of its parts is held. IDPLAY_SAIS_STOCK is
            // missing until it is set below.
            Assert.False(R[CSTRights.IDPLAY_SAIS_STOCK | CSTRights.IDPLAY_STOCK]);
            Assert.True(R[CSTRights.Base_Creer | CSTRights.Base_Modifier]);
            Assert.False(R.ContainsAll(CSTRights.Base_Creer, CSTRights.Base_Modifier | CSTRights.Base_Admin));
            R[CSTRights.IDPLAY_SAIS_STOCK] = true;
            Assert.True(R[CSTRights.IDPLAY_SAIS_STOCK | CSTRights.IDPLAY_STOCK]);
            Assert.Equal(CSTRights.IDPLAY_STOCK | CSTRights.IDPLAY_SAIS_STOCK, CSTRights.IDPLAY_SAIS_STOCK | CSTRights.IDPLAY_STOCK);
        }

        [Fact]
        public void TousLesDroits_SaufRetiresEtInterdits()
        {
            Rights R = Rights.FromString("CST_ALL,-Vente.MODIFPXVTE", false);
            Assert.True(R[CSTRights.Vente.MODIFQTEVTE | CSTRights.RepResa.Comptoir.CodeBarres.MiseAJour]);
            Assert.False(R[CSTRights.Vente.MODIFPXVTE]);
            // Interdit stays false even with every right, and Aucun is true even with none.
            Assert.False(new Rights(true)[CSTRights.Interdit]);
            Assert.True(new Rights(false)[CSTRights.Aucun]);
            // Parsing the text form back gives the same text again.
            Assert.Equal(R.ToString(), Rights.FromString(R.ToString(), false).ToString());
        }
    }
}
