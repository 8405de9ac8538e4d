using System;
using System.Linq;
using System.Windows.Forms;
using LienSGBDM;
using TemplateObjet.ParamsControl;
using Xunit;

namespace Magasin.Tests.Ventes
{
    /// <summary>
    /// Écran de vente OVentes tel que StandardVentes le mène : la journée chargée (entête, magasin,
    /// monnaie, taxe, règlements spéciaux dont la fin de transaction), l'écran ouvert, un débit neuf
    /// commencé par le caissier imposé, un article scanné ; le débit est réglé puis écrit, ou annulé.
    /// </summary>
    public class OVentesTests
    {
        private const string Retrait =
            "DELETE FROM modreg WHERE no_ligvte IN (SELECT no_ligvte FROM ligvte WHERE no_entvte IN (SELECT no_entvte FROM entvte WHERE no_magasin = 1 AND date_vte = CURRENT_DATE));" +
            "DELETE FROM detvte WHERE no_ligvte IN (SELECT no_ligvte FROM ligvte WHERE no_entvte IN (SELECT no_entvte FROM entvte WHERE no_magasin = 1 AND date_vte = CURRENT_DATE));" +
            "DELETE FROM ligvte WHERE no_entvte IN (SELECT no_entvte FROM entvte WHERE no_magasin = 1 AND date_vte = CURRENT_DATE); DELETE FROM entvte WHERE no_magasin = 1 AND date_vte = CURRENT_DATE; DELETE FROM vendeur WHERE no_vendeur IN (9603, 9604);" +
            "DELETE FROM magasin WHERE no_magasin = 1; DELETE FROM pays WHERE no_pays = 96; DELETE FROM monnaies WHERE no_monnaies = 96; DELETE FROM societe WHERE no_societe = 96;" +
            "DELETE FROM groupe_taxe WHERE no_groupe_taxe = 96; DELETE FROM reglement WHERE no_reglement IN (9601, 9602, 9603);" +
            "DELETE FROM code WHERE no_code = 9601; DELETE FROM critcode WHERE no_code = 9601; DELETE FROM critmod WHERE no_critmod = 9601; DELETE FROM modele WHERE no_modele = 9601;" +
            "DELETE FROM article WHERE no_article = 9601; DELETE FROM libtaille WHERE no_libtaille = 9601; DELETE FROM lignelogapplicatif WHERE message LIKE '%3000000000017%';";
        private const string Journee = Retrait +
            "INSERT INTO monnaies (no_monnaies, nom, symbole, quarantaine) VALUES (96, 'Euro', 'EUR', 0);" +
            "INSERT INTO societe (no_societe, nom, ordrecheque, quarantaine) VALUES (96, 'Maison', 'Maison', 0);" +
            "INSERT INTO pays (no_pays, pays, province) VALUES (96, 'France', '');" +
            "INSERT INTO magasin (no_magasin, nom, adresse1, adresse2, adresse3, code_postal, ville, tel1, fax, mail1, web1, t_symbole, t_nomsociete, no_monnaies, no_pays, no_societe, quarantaine, code_magasin) " +
            "VALUES (1, 'Arras', '', '', '', '62000', 'ARRAS', '', '', '', '', 'EUR', 'Maison', 96, 96, 96, 0, 1);" +
            "INSERT INTO groupe_taxe (no_groupe_taxe, libelle) VALUES (96, 'Normal');" +
            "INSERT INTO vendeur (no_vendeur, code_vendeur, nom, prenom, quarantaine) VALUES (9603, 31, 'Morel', 'Zoé', 0);" +
            "INSERT INTO reglement (no_reglement, type_reg, libelle, libellecourt, flag, no_monnaies, quarantaine) VALUES (9601, 'es', 'Espèces', 'Esp', 2097152, 96, 0), (9602, 'ft', 'Fin', 'Fin', 168820736, 96, 0);" +
            "INSERT INTO modele (no_modele, code_modele, libelle, no_groupe_taxe, quarantaine) VALUES (9601, 'PULL', 'Pull', 96, 0);" +
            "INSERT INTO critmod (no_critmod, no_modele, libelle, quarantaine) VALUES (9601, 9601, 'Pull bleu', 0);" +
            "INSERT INTO libtaille (no_libtaille, libelle, ordre) VALUES (9601, 'M', 1);" +
            "INSERT INTO code (no_code, code, type) VALUES (9601, '3000000000017', 0); INSERT INTO critcode (no_code, no_critmod, no_libtaille) VALUES (9601, 9601, 9601);" +
            "INSERT INTO article (no_article, no_critmod, no_libtaille, no_magasin, pva, stock) VALUES (9601, 9601, 9601, 1, 25, 5);" +
            "INSERT INTO entvte (no_entvte, date_vte, caisse, no_magasin, cloture, findejournee, quarantaine) VALUES (9611, CURRENT_DATE, 0, 1, false, false, 0);";

        /// <summary>La fenêtre principale du front end, son menu fait des entrées que la licence et les droits de la session permettent.</summary>
        private static global::FrontEnd.FenetrePrincipale MenuDuPoste()
        {
            var licence = global::IOLicence.IOLicence.CreateLicenceFromString("<licence id='t' magasins='1'></licence>");
            return new global::FrontEnd.FenetrePrincipale(new PlugIns.PluginManager(typeof(global::Ventes.OVentes).Assembly)
                .GetEntriesByType(typeof(PlugIns.PluginEntry), licence, SGBDM.Replicateur.CurrentRights));
        }

