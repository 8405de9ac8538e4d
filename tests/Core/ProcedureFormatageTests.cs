using System;
using global::RepCommon;
using Xunit;

namespace Magasin.Tests.Core
{
    public class ProcedureFormatageTests
    {
        [Fact]
        public void CodePostal_LieuStyleEtValeursAbsentes()
        {
            Assert.Equal("59000 Lille", ProcedureFormatage.PCodePostal(null, null, " 59000", "LILLE"));
            // Sans lieu, pas d'espace final ; sans code postal, le lieu seul.
            Assert.Equal("59000", ProcedureFormatage.PCodePostal(null, null, "59000", DBNull.Value));
            Assert.Equal("Lille", ProcedureFormatage.PCodePostal(null, null, DBNull.Value, "lille"));
        }

        [Fact]
        public void Enumerations_DepuisLEnumOuSonEntier()
        {
            // Le libellé est la description de la valeur ; l'entier stocké en base donne la même valeur.
            Assert.Equal("Femme", ProcedureFormatage.PSexe(null, null, Sexe.Madame));
            Assert.Equal("Homme", ProcedureFormatage.PSexe(null, null, 1));
            Assert.Equal("Réception BL", ProcedureFormatage.PTypeRec(null, null, (int)TypeMvt.ReceptionBL));
            // Une valeur illisible donne un libellé vide.
            Assert.Equal("", ProcedureFormatage.PTypeCde(null, null, "x"));
        }
    }
}
