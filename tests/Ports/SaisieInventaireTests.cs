/*
 * Checks the replication instructions DatasInv builds for barcode inventory entry. An add gives an
 * entinvbar header holding exactly one nested invcode line. An update gives an InstructionUpdate
 * aimed at the record's reference.
 */
using System;
using RepGestionBase.Replication;
using SaisieCodeBarres.Inventaire;
using Xunit;

namespace Magasin.Tests.Ports
{
    public class SaisieInventaireTests
    {
        [Fact]
        public void Ajout_EnteteSansInventaire_EtPremiereLigne()
        {
            var datas = new DatasInv { Libelle = "Rayon A", No_Magasin = "3", Date = new DateTime(2026, 12, 1) };
            Instruction i = datas.GetInstructionAdd("3760001234567", 2);

            Assert.Equal("entinvbar", i.Table);
            // No No_Inventaire is set, so the header's no_invent stays null, while the store
            // number is still copied in.
            Assert.Null(i["no_invent"]);
            Assert.Equal("3", i["no_magasin"]);
            Instruction ligne = Assert.Single(i.Instructions);
            Assert.Equal("invcode", ligne.Table);
            Assert.Equal("3760001234567", ligne["code"]);
            Assert.Equal(2, ligne["qte_d"]);
        }

        [Fact]
        public void Modification_VisELaReference()
        {
            var datas = new DatasInv { Reference = "17", No_Inventaire = "5", Libelle = "Rayon B" };
            // Two numbers are kept apart here: Reference "17" becomes No_Interne, and
            // No_Inventaire "5" goes to the no_invent column.
            var i = Assert.IsType<InstructionUpdate>(datas.GetInstructionUpdate());
            Assert.Equal("5", i["no_invent"]);
            Assert.Equal("17", i.No_Interne.Value);
        }
    }
}