        /// <summary>La journée chargée, l'écran ouvert et un débit neuf commencé par le caissier imposé.</summary>
        private static global::Ventes.StandardVentes VenteCommencee(SessionDeVente s, global::FrontEnd.FenetrePrincipale proprietaire)
        {
            var fenetre = EcranOuvert(s, proprietaire);
            // Débit neuf (numéro vide + Tab), caissier imposé : la vente commence, le clavier à la recherche.
            SessionDeVente.Frappe(fenetre, Keys.Tab);
            Assert.True(SessionDeVente.Attendre(() => fenetre.ListDetvte.SaisieBox && fenetre.ControlRecherche.Focused && !fenetre.ControlNDebit.Enabled), "vente commencée");
            return fenetre;
        }

        /// <summary>La journée chargée et l'écran ouvert par le menu, en attente d'un numéro de débit.</summary>
        private static global::Ventes.StandardVentes EcranOuvert(SessionDeVente s, global::FrontEnd.FenetrePrincipale proprietaire, bool AutoCaissier = true)
        {
            s.Sql(Journee);
            // Comme le front end : les types nommés par leur assemblage d'origine (« Ventes.StandardVentes,Ventes »).
            AppDomain.CurrentDomain.AssemblyResolve += (o, e) => new System.Reflection.AssemblyName(e.Name).Name == "Ventes" ? typeof(global::Ventes.OVentes).Assembly : null;
            // Les options de la vente viennent des réglages du poste.
            s.Poste("ParamsVenteTaxeVenteDefaut", "96", "ParamsVenteAutoCaissier", AutoCaissier ? "true" : "false", "ParamsVenteNo_Caissier", "9603");
            var poigneeProprietaire = proprietaire.Handle;
            // Le menu « Ventes | Vendre » ouvre AutoVente : la journée du jour de la caisse est reprise et l'écran de
            // vente s'ouvre dessus.
            Menu ventes = ((Menu)proprietaire.MenuPrincipal).MenuItems.Cast<MenuItem>().Single(m => m.Text == "&Ventes");
            MenuItem vendre = ventes.MenuItems.Cast<MenuItem>().Single(m => m.Text == "&Vendre");
            vendre.PerformClick();
            global::Ventes.StandardVentes fenetre = null;
            Assert.True(SessionDeVente.Attendre(() => (fenetre = Application.OpenForms.OfType<global::Ventes.StandardVentes>().FirstOrDefault()) != null));
            // L'écran est prêt quand son premier débit est ouvert (ses lignes montrées), le numéro de débit attendu.
            Assert.True(SessionDeVente.Attendre(() => fenetre.ListDetvte.ClassWrites != null && fenetre.ControlNDebit.Enabled && fenetre.ControlNDebit.Focused));
            return fenetre;
        }

        /// <summary>La vente commencée, le code lu dans la recherche + Tab : la ligne de l'article paraît, au prix de l'article, le caissier en vendeur.</summary>
        private static global::Ventes.StandardVentes ArticleScanne(SessionDeVente s, global::FrontEnd.FenetrePrincipale proprietaire)
        {
            var fenetre = VenteCommencee(s, proprietaire);
            Assert.Equal(0, fenetre.ListDetvte.Items.Count);
            SessionDeVente.Tape(fenetre, "3000000000017");
            Assert.True(SessionDeVente.Attendre(() => fenetre.ListDetvte.Items.Count == 1), "ligne scannée");
            var ligne = fenetre.ListDetvte.ClassWrites.OfType<global::GestionBase.ClassWrite.TDetVte>().Single();
            Assert.Equal(25m, ligne.PV);
            Assert.Equal("9603", ligne.No_Vendeur);
            return fenetre;
        }

        /// <summary>Le débit en cours réglé en espèces (« G* » + type) puis clos par le code de fin de transaction : le ticket est écrit.</summary>
        private static void RegleEtValide(SessionDeVente s, global::Ventes.StandardVentes fenetre, int tickets, decimal montant = 25m)
        {
            // « G* » + type de règlement : le règlement en espèces du reste dû paraît.
            fenetre.ValeurRecherche = "G*ES";
            SessionDeVente.Tab(fenetre.ControlRecherche);
            Assert.True(SessionDeVente.Attendre(() => fenetre.ListReglement.Items.Count == 1), "règlement posé");
            var reglement = fenetre.ListReglement.ClassWrites.OfType<global::GestionBase.ClassWrite.TModReg>().Single();
            Assert.Equal("9601", reglement.No_Reglement);
            Assert.Equal(montant, reglement.Rg);
            // Le montant proposé, en saisie, est gardé par Tab : le clavier revient à la recherche.
            Assert.True(SessionDeVente.Attendre(() => ((Control)fenetre.ListReglement.ControlSaisies[fenetre.Montant.TypeSaisie]).ContainsFocus), "montant en saisie");
            SessionDeVente.Frappe(fenetre, Keys.Tab);
            Assert.True(SessionDeVente.Attendre(() => fenetre.ControlRecherche.ContainsFocus), "clavier à la recherche");
            // Le code de fin de transaction (type_reg du règlement « Validation ») clôt le débit : le ticket est écrit.
            SessionDeVente.Tape(fenetre, "FT");
            Assert.True(SessionDeVente.Attendre(() => s.Valeur("SELECT count(*) FROM ligvte WHERE no_entvte = 9611") == tickets.ToString()), "ticket écrit");
        }

