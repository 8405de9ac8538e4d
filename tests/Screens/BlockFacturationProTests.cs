using System;
using System.Collections.Generic;
using System.Linq;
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

        // La fiche montrée avec son bloc de facturation ; rend le panneau du destinataire.
        private static PanelFacturationSociete Bloc(FicheFacture f, out BlockFacturationPro b)
        {
            f.Show();
            b = new BlockFacturationPro();
            f.Controls.Add(b);
            Application.DoEvents();
            return Champ<PanelFacturationSociete>(b, "panelFacturationSociete1");
        }

        [Fact]
        public void FactureSociete_DestinataireIncompletRefusePuisComplete_EnregistreeTelleQueSaisie()
        {
            using (var Session = new global::Magasin.Tests.Ventes.SessionDeVente())
            {
            // Une vente à facturer ; la société émettrice. Le destinataire est saisi (pas de fiche société).
            Session.Nettoyage = "DELETE FROM facture WHERE no_facture IN (SELECT no_facture FROM ligvtefacture WHERE no_ligvte = 930201); DELETE FROM ligvtefacture WHERE no_ligvte = 930201;" +
                "DELETE FROM detvte WHERE no_ligvte = 930201; DELETE FROM ligvte WHERE no_ligvte = 930201; DELETE FROM entvte WHERE no_entvte = 930200; DELETE FROM societe WHERE no_societe = 930203; DELETE FROM pays WHERE no_pays = 930204;";
            Session.Sql("INSERT INTO pays (no_pays, pays, codeiso) VALUES (930204, 'France', 'FRA'); INSERT INTO societe (no_societe, nom, adresse1, code_postal, ville, no_pays, quarantaine) VALUES (930203, 'SOC', '1 rue', '75001', 'Paris', 930204, 0);" +
                "INSERT INTO entvte (no_entvte, no_magasin, date_vte) VALUES (930200, 1, current_date); INSERT INTO ligvte (no_ligvte, no_entvte, flag, maj) VALUES (930201, 930200, 0, 2);" +
                "INSERT INTO detvte (no_ligvte, qt_vte, pv, pvt, quarantaine) VALUES (930201, 1, 10, 10, 0);");
            MetierFacture m = new MetierFacture();
            m.SetTypeRecepteurFacture(MetierFacture.TypeRecepteurFacture.Societe);
            using (FicheFacture f = new FicheFacture { Metier = m })
            {
                PanelFacturationSociete p = Bloc(f, out BlockFacturationPro b);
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

                // Échéance, émetteur et vente donnés : la facture s'enregistre avec le destinataire saisi, la fiche se ferme.
                m.SetFactureDateExigibilite(DateTime.Today.AddDays(30));
                m.SetFactureNoSocieteE(930203L);
                Assert.NotNull(m.AddLigVte(new global::LienSGBDM.ContexteFrontEnd(new TemplateObjet.ProgressTraitment(null, "Essai")), 930201));
                // Une erreur d'enregistrement s'affiche (MessageBox) : elle est fermée et la fiche reste ouverte.
                using (global::Magasin.Tests.Ventes.SessionDeVente.Reponses(DialogResult.OK))
                {
                    b.Enregistrer();
                    Assert.True(global::Magasin.Tests.Ventes.SessionDeVente.Attendre(() => f.IsDisposed));
                }
                Assert.Equal("sarl durand||69001|lyon|SOC", Session.Valeur("SELECT concat_ws('|', ac_raisonsociale, COALESCE(ac_nom, ''), ac_code_poste, ac_ville, vd_nom) FROM facture WHERE no_facture = (SELECT no_facture FROM ligvtefacture WHERE no_ligvte = 930201)"));
            }
            }
        }

        [Fact]
        public void PersonneMoraleIdentifiee_BlocMontreLaRaisonSociale()
        {
            MetierFacture m = new MetierFacture();
            m.SetTypeRecepteurFacture(MetierFacture.TypeRecepteurFacture.PersonneMoraleAuSensFacturederDocumentIdentifiée);
            m.SetFactureAcRaisonSociale("SARL Durand");
            using (FicheFacture f = new FicheFacture { Metier = m })
            {
                PanelFacturationSociete p = Bloc(f, out _);
                Assert.True(Champ<VTextBox>(p, "vRaisonSociale").Visible);
                Assert.Equal("sarl durand", Champ<VTextBox>(p, "vRaisonSociale").Text);
            }
        }
    }
}
