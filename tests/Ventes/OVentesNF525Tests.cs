using System;
using System.Linq;
using System.Windows.Forms;
using LienSGBDM;
using TemplateObjet.ParamsControl;
using Xunit;

namespace Magasin.Tests.Ventes
{
    /// <summary>
    /// Écran de vente NF525 ouvert par le menu du plug-in (AutoVenteNF525) : la journée du jour de la caisse reprise,
    /// OVentesNF525 ouvre StandardVentesNF525 et un débit neuf commence.
    /// </summary>
    public class OVentesNF525Tests
    {
        private const string Retrait =
            "DELETE FROM modreg WHERE no_ligvte IN (SELECT no_ligvte FROM ligvte WHERE no_entvte IN (SELECT no_entvte FROM entvte WHERE no_magasin = 1 AND date_vte = CURRENT_DATE));" +
            "DELETE FROM detvte WHERE no_ligvte IN (SELECT no_ligvte FROM ligvte WHERE no_entvte IN (SELECT no_entvte FROM entvte WHERE no_magasin = 1 AND date_vte = CURRENT_DATE));" +
            "DELETE FROM ligvte WHERE no_entvte IN (SELECT no_entvte FROM entvte WHERE no_magasin = 1 AND date_vte = CURRENT_DATE); DELETE FROM entvte WHERE no_magasin = 1 AND date_vte = CURRENT_DATE;" +
            "DELETE FROM vendeur WHERE no_vendeur = 9703; DELETE FROM magasin WHERE no_magasin = 1; DELETE FROM monnaies WHERE no_monnaies = 97; DELETE FROM societe WHERE no_societe = 97;" +
            "DELETE FROM groupe_taxe WHERE no_groupe_taxe = 97; DELETE FROM reglement WHERE no_reglement IN (9701, 9702);";
        private const string Journee = Retrait +
            "INSERT INTO monnaies (no_monnaies, nom, symbole, quarantaine) VALUES (97, 'Euro', 'EUR', 0);" +
            "INSERT INTO societe (no_societe, nom, ordrecheque, quarantaine) VALUES (97, 'Maison', 'Maison', 0);" +
            "INSERT INTO magasin (no_magasin, nom, no_monnaies, no_pays, no_societe, quarantaine, code_magasin, ville, t_nomsociete) VALUES (1, 'Arras', 97, 1, 97, 0, 1, 'Arras', 'Maison');" +
            "INSERT INTO groupe_taxe (no_groupe_taxe, libelle) VALUES (97, 'Normal');" +
            "INSERT INTO vendeur (no_vendeur, code_vendeur, nom, prenom, quarantaine) VALUES (9703, 31, 'Morel', 'Zoé', 0);" +
            "INSERT INTO reglement (no_reglement, type_reg, libelle, flag, no_monnaies, quarantaine) VALUES (9701, 'ES', 'Espèces', 524288, 97, 0), (9702, 'FT', 'Fin', 34603008, 97, 0);" +
            "INSERT INTO entvte (no_entvte, date_vte, caisse, no_magasin, cloture, findejournee, quarantaine) VALUES (9711, CURRENT_DATE, 0, 1, false, false, 0);";

        [Fact]
        public void MenuVendreNF525_JourneeReprise_VenteCommencee()
        {
            using (var s = new SessionDeVente { Nettoyage = Retrait })
            using (var proprietaire = new Form())
            {
                s.Sql(Journee);
                ((ParamsValues)Parametre.CurrentUser.Params).SetValue("ParamsVenteTaxeVenteDefaut", "97");
                ((ParamsValues)Parametre.CurrentUser.Params).SetValue("ParamsVenteAutoCaissier", true);
                ((ParamsValues)Parametre.CurrentUser.Params).SetValue("ParamsVenteNo_Caissier", "9703");
                AvForm.WindowsManager.Manager.MainWindow = proprietaire;
                var poigneeProprietaire = proprietaire.Handle;
                new global::Ventes.AutoVenteNF525().Show(proprietaire);
                global::Ventes.StandardVentesNF525 fenetre = null;
                Assert.True(SessionDeVente.Attendre(() => (fenetre = Application.OpenForms.OfType<global::Ventes.StandardVentesNF525>().FirstOrDefault()) != null), "écran NF525 ouvert");
                Assert.True(SessionDeVente.Attendre(() => fenetre.ControlNDebit.Enabled));
                var tab = typeof(MelnoBex.VTextBox).GetMethod("ProcessCmdKey", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                var msg = Message.Create(IntPtr.Zero, 0x100, (IntPtr)Keys.Tab, IntPtr.Zero);
                tab.Invoke(fenetre.ControlNDebit, new object[] { msg, Keys.Tab });
                Assert.True(SessionDeVente.Attendre(() => fenetre.ListDetvte.SaisieBox), "vente commencée");
                fenetre.Close();
            }
        }
    }
}