        [Fact]
        public void Reglement_PuisFinDeTransaction_TicketEcrit()
        {
            using (var s = new SessionDeVente("BrowseVente.Edit,BrowseVente.Lecture,WVente_Reglement_Controle,WVente_Espece_Controle") { Nettoyage = Retrait })
            using (var imprimante = new Magasin.Tests.Ports.Peripherique<Stubs.Devices.ImprimanteEscPos>("vente", c => new Stubs.Devices.ImprimanteEscPos(c)))
            using (new TicketSur(imprimante))
            using (var proprietaire = MenuDuPoste())
            using (var fenetre = ArticleScanne(s, proprietaire))
            {
                RegleEtValide(s, fenetre, 1);
                Assert.Equal("25|25", s.Valeur("SELECT (SELECT sum(pvt) FROM detvte d JOIN ligvte l USING (no_ligvte) WHERE l.no_entvte = 9611) || '|' || (SELECT sum(rg) FROM modreg m JOIN ligvte l USING (no_ligvte) WHERE l.no_entvte = 9611)"));
                // Règlement comptant : date_dif 0001-01-01 (lue ainsi par ZCaisse), jamais NULL.
                Assert.Equal("0001-01-01", s.Valeur("SELECT string_agg(COALESCE(m.date_dif::date::text, 'NULL'), ',') FROM modreg m JOIN ligvte l USING (no_ligvte) WHERE l.no_entvte = 9611"));
                // L'écran revient à la saisie du numéro de débit : un débit neuf commence et un second ticket est écrit.
                Assert.True(SessionDeVente.Attendre(() => fenetre.ListDetvte.Items.Count == 0 && fenetre.ControlNDebit.Focused && !fenetre.ListDetvte.SaisieBox), "écran rendu pour le débit suivant");
                SessionDeVente.Frappe(fenetre, Keys.Tab);
                Assert.True(SessionDeVente.Attendre(() => fenetre.ListDetvte.SaisieBox && fenetre.ControlRecherche.Focused), "second débit commencé");
                // Un code numérique qui n'est pas un EAN13 : rien n'est ajouté, aucune boîte, le clavier reste à la recherche.
                var boites = new System.Collections.Generic.List<string>();
                using (SessionDeVente.Reponses(DialogResult.OK, boites.Add))
                {
                    SessionDeVente.Tape(fenetre, "12345");
                    Assert.True(SessionDeVente.Attendre(() => boites.Count > 0 || fenetre.ControlRecherche.Enabled && fenetre.ControlRecherche.Focused), "clavier rendu à la recherche");
                }
                Assert.Empty(boites);
                Assert.Equal(0, fenetre.ListDetvte.Items.Count);
                SessionDeVente.Tape(fenetre, "3000000000017");
                Assert.True(SessionDeVente.Attendre(() => fenetre.ListDetvte.Items.Count == 1), "ligne du second débit");
                RegleEtValide(s, fenetre, 2);
                // Chaque ticket a reçu son numéro du service, croissant, et porte son caissier.
                Assert.Equal("2|2", s.Valeur("SELECT count(DISTINCT n_debit) || '|' || count(*) FILTER (WHERE no_vendeur = 9603) FROM ligvte WHERE no_entvte = 9611"));
                Assert.Equal("1", s.Valeur("SELECT count(*) FROM ligvte a JOIN ligvte b ON b.no_entvte = a.no_entvte AND b.no_ligvte > a.no_ligvte AND b.n_debit > a.n_debit WHERE a.no_entvte = 9611"));
                // Chacun est imprimé sous son numéro relu et le code de son caissier.
                foreach (string n in s.Valeur("SELECT string_agg(n_debit::text, ',' ORDER BY no_ligvte) FROM ligvte WHERE no_entvte = 9611").Split(','))
                {
                    string entete = "V31M1C0D" + RepCommon.ProcedureFormatage.PCode(Parametre.CurrentUser.Params, null, long.Parse(n));
                    Assert.True(SessionDeVente.Attendre(() => imprimante.Appareil.Lignes.Any(l => l.Contains(entete))), entete + " : " + string.Join("|", imprimante.Appareil.Lignes));
                }
            }
        }

