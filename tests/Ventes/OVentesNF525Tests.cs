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
    /// OVentesNF525 ouvre StandardVentesNF525, un débit neuf commence ; il est réglé puis écrit, ou annulé.
    /// </summary>
    public class OVentesNF525Tests
    {
        private const string Retrait =
            "DELETE FROM modreg WHERE no_ligvte IN (SELECT no_ligvte FROM ligvte WHERE no_entvte IN (SELECT no_entvte FROM entvte WHERE no_magasin = 1 AND date_vte = CURRENT_DATE));" +
            "DELETE FROM detvte WHERE no_ligvte IN (SELECT no_ligvte FROM ligvte WHERE no_entvte IN (SELECT no_entvte FROM entvte WHERE no_magasin = 1 AND date_vte = CURRENT_DATE));" +
            "DELETE FROM ligvte WHERE no_entvte IN (SELECT no_entvte FROM entvte WHERE no_magasin = 1 AND date_vte = CURRENT_DATE); DELETE FROM entvte WHERE no_magasin = 1 AND date_vte = CURRENT_DATE;" +
            "DELETE FROM vendeur WHERE no_vendeur = 9703; DELETE FROM magasin WHERE no_magasin = 1; DELETE FROM monnaies WHERE no_monnaies = 97; DELETE FROM societe WHERE no_societe = 97;" +
            "DELETE FROM groupe_taxe WHERE no_groupe_taxe = 97; DELETE FROM reglement WHERE no_reglement IN (9701, 9702);" +
            "DELETE FROM code WHERE no_code = 9701; DELETE FROM critcode WHERE no_code = 9701; DELETE FROM critmod WHERE no_critmod = 9701; DELETE FROM modele WHERE no_modele = 9701; DELETE FROM sous_famille WHERE no_sous_famille = 9701;" +
            "DELETE FROM article WHERE no_article = 9701; DELETE FROM libtaille WHERE no_libtaille = 9701;";
        private const string Journee = Retrait +
            "INSERT INTO monnaies (no_monnaies, nom, symbole, quarantaine) VALUES (97, 'Euro', 'EUR', 0);" +
            "INSERT INTO societe (no_societe, nom, ordrecheque, quarantaine) VALUES (97, 'Maison', 'Maison', 0);" +
            "INSERT INTO magasin (no_magasin, nom, no_monnaies, no_pays, no_societe, quarantaine, code_magasin, t_nomsociete, t_symbole) VALUES (1, 'Arras', 97, 1, 97, 0, 1, 'Maison', 'EUR');" +
            "INSERT INTO groupe_taxe (no_groupe_taxe, libelle) VALUES (97, 'Normal');" +
            "INSERT INTO vendeur (no_vendeur, code_vendeur, nom, prenom, quarantaine) VALUES (9703, 31, 'Morel', 'Zoé', 0);" +
            "INSERT INTO reglement (no_reglement, type_reg, libelle, flag, no_monnaies, quarantaine) VALUES (9701, 'es', 'Espèces', 2097152, 97, 0), (9702, 'ft', 'Fin', 168820736, 97, 0);" +
            "INSERT INTO sous_famille (no_sous_famille, code_rfs, libelle, no_groupe_taxe, quarantaine) VALUES (9701, 'PU', 'Pulls', 97, 0);" +
            "INSERT INTO modele (no_modele, code_modele, libelle, no_groupe_taxe, no_sous_famille, unite, tailleenvente, quarantaine) VALUES (9701, 'PULL', 'Pull', 97, 9701, 0, 1, 0);" +
            "INSERT INTO critmod (no_critmod, no_modele, libelle, no_collection, quarantaine) VALUES (9701, 9701, 'Pull bleu', 0, 0);" +
            "INSERT INTO libtaille (no_libtaille, libelle, ordre) VALUES (9701, 'M', 1);" +
            "INSERT INTO code (no_code, code, type) VALUES (9701, '3000000000024', 0); INSERT INTO critcode (no_code, no_critmod, no_libtaille) VALUES (9701, 9701, 9701);" +
            "INSERT INTO article (no_article, no_critmod, no_libtaille, no_magasin, pva, stock) VALUES (9701, 9701, 9701, 1, 25, 5);" +
            "INSERT INTO entvte (no_entvte, date_vte, caisse, no_magasin, cloture, findejournee, quarantaine) VALUES (9711, CURRENT_DATE, 0, 1, false, false, 0);";

        /// <summary>Valeur tapée dans un champ de l'écran puis Tab.</summary>
        private static void Saisir(MelnoBex.VTextBox Champ, string Valeur)
        {
            if (Valeur != null) Champ.Text = Valeur;
            SessionDeVente.Tab(Champ);
        }

        /// <summary>Le menu « vendre » ouvre l'écran NF525 sur la journée du jour (magasin sans ville : le titre s'en passe), un débit neuf commence, un article est scanné.</summary>
        private static global::Ventes.StandardVentesNF525 ArticleScanne(SessionDeVente s, Form proprietaire)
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
            Saisir(fenetre.ControlNDebit, null);
            Assert.True(SessionDeVente.Attendre(() => fenetre.ListDetvte.SaisieBox), "vente commencée");
            Saisir(fenetre.ControlRecherche, "3000000000024");
            Assert.True(SessionDeVente.Attendre(() => fenetre.ListDetvte.Items.Count == 1), "ligne scannée");
            return fenetre;
        }

        [Fact]
        public void VenteNF525_ReglementPuisFinDeTransaction_TicketEcrit()
        {
            using (var s = new SessionDeVente("Vente_ReglementMonnaie") { Nettoyage = Retrait })
            using (var proprietaire = new Form())
            using (var fenetre = ArticleScanne(s, proprietaire))
            {
                Saisir(fenetre.ControlRecherche, "G*ES");
                Assert.True(SessionDeVente.Attendre(() => fenetre.ListReglement.Items.Count == 1), "règlement posé");
                Saisir(fenetre.ControlRecherche, "FT");
                Assert.True(SessionDeVente.Attendre(() => s.Valeur("SELECT count(*) FROM ligvte WHERE no_entvte = 9711") == "1"), "ticket écrit");
                Assert.Equal("25|25", s.Valeur("SELECT (SELECT sum(pvt) FROM detvte d JOIN ligvte l USING (no_ligvte) WHERE l.no_entvte = 9711) || '|' || (SELECT sum(rg) FROM modreg m JOIN ligvte l USING (no_ligvte) WHERE l.no_entvte = 9711)"));
            }
        }

        [Fact]
        public void VenteNF525_SupprimeeDeLaListe_TicketInverseAvecSesLignesEtReglements()
        {
            using (var s = new SessionDeVente("Vente_ReglementMonnaie,vente_debit_gestion") { Nettoyage = Retrait })
            using (var proprietaire = new Form())
            {
                using (var fenetre = ArticleScanne(s, proprietaire))
                {
                    Saisir(fenetre.ControlRecherche, "G*ES");
                    Assert.True(SessionDeVente.Attendre(() => fenetre.ListReglement.Items.Count == 1), "règlement posé");
                    Saisir(fenetre.ControlRecherche, "FT");
                    Assert.True(SessionDeVente.Attendre(() => s.Valeur("SELECT count(*) FROM ligvte WHERE no_entvte = 9711") == "1"), "ticket écrit");
                }
                string no = s.Valeur("SELECT no_ligvte FROM ligvte WHERE no_entvte = 9711");
                // « Supprimer » dans la liste des ventes NF525, « Oui » à la question : le ticket inverse porte les lignes et
                // règlements négatifs, le ticket d'origine garde les siens et est marqué annulé.
                using (var liste = new global::Ventes.ListeVentesNF525())
                {
                    liste.Show(proprietaire);
                    var lignes = liste.Controls.OfType<Listes.ListeAvecBouton>().Single();
                    Assert.True(SessionDeVente.Attendre(() => lignes.Items.Count == 1), "ticket listé");
                    lignes.Items[0].Selected = true;
                    var oui = new Timer { Interval = 50 };
                    oui.Tick += (o, e) => { foreach (Form f in Application.OpenForms.OfType<Form>().Where(f => f.GetType().Name.Contains("MessageBox")).ToList()) f.DialogResult = DialogResult.Yes; };
                    oui.Start();
                    using (oui)
                    {
                        lignes.Boutons.Items[2].PerformClick();
                        Assert.True(SessionDeVente.Attendre(() => s.Valeur("SELECT count(*) FROM ligvte WHERE no_entvte = 9711") == "2"), "ticket inverse écrit");
                    }
                }
                Assert.True(SessionDeVente.Attendre(() => s.Valeur("SELECT annulation FROM ligvte WHERE no_ligvte = " + no) == "True"), "ticket annulé");
                Assert.Equal("25|25", s.Valeur("SELECT (SELECT sum(pvt) FROM detvte WHERE no_ligvte = " + no + ") || '|' || (SELECT sum(rg) FROM modreg WHERE no_ligvte = " + no + ")"));
                Assert.Equal("-25|-25", s.Valeur("SELECT (SELECT sum(pvt) FROM detvte WHERE no_ligvte = l.no_ligvte) || '|' || (SELECT sum(rg) FROM modreg WHERE no_ligvte = l.no_ligvte) FROM ligvte AS l WHERE l.no_entvte = 9711 AND l.no_ligvte <> " + no));
            }
        }

        [Fact]
        public void VenteNF525_Annulation_DebitAbandonne()
        {
            using (var s = new SessionDeVente("vente_debit_gestion") { Nettoyage = Retrait })
            using (var proprietaire = new Form())
            using (var fenetre = ArticleScanne(s, proprietaire))
            // F11, « Oui » à la question, droit du poste : le débit est abandonné sans rien écrire, un débit neuf s'ouvre.
            using (SessionDeVente.ToucheAvecOui(fenetre, Keys.F11))
            {
                Assert.True(SessionDeVente.Attendre(() => fenetre.ListDetvte.Items.Count == 0 && fenetre.ControlNDebit.Enabled), "débit neuf");
                Assert.Equal("0", s.Valeur("SELECT count(*) FROM ligvte WHERE no_entvte = 9711"));
            }
        }
    }
}
