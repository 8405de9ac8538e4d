using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using Factures.Facturation;
using MelnoBex;
using norteRo.Metier.Mouvement;
using TemplateRecord.Block;
using Xunit;

namespace Magasin.Tests.Screens
{
    /// <summary>
    /// Bloc du destinataire d'une facture dans sa fiche : mode société et contrôle du destinataire (CheckData).
    /// </summary>
    public class BlockFacturationProTests
    {
        private class FicheFacture : Form, IGetMetier
        {
            public global::RepMetier.CMetier Metier { get; set; }
            public event EventHandler<EventArgData> EvMetierInit { add { } remove { } }
            public void SetNo(string No) { }
        }

        private static T Champ<T>(object Objet, string Nom)
        {
            return (T)Objet.GetType().GetField(Nom, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Objet);
        }

        [Fact]
        public void FactureSociete_DestinataireIncompletRefusePuisComplete()
        {
            MetierFacture m = new MetierFacture();
            m.SetTypeRecepteurFacture(MetierFacture.TypeRecepteurFacture.Societe);
            using (FicheFacture f = new FicheFacture { Metier = m })
            {
                f.Show();
                BlockFacturationPro b = new BlockFacturationPro();
                f.Controls.Add(b);
                Application.DoEvents();
                PanelFacturationSociete p = Champ<PanelFacturationSociete>(b, "panelFacturationSociete1");
                // Mode société : la raison sociale est saisie, pas le nom.
                Assert.True(Champ<VTextBox>(p, "vRaisonSociale").Visible);
                Assert.False(Champ<VTextBox>(p, "vNom").Visible);

                // Ni destinataire ni adresse : refusé, les quatre champs obligatoires sont marqués,
                // les autres erreurs (échéance, lien, émetteur) sont listées.
                Assert.False(b.CheckData());
                Assert.Equal(4, Champ<List<AvForm.VCtrlHotSpot>>(p, "_Erreurs").Count);
                Assert.Equal(3, Champ<VLabel>(p, "vErreurs").Text.Split(new[] { Environment.NewLine }, StringSplitOptions.None).Length);

                Champ<VTextBox>(p, "vRaisonSociale").Text = "SARL Durand";
                Champ<VTextBox>(p, "vCodePostal").Text = "69001";
                Champ<VTextBox>(p, "vVille").Text = "Lyon";
                Champ<VTextBox>(p, "vPays").Text = "France";
                Assert.Equal("sarl durand", m.GetFactureAcRaisonSociale());
                // Le destinataire est complet : plus de marque, il reste les autres erreurs.
                Assert.False(b.CheckData());
                Assert.Empty(Champ<List<AvForm.VCtrlHotSpot>>(p, "_Erreurs"));
            }
        }
    }
}