        [Fact]
        public void CaissierEtMotDePasse_ParLeClavier_VenteCommencee()
        {
            using (var s = new SessionDeVente("BrowseVente.Edit,BrowseVente.Lecture") { Nettoyage = Retrait })
            using (var proprietaire = MenuDuPoste())
            using (var fenetre = EcranOuvert(s, proprietaire, false))
            {
                // Sans caissier imposé ; le caissier 32, son mot de passe 1234 enregistré en md5 (VVendeur.VerifVendeurMdp).
                s.Sql("INSERT INTO vendeur (no_vendeur, code_vendeur, nom, prenom, quarantaine, mdp) VALUES (9604, 32, 'Lenoir', 'Paul', 0, md5('1234'));");
                string erreur = null;
                using (SessionDeVente.Reponses(DialogResult.OK, m => erreur = m))
                {
                    foreach (string mdp in new[] { "4321", "1234" })
                    {
                        // Débit + Tab, le code du caissier cherché (Entrée), Tab au mot de passe, le mot de passe + Tab.
                        SessionDeVente.Frappe(fenetre, Keys.Tab);
                        Assert.True(SessionDeVente.Attendre(() => fenetre.ControlCaissier.ContainsFocus), "caissier");
                        SessionDeVente.Tape(fenetre, "32", Keys.Enter);
                        SessionDeVente.Frappe(fenetre, Keys.Tab);
                        Assert.True(fenetre.ControlMdp.Focused, "mot de passe");
                        SessionDeVente.Tape(fenetre, mdp);
                        // Le faux est refusé : le débit repart à son numéro.
                        if (mdp == "4321")
                            Assert.True(SessionDeVente.Attendre(() => fenetre.ControlNDebit.Focused && !fenetre.ListDetvte.SaisieBox), "mot de passe refusé");
                    }
                    // Le bon commence la vente, sans message : le code tapé ensuite va à la recherche, la ligne au caissier.
                    Assert.True(SessionDeVente.Attendre(() => fenetre.ListDetvte.SaisieBox && fenetre.ControlRecherche.Focused), "vente commencée");
                }
                Assert.Null(erreur);
                SessionDeVente.Tape(fenetre, "3000000000017");
                Assert.True(SessionDeVente.Attendre(() => fenetre.ListDetvte.Items.Count == 1), "ligne scannée");
                Assert.Equal("9604", fenetre.ListDetvte.ClassWrites.OfType<global::GestionBase.ClassWrite.TDetVte>().Single().No_Vendeur);
            }
        }

        [Fact]
        public void LigneRemisee_StatutEtDefectueuxAuClavier_GardesEtEcritsAvecLeTicket()
        {
            using (var s = new SessionDeVente("BrowseVente.Edit,BrowseVente.Lecture,WVente_Reglement_Controle,WVente_Espece_Controle,WVente_AvoirAAvoir_Controle") { Nettoyage = Retrait })
            using (var imprimante = new Magasin.Tests.Ports.Peripherique<Stubs.Devices.ImprimanteEscPos>("statut", c => new Stubs.Devices.ImprimanteEscPos(c)))
            using (new TicketSur(imprimante))
            using (var proprietaire = MenuDuPoste())
            using (var fenetre = ArticleScanne(s, proprietaire))
            {
                // Une seconde ligne ; un clic sur le total de la première, 18.50 puis Tab : la ligne remisée, la saisie passe à son statut, ouverte sur sa valeur.
                var liste = fenetre.ListDetvte;
                fenetre.ValeurRecherche = "3000000000017";
                SessionDeVente.Tab(fenetre.ControlRecherche);
                Assert.True(SessionDeVente.Attendre(() => liste.Items.Count == 2), "seconde ligne");
                var total = liste.Items[0].SubItems[fenetre.PVT.Index].Bounds;
                SessionDeVente.Clic(liste, new System.Drawing.Point(total.X + 5, total.Y + total.Height / 2));
                Assert.True(SessionDeVente.Attendre(() => ((Control)liste.ControlSaisies[fenetre.PVT.TypeSaisie]).ContainsFocus), "total en saisie");
                SessionDeVente.Tape(fenetre, "18.50");
                var statut = (ComboBox)liste.ControlSaisies[fenetre.Statut.TypeSaisie];
                Assert.True(SessionDeVente.Attendre(() => statut.Focused), "statut en saisie");
                Assert.Equal(RepCommon.StatutVte.MarqueUnivers, statut.SelectedItem);
                // Haut puis Tab : le statut précédent est gardé et montré, la saisie passe au défaut, ouverte sur « bon état ».
                SessionDeVente.Frappe(fenetre, Keys.Up, Keys.Tab);
                var defectueux = (ComboBox)liste.ControlSaisies[fenetre.Defectueux.TypeSaisie];
                Assert.True(SessionDeVente.Attendre(() => defectueux.Focused), "défaut en saisie");
                Assert.Equal(RepCommon.CarteDefaut.BonEtat, defectueux.SelectedItem);
                Assert.Equal(RepCommon.StatutVte.MarqueSOL3.ToString(), liste.Items[0].SubItems[fenetre.Statut.Index].Text);
                // Bas puis Entrée : la ligne défectueuse, son motif demandé, tapé puis validé (Tab, Tab : « Valider », Entrée).
                var ligne = liste.ClassWrites.OfType<global::GestionBase.ClassWrite.TDetVte>().First();
                using (var motif = new Timer { Interval = 50 })
                {
                    motif.Tick += (o, e) =>
                    {
                        var demande = Application.OpenForms.OfType<global::Ventes.GestionVente.MessageDefectueux>().FirstOrDefault(f => f.ContainsFocus);
                        if (demande == null) return;
                        motif.Stop();
                        SessionDeVente.Frappe(demande, Keys.T, Keys.A, Keys.C, Keys.H, Keys.E, Keys.Tab, Keys.Tab, Keys.Enter);
                    };
                    motif.Start();
                    SessionDeVente.Frappe(fenetre, Keys.Down, Keys.Enter);
                    Assert.True(SessionDeVente.Attendre(() => ligne.MessageDefectueux == "tache"), "motif saisi");
                }
                Assert.Equal(RepCommon.CarteDefaut.Defectueux.ToString(), liste.Items[0].SubItems[fenetre.Defectueux.Index].Text);
                // 10 % de solde sur la seconde ligne : 22.50.
                var solde = liste.Items[1].SubItems[fenetre.RemSolde.Index].Bounds;
                SessionDeVente.Clic(liste, new System.Drawing.Point(solde.X + 5, solde.Y + solde.Height / 2));
                Assert.True(SessionDeVente.Attendre(() => ((Control)liste.ControlSaisies[fenetre.RemSolde.TypeSaisie]).ContainsFocus), "solde en saisie");
                SessionDeVente.Tape(fenetre, "10");
                Assert.True(SessionDeVente.Attendre(() => liste.ClassWrites.OfType<global::GestionBase.ClassWrite.TDetVte>().ElementAt(1).PVT == 22.50m), "ligne soldée");
                // Espèces : 12.50 tapé + Tab, puis le reste proposé + Tab ; le ticket écrit porte montants, statut et défaut.
                var reglements = fenetre.ListReglement;
                Func<bool> montantEnSaisie = () => reglements.ControlSaisies[fenetre.Montant.TypeSaisie] is Control && ((Control)reglements.ControlSaisies[fenetre.Montant.TypeSaisie]).Visible && ((Control)reglements.ControlSaisies[fenetre.Montant.TypeSaisie]).ContainsFocus;
                foreach (string montant in new[] { "12.50", "" })
                {
                    fenetre.ValeurRecherche = "G*ES";
                    SessionDeVente.Tab(fenetre.ControlRecherche);
                    Assert.True(SessionDeVente.Attendre(montantEnSaisie), "montant en saisie");
                    SessionDeVente.Tape(fenetre, montant);
                    Assert.True(SessionDeVente.Attendre(() => !montantEnSaisie()), "montant gardé");
                }
                Assert.Equal(new[] { 12.50m, 28.50m }, reglements.ClassWrites.OfType<global::GestionBase.ClassWrite.TModReg>().Select(r => r.Rg));
                fenetre.ValeurRecherche = "FT";
                SessionDeVente.Tab(fenetre.ControlRecherche);
                Assert.True(SessionDeVente.Attendre(() => s.Valeur("SELECT string_agg(m.rg::numeric(10,2)::text, ',' ORDER BY m.no_modreg) FROM modreg m JOIN ligvte l USING (no_ligvte) WHERE l.no_entvte = 9611") == "12.50,28.50"), "ticket écrit");
                Assert.Equal("18.50|8|true,22.50|9|false", s.Valeur("SELECT string_agg(d.pvt::numeric(10,2) || '|' || d.statutvte || '|' || d.defectueux, ',' ORDER BY d.no_detvte) FROM detvte d JOIN ligvte l USING (no_ligvte) WHERE l.no_entvte = 9611"));
            }
        }

        [Fact]
        public void ReglementCarte_MontantPuisTab_TpePuisFinDeTransaction_TicketEcritEtImprime()
        {
            var option = ProtConcert.OptionTPE.OptionTpe;
            using (var tpe = new Magasin.Tests.Ports.Peripherique<Stubs.Devices.TpeConcert>("tpe-vente", c => new Stubs.Devices.TpeConcert(c)))
            using (var s = new SessionDeVente("BrowseVente.Edit,BrowseVente.Lecture,WVente_Reglement_Controle,WVente_Espece_Controle") { Nettoyage = Retrait })
            using (var imprimante = new Magasin.Tests.Ports.Peripherique<Stubs.Devices.ImprimanteEscPos>("vente-tpe", c => new Stubs.Devices.ImprimanteEscPos(c)))
            using (new TicketSur(imprimante))
            using (var proprietaire = MenuDuPoste())
            using (var fenetre = ArticleScanne(s, proprietaire))
            try
            {
                // La carte bancaire passe par le TPE du poste (comportement TPEActif), actif sur le port du stand-in.
                s.Sql("INSERT INTO reglement (no_reglement, type_reg, libelle, libellecourt, flag, no_monnaies, quarantaine) VALUES (9603, 'cb', 'Carte bancaire', 'CB', " + (int)RepCommon.ComportementReglement.TPEActif + ", 96, 0);");
                ProtConcert.OptionTPE.OptionTpe = new ProtConcert.OptionTPE { Actif = true, TpePort = new global::Port.TOptionFichier { Chemin = tpe.Paire.CotePoste } };
                fenetre.ValeurRecherche = "G*CB";
                SessionDeVente.Tab(fenetre.ControlRecherche);
                Assert.True(SessionDeVente.Attendre(() => fenetre.ListReglement.Items.Count == 1), "règlement posé");
                // L'éditeur du montant proposé garde le focus : 1525 tapé puis Tab part au TPE, qui le refuse.
                var liste = fenetre.ListReglement;
                Func<bool> montantEnSaisie = () => liste.ControlSaisies[fenetre.Montant.TypeSaisie] is Control && ((Control)liste.ControlSaisies[fenetre.Montant.TypeSaisie]).Visible && ((Control)liste.ControlSaisies[fenetre.Montant.TypeSaisie]).ContainsFocus;
                Assert.True(SessionDeVente.Attendre(montantEnSaisie), "montant en saisie");
                SessionDeVente.Frappe(fenetre, Keys.D1, Keys.D5, Keys.D2, Keys.D5, Keys.Tab);
                // Le refus reste à l'écran, qui a le clavier : Échap le ferme et rend le focus à la liste des règlements.
                ProtConcert.CommunicationTpe refus = null;
                Assert.True(SessionDeVente.Attendre(() => (refus = Application.OpenForms.OfType<ProtConcert.CommunicationTpe>().FirstOrDefault(f => f.Controls["Message"].Text == "Transaction refusée")) != null), "refus montré");
                SessionDeVente.Frappe(refus, Keys.Escape);
                Assert.True(refus.IsDisposed && liste.Focused, "refus fermé");
                // Le montant cliqué se saisit de nouveau : effacé, 10 puis Tab part au TPE.
                var cellule = liste.Items[0].SubItems[fenetre.Montant.Index].Bounds;
                SessionDeVente.Clic(liste, new System.Drawing.Point(cellule.X + 5, cellule.Y + cellule.Height / 2));
                Assert.True(SessionDeVente.Attendre(montantEnSaisie), "montant en saisie");
                SessionDeVente.Frappe(fenetre, new[] { Keys.End }.Concat(Enumerable.Repeat(Keys.Back, 8)).Concat(new[] { Keys.D1, Keys.D0, Keys.Tab }).ToArray());
                Assert.True(SessionDeVente.Attendre(() => tpe.Appareil.Demandes.Count > 1), "demande reçue par le TPE");
                Assert.Equal("00152500|00001000", string.Join("|", tpe.Appareil.Demandes.Select(d => d.Substring(2, 8))));
                // Sa réponse verrouille la ligne.
                var reglement = liste.ClassWrites.OfType<global::GestionBase.ClassWrite.TModReg>().Single();
                Assert.True(SessionDeVente.Attendre(() => reglement.VerrouTPE), "règlement verrouillé par le TPE");
                // Un second règlement, en espèces : sa ligne (le reste, 15) paraît, le montant en saisie sur elle ; 5 tapé + Tab va à elle.
                fenetre.ValeurRecherche = "G*ES";
                SessionDeVente.Tab(fenetre.ControlRecherche);
                Assert.True(SessionDeVente.Attendre(() => liste.Items.Count == 2 && montantEnSaisie()), "montant du second règlement en saisie");
                var especes = liste.ClassWrites.OfType<global::GestionBase.ClassWrite.TModReg>().Single(r => r != reglement);
                Assert.Equal(1, liste.Selected);
                SessionDeVente.Frappe(fenetre, Keys.D5, Keys.Tab);
                Assert.True(SessionDeVente.Attendre(() => especes.Rg == 5m), "montant tapé sur le second règlement");
                // Un troisième, du reste (10), puis FT : le ticket est écrit et imprimé.
                fenetre.ValeurRecherche = "G*ES";
                SessionDeVente.Tab(fenetre.ControlRecherche);
                Assert.True(SessionDeVente.Attendre(() => liste.Items.Count == 3 && liste.Selected == 2 && montantEnSaisie()), "troisième règlement en saisie");
                fenetre.ValeurRecherche = "FT";
                SessionDeVente.Tab(fenetre.ControlRecherche);
                Assert.True(SessionDeVente.Attendre(() => s.Valeur("SELECT string_agg(m.no_reglement || ':' || m.rg::numeric(10,2), ',' ORDER BY m.no_reglement, m.rg) FROM modreg m JOIN ligvte l USING (no_ligvte) WHERE l.no_entvte = 9611") == "9601:5.00,9601:10.00,9603:10.00"), "ticket écrit");
                Assert.True(SessionDeVente.Attendre(() => imprimante.Appareil.Coupes > 0), string.Join("|", imprimante.Appareil.Lignes));
                Assert.Contains(imprimante.Appareil.Lignes, l => l.Contains("Cb ") && l.Contains("10,00"));
            }
            finally
            {
                ProtConcert.OptionTPE.OptionTpe = option;
            }
        }

        [Fact]
        public void Vendre_PosteSansTaxe_ErreurMontree()
        {
            using (var s = new SessionDeVente("BrowseVente.Edit,BrowseVente.Lecture") { Nettoyage = Retrait })
            using (var proprietaire = MenuDuPoste())
            {
                // Le poste sans taxe par défaut : l'écran de vente, construit à la fin de la lecture de la journée, refuse ; « Vendre » le dit.
                s.Sql(Journee);
                s.Poste();
                string message = null;
                using (SessionDeVente.Reponses(DialogResult.OK, m => message = m))
                {
                    var poigneeProprietaire = proprietaire.Handle;
                    Menu ventes = ((Menu)proprietaire.MenuPrincipal).MenuItems.Cast<MenuItem>().Single(m => m.Text == "&Ventes");
                    ventes.MenuItems.Cast<MenuItem>().Single(m => m.Text == "&Vendre").PerformClick();
                    Assert.True(SessionDeVente.Attendre(() => message != null), "erreur montrée");
                }
                Assert.Contains("la taxe par défaut", message);
                Assert.Empty(Application.OpenForms.OfType<global::Ventes.StandardVentes>());
            }
        }

        [Fact]
        public void DebitEnAttente_F9_ReprisDeLaListe_RegleEcritEtImprime()
        {
            using (var s = new SessionDeVente("BrowseVente.Edit,BrowseVente.Lecture,WVente_Reglement_Controle,WVente_Espece_Controle,MiseEnAttenteProfilManager") { Nettoyage = Retrait })
            using (var imprimante = new Magasin.Tests.Ports.Peripherique<Stubs.Devices.ImprimanteEscPos>("attente", c => new Stubs.Devices.ImprimanteEscPos(c)))
            using (new TicketSur(imprimante))
            using (var proprietaire = MenuDuPoste())
            using (var fenetre = ArticleScanne(s, proprietaire))
            {
                // F9 : le débit est écrit en attente, l'écran repart sur un débit neuf (les messages qui suivent sont fermés).
                using (SessionDeVente.ToucheAvecOui(fenetre, Keys.F9))
                {
                    Assert.True(SessionDeVente.Attendre(() => s.Valeur("SELECT count(*) FROM ligvte WHERE no_entvte = 9611 AND flag & 1 <> 0") == "1" && fenetre.ListDetvte.Items.Count == 0), "débit en attente");
                    // La liste des débits en attente le reprend ; réglé puis clos, il est écrit hors attente et son ticket imprimé jusqu'à la coupe.
                    fenetre.RechercheParListeDebit.PerformClick();
                    global::Ventes.GestionVente.ListeDebitAttente liste = null;
                    Assert.True(SessionDeVente.Attendre(() => (liste = Application.OpenForms.OfType<global::Ventes.GestionVente.ListeDebitAttente>().FirstOrDefault()) != null), "liste des débits en attente");
                    liste.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single(b => b.Text == "Valider").PerformClick();
                    Assert.True(SessionDeVente.Attendre(() => fenetre.ListDetvte.Items.Count == 1), "débit repris");
                    RegleEtValide(s, fenetre, 1);
                    Assert.True(SessionDeVente.Attendre(() => s.Valeur("SELECT count(*) FROM ligvte WHERE no_entvte = 9611 AND flag & 1 = 0") == "1"), "débit écrit hors attente");
                    Assert.True(SessionDeVente.Attendre(() => imprimante.Appareil.Coupes > 0), string.Join("|", imprimante.Appareil.Lignes));
                    Assert.Contains(imprimante.Appareil.Lignes, l => l.Contains("TOTAL") && l.Contains("25,00"));
                }
            }
        }

        [Fact]
        public void Annulation_DebitAnnuleEtJournalise()
        {
            using (var s = new SessionDeVente("BrowseVente.Edit,BrowseVente.Lecture,AnnulationVenteProfilManager") { Nettoyage = Retrait })
            using (var proprietaire = MenuDuPoste())
            using (var fenetre = ArticleScanne(s, proprietaire))
            // F11, « Oui » à « Voulez-vous réellement annuler le débit ? » : le débit part au journal, l'écran repart à vide.
            using (SessionDeVente.ToucheAvecOui(fenetre, Keys.F11))
            {
                Assert.True(SessionDeVente.Attendre(() => s.Valeur("SELECT count(*) FROM lignelogapplicatif WHERE message LIKE '%3000000000017%'") == "1"), "débit annulé au journal");
                Assert.True(SessionDeVente.Attendre(() => fenetre.ListDetvte.Items.Count == 0), "débit neuf");
                Assert.Equal("0", s.Valeur("SELECT count(*) FROM ligvte WHERE no_entvte = 9611"));
            }
        }

        /// <summary>
        /// La remise en banque de la journée (RemiseBanque) ouverte, le montant remis d'espèces saisi puis validé ; la fiche
        /// se ferme une fois écrite.
        /// </summary>
        private static void RemiseSaisie(decimal Montant)
        {
            global::Ventes.RemiseBanque fiche = null;
            Assert.True(SessionDeVente.Attendre(() => (fiche = Application.OpenForms.OfType<global::Ventes.RemiseBanque>().FirstOrDefault()) != null), "remise en banque ouverte");
            var liste = (global::Browse.Browse)typeof(global::Ventes.GestionVente.RBAvengle).GetField("browse1", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(fiche);
            Assert.True(SessionDeVente.Attendre(() => liste.Items.Count == 1), "règlements remis en banque listés");
            liste.Items[0].data[1].donnee = Montant;
            fiche.Enregistrer();
            Assert.True(SessionDeVente.Attendre(() => fiche.IsDisposed || !fiche.Visible), "remise en banque écrite");
        }

        private const string Especes = "INSERT INTO reglement (no_reglement, type_reg, libelle, flag, remiseaveugle, quarantaine) VALUES (9604, 'rb', 'Espèces remises', 2097152, true, 0);";
        private const string RetraitRemise = Retrait + "DELETE FROM remiseaveugle WHERE no_entvte = 9611; DELETE FROM gestioncaisse WHERE no_entvte = 9611; DELETE FROM reglement WHERE no_reglement = 9604;" +
            "DELETE FROM lignelogapplicatif WHERE no_logapplicatif IN (SELECT no_logapplicatif FROM logapplicatif WHERE no_magasin = 1 AND date = CURRENT_DATE);";

        [Fact]
        public void RemiseEnBanque_CtrlF12_RemiseEcriteJournaliseeEtImprimee()
        {
            var portBande = ImpressionDirect.ParamIDirect.OptionIDirect.PortBand;
            using (var s = new SessionDeVente("BrowseVente.Edit,BrowseVente.Lecture,VENTE_OUTILS_REMISEBANQUE_EDITION") { Nettoyage = RetraitRemise })
            using (var imprimante = new Magasin.Tests.Ports.Peripherique<Stubs.Devices.ImprimanteEscPos>("bande", c => new Stubs.Devices.ImprimanteEscPos(c)))
            using (var proprietaire = MenuDuPoste())
            try
            {
                s.Sql(RetraitRemise + Especes);
                ImpressionDirect.ParamIDirect.OptionIDirect.PortBand = new global::Port.TOptionFichier { Chemin = imprimante.Paire.CotePoste };
                var fenetre = EcranOuvert(s, proprietaire);
                // Ctrl+F12, sans débit en cours : la remise en banque de la journée, 120 remis en espèces.
                using (SessionDeVente.ToucheAvecOui(fenetre, Keys.F12 | Keys.Control))
                    RemiseSaisie(120m);
                Assert.Equal("120|120", s.Valeur("SELECT (SELECT montant FROM remiseaveugle WHERE no_entvte = 9611 AND no_reglement = 9604)::numeric(10,0) || '|' || (SELECT remiseespece FROM gestioncaisse WHERE no_entvte = 9611 AND no_monnaies = 96)::numeric(10,0)"));
                Assert.NotEqual("0", s.Valeur("SELECT count(*) FROM lignelogapplicatif WHERE no_logapplicatif IN (SELECT no_logapplicatif FROM logapplicatif WHERE no_magasin = 1 AND date = CURRENT_DATE)"));
                // Le bordereau de la remise sort sur l'imprimante de la bande.
                Assert.True(SessionDeVente.Attendre(() => imprimante.Appareil.Lignes.Any(l => l.Contains("120,00"))), string.Join("|", imprimante.Appareil.Lignes));
                fenetre.Kill();
            }
            finally
            {
                ImpressionDirect.ParamIDirect.OptionIDirect.PortBand = portBande;
            }
        }

        [Fact]
        public void FinDeJournee_F12_RemiseEnBanquePuisJourneeCloseEtZ()
        {
            using (var s = new SessionDeVente("BrowseVente.Edit,BrowseVente.Lecture,WVente_Reglement_Controle,WVente_Espece_Controle,VENTE_OUTILS_REMISEBANQUE_EDITION") { Nettoyage = RetraitRemise })
            using (var imprimante = new Magasin.Tests.Ports.Peripherique<Stubs.Devices.ImprimanteEscPos>("z", c => new Stubs.Devices.ImprimanteEscPos(c)))
            using (new TicketSur(imprimante))
            using (var proprietaire = MenuDuPoste())
            {
                s.Sql(RetraitRemise + Especes);
                // Fin de journée avec remise en banque et ticket Z (SortieZ, par défaut) sur l'imprimante ticket simulée.
                s.Poste("ParamsVenteGestionRemiseBanque", "true");
                // Un ticket de 25 en espèces dans la journée, l'écran rendu à la saisie du numéro de débit.
                var fenetre = ArticleScanne(s, proprietaire);
                RegleEtValide(s, fenetre, 1);
                Assert.True(SessionDeVente.Attendre(() => fenetre.ControlNDebit.Enabled && !fenetre.ListDetvte.SaisieBox), "écran rendu");
                // F12, « OK » à l'avertissement : la remise en banque, puis la journée close, son Z imprimé et l'écran fermé.
                using (SessionDeVente.ToucheAvecOui(fenetre, Keys.F12, DialogResult.OK))
                    RemiseSaisie(80m);
                Assert.True(SessionDeVente.Attendre(() => s.Valeur("SELECT findejournee FROM entvte WHERE no_entvte = 9611") == "True"), "journée close");
                Assert.Equal("80", s.Valeur("SELECT montant::numeric(10,0) FROM remiseaveugle WHERE no_entvte = 9611"));
                Assert.True(SessionDeVente.Attendre(() => fenetre.IsDisposed), "écran de vente fermé");
                // Le Z de la caisse 0 du jour, après le ticket : la journée close, le ticket, ses espèces et la remise.
                Assert.True(SessionDeVente.Attendre(() => imprimante.Appareil.Lignes.Any(l => l.Contains("Z DE CAISSE")) && imprimante.Appareil.Coupes == 2), string.Join("|", imprimante.Appareil.Lignes));
                var z = imprimante.Appareil.Lignes.SkipWhile(l => !l.Contains("Z DE CAISSE")).Select(l => System.Text.RegularExpressions.Regex.Replace(l.Substring("ticket: ".Length).Trim(), " +", " ")).ToList();
                Assert.Contains(LoadResources.LoadPack.StringFormat("Caisse 0 du {0:d}", DateTime.Today), z);
                Assert.Contains("Journée clôturée", z);
                Assert.Contains("Esp 1 25,00", z);
                Assert.Contains("Espèces encaissées 1 25,00", z);
                Assert.Contains("Remise d'espèces 80,00", z);
                Assert.Contains("Tickets 1", z);
                Assert.Contains("Ventes 1 25,00", z);
            }
        }
    }
}
