/*
 * Drives the NF525 sales screen end to end through its real forms, mouse and keyboard, against a
 * database seeded with one store, one open sales day and one article priced 25. Each test opens a
 * SessionDeVente with the rights it needs and Retrait as cleanup. Most tests then call
 * ArticleScanne, which runs Journee, applies workstation settings, opens the screen from the
 * AutoVenteNF525 launcher, starts a debit and scans the article. The tests then key in payments,
 * line edits or function keys and check the outcome on the form and in the entvte, ligvte, detvte
 * and modreg rows of sales day 9711. UI effects that follow a keystroke are awaited with
 * SessionDeVente.Attendre before the next input.
 */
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
        /// <summary>
        /// Deletes children before parents: payments and detail rows of today's store-1 tickets,
        /// then the tickets and the day header, then the reference rows with fixed 97xx keys.
        /// Prepaid-card code rows are deleted before cp_carte because their subquery reads
        /// cp_carte; in the other order those codes would be left behind. It opens Journee and is
        /// every session's Nettoyage, so each test starts from the same state even after an earlier
        /// run stopped halfway.
        /// </summary>
        private const string Retrait =
            "DELETE FROM modreg WHERE no_ligvte IN (SELECT no_ligvte FROM ligvte WHERE no_entvte IN (SELECT no_entvte FROM entvte WHERE no_magasin = 1 AND date_vte = CURRENT_DATE));" +
            "DELETE FROM detvte WHERE no_ligvte IN (SELECT no_ligvte FROM ligvte WHERE no_entvte IN (SELECT no_entvte FROM entvte WHERE no_magasin = 1 AND date_vte = CURRENT_DATE));" +
            "DELETE FROM ligvte WHERE no_entvte IN (SELECT no_entvte FROM entvte WHERE no_magasin = 1 AND date_vte = CURRENT_DATE); DELETE FROM entvte WHERE no_magasin = 1 AND date_vte = CURRENT_DATE;" +
            "DELETE FROM vendeur WHERE no_vendeur IN (9703, 9704); DELETE FROM magasin WHERE no_magasin = 1; DELETE FROM monnaies WHERE no_monnaies = 97; DELETE FROM societe WHERE no_societe = 97; DELETE FROM pays WHERE no_pays = 97;" +
            "DELETE FROM groupe_taxe WHERE no_groupe_taxe = 97; DELETE FROM reglement WHERE no_reglement IN (9701, 9702, 9704);" +
            "DELETE FROM code WHERE no_code IN (9701, 9702); DELETE FROM critcode WHERE no_code IN (9701, 9702); DELETE FROM critmod WHERE no_critmod = 9701; DELETE FROM modele WHERE no_modele = 9701; DELETE FROM sous_famille WHERE no_sous_famille = 9701;" +
            "DELETE FROM article WHERE no_article = 9701; DELETE FROM libtaille WHERE no_libtaille = 9701;" +
            "DELETE FROM code WHERE no_code IN (SELECT no_code FROM cp_carte WHERE no_cp_param IN (SELECT no_cp_param FROM cp_param WHERE no_critmod = 9702));" +
            "DELETE FROM cp_carte WHERE no_cp_param IN (SELECT no_cp_param FROM cp_param WHERE no_critmod = 9702); DELETE FROM cp_magasin WHERE no_cp_param IN (SELECT no_cp_param FROM cp_param WHERE no_critmod = 9702);" +
            "DELETE FROM cp_param WHERE no_critmod = 9702; DELETE FROM critmod WHERE no_critmod = 9702; DELETE FROM modele WHERE no_modele = 9702; DELETE FROM article WHERE no_article = 9702; DELETE FROM reglement WHERE no_reglement = 9703;";
        /// <summary>
        /// After Retrait, seeds the minimum a sale needs: store 1 with its currency, company and
        /// country; tax group 97, which ParamsVenteTaxeVenteDefaut names later; sellers 9703 and
        /// 9704 with codes 31 and 32; payment types es, ft and cb; article 9701 at 25 with stock 5
        /// behind barcode 3000000000024; and sales day 9711 dated today, neither closed nor ended.
        /// Queries throughout hard-code no_entvte = 9711, so this key must stay in step with them.
        /// </summary>
        private const string Journee = Retrait +
            "INSERT INTO monnaies (no_monnaies, nom, symbole, quarantaine) VALUES (97, 'Euro', 'EUR', 0);" +
            "INSERT INTO societe (no_societe, nom, ordrecheque, quarantaine) VALUES (97, 'Maison', 'Maison', 0);" +
            "INSERT INTO pays (no_pays, pays, province) VALUES (97, 'France', '');" +
            "INSERT INTO magasin (no_magasin, nom, adresse1, adresse2, adresse3, code_postal, tel1, fax, mail1, web1, no_monnaies, no_pays, no_societe, quarantaine, code_magasin, t_nomsociete, t_symbole) VALUES (1, 'Arras', '', '', '', '62000', '', '', '', '', 97, 97, 97, 0, 1, 'Maison', 'EUR');" +
            "INSERT INTO groupe_taxe (no_groupe_taxe, libelle) VALUES (97, 'Normal');" +
            "INSERT INTO vendeur (no_vendeur, code_vendeur, nom, prenom, quarantaine) VALUES (9703, 31, 'Morel', 'Zoé', 0), (9704, 32, 'Lenoir', 'Paul', 0);" +
            "INSERT INTO reglement (no_reglement, type_reg, libelle, flag, no_monnaies, quarantaine) VALUES (9701, 'es', 'Espèces', 2097152, 97, 0), (9702, 'ft', 'Fin', 168820736, 97, 0), (9704, 'cb', 'Carte bancaire', 1572864, 97, 0);" +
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
            // A null value leaves the field's text as it is, so the call only sends Tab;
            // ArticleScanne uses this to accept the proposed debit number.
            if (Valeur != null) Champ.Text = Valeur;
            SessionDeVente.Tab(Champ);
        }

        /// <summary>Le menu « vendre » ouvre l'écran NF525 sur la journée du jour (magasin sans ville : le titre s'en passe), un débit neuf commence, un article est scanné.</summary>
        private static global::Ventes.StandardVentesNF525 ArticleScanne(SessionDeVente s, Form proprietaire, Action Preparer = null)
        {
            // Journee starts with Retrait, so the database is reset before anything else happens.
            s.Sql(Journee);
            // Preparer runs after Journee because Retrait, at Journee's start, would delete rows
            // inserted earlier, such as the prepaid-card article 9702.
            if (Preparer != null) Preparer();
            // Les options de la vente viennent des réglages du poste.
            s.Poste("ParamsVenteTaxeVenteDefaut", "97", "ParamsVenteAutoCaissier", "true", "ParamsVenteNo_Caissier", "9703");
            AvForm.WindowsManager.Manager.MainWindow = proprietaire;
            // Reading Handle makes WinForms create the owner's window before the launcher is shown
            // with it as owner.
            var poigneeProprietaire = proprietaire.Handle;
            // The launcher decides whether the sales screen opens; the test only looks for the
            // result in Application.OpenForms.
            new global::Ventes.AutoVenteNF525().Show(proprietaire);
            global::Ventes.StandardVentesNF525 fenetre = null;
            // The assignment inside the lambda keeps the found form for the steps below;
            // FirstOrDefault yields null until the screen exists.
            Assert.True(SessionDeVente.Attendre(() => (fenetre = Application.OpenForms.OfType<global::Ventes.StandardVentesNF525>().FirstOrDefault()) != null), "écran NF525 ouvert");
            // Waited on because the next step sends Tab to this field.
            Assert.True(SessionDeVente.Attendre(() => fenetre.ControlNDebit.Enabled));
            Saisir(fenetre.ControlNDebit, null);
            // SaisieBox on the line list is taken as the sign that the debit has started and codes
            // can be scanned.
            Assert.True(SessionDeVente.Attendre(() => fenetre.ListDetvte.SaisieBox), "vente commencée");
            Saisir(fenetre.ControlRecherche, "3000000000024");
            // One line, because the barcode resolves through code 9701 and critcode to article
            // 9701.
            Assert.True(SessionDeVente.Attendre(() => fenetre.ListDetvte.Items.Count == 1), "ligne scannée");
            return fenetre;
        }

        /// <summary>
        /// Pays the single line of 25 in cash, ends with FT, then checks the written rows, the
        /// printout, the next debit number, reloading by number and an unknown number.
        /// </summary>
        [Fact]
        public void VenteNF525_ReglementPuisFinDeTransaction_TicketEcritNumeroteImprime()
        {
            // The using blocks are disposed in reverse order, so the TicketSur scope and the
            // screen close before the session and the printer.
            using (var imprimante = new Magasin.Tests.Ports.Peripherique<Stubs.Devices.ImprimanteEscPos>("nf525", c => new Stubs.Devices.ImprimanteEscPos(c)))
            using (var s = new SessionDeVente("Vente_ReglementMonnaie") { Nettoyage = Retrait })
            using (var proprietaire = new Form())
            using (var fenetre = ArticleScanne(s, proprietaire))
            using (new TicketSur(imprimante))
            {
                // Le numéro proposé est celui du service (NUR 1) : compteur 1 << 14, plus le NUR.
                Assert.Equal(16385L, fenetre.ValeurNDebit);
                // G*ES adds a cash payment with no amount typed; the query below shows it took the
                // full 25.
                Saisir(fenetre.ControlRecherche, "G*ES");
                Assert.True(SessionDeVente.Attendre(() => fenetre.ListReglement.Items.Count == 1), "règlement posé");
                Saisir(fenetre.ControlRecherche, "FT");
                // FT ends the transaction; the ligvte count is polled rather than read once, as
                // the write is awaited.
                Assert.True(SessionDeVente.Attendre(() => s.Valeur("SELECT count(*) FROM ligvte WHERE no_entvte = 9711") == "1"), "ticket écrit");
                // Joins line totals, payment totals and the debit number into one string, so a
                // single comparison checks 25 sold, 25 paid and debit 16385.
                Assert.Equal("25|25|16385", s.Valeur("SELECT (SELECT sum(pvt) FROM detvte d JOIN ligvte l USING (no_ligvte) WHERE l.no_entvte = 9711) || '|' || (SELECT sum(rg) FROM modreg m JOIN ligvte l USING (no_ligvte) WHERE l.no_entvte = 9711) || '|' || (SELECT n_debit FROM ligvte WHERE no_entvte = 9711)"));
                // Règlement comptant : date_dif 0001-01-01 (lue ainsi par ZCaisse), jamais NULL.
                Assert.Equal("0001-01-01", s.Valeur("SELECT string_agg(COALESCE(m.date_dif::date::text, 'NULL'), ',') FROM modreg m JOIN ligvte l USING (no_ligvte) WHERE l.no_entvte = 9711"));
                // Le ticket imprimé porte son numéro (NUR 1, compteur 1) et son total ; le débit suivant est le 2.
                Assert.True(SessionDeVente.Attendre(() => imprimante.Appareil.Coupes > 0), "ticket imprimé");
                Assert.Contains(imprimante.Appareil.Lignes, l => l.Contains("D1-000001"));
                Assert.Contains(imprimante.Appareil.Lignes, l => l.Contains("TOTAL") && l.Contains("25,00"));
                // (2 << 14) + 1 = 32768 + 1 = 32769: counter 2, NUR still 1.
                Assert.True(SessionDeVente.Attendre(() => fenetre.ValeurNDebit == (2L << 14) + 1), "débit suivant");
                // Le ticket est repris par son numéro.
                Saisir(fenetre.ControlNDebit, "16385");
                // Typing 16385 then Tab brings the written ticket back with its one line.
                Assert.True(SessionDeVente.Attendre(() => fenetre.ListDetvte.Items.Count == 1), "ticket repris par son numéro");
                // Un numéro qu'aucun ticket du jour ne porte (NUR 2) : rien n'est repris, le champ revient au numéro suivant, sans message.
                string message = null;
                // Any dialog is answered OK and its text captured, so a message would be recorded
                // instead of blocking the run.
                using (SessionDeVente.Reponses(DialogResult.OK, m => message = m))
                {
                    // SelectAll makes the typed digits replace the current number rather than add
                    // to it.
                    fenetre.ControlNDebit.SelectAll();
                    // 16386 = 16384 + 2: counter 1 with NUR 2.
                    SessionDeVente.Frappe(fenetre, Keys.D1, Keys.D6, Keys.D3, Keys.D8, Keys.D6, Keys.Tab);
                    // The wait ends on either outcome, a message or the field reset to 32769, and
                    // the assertions below tell which one happened.
                    Assert.True(SessionDeVente.Attendre(() => message != null || fenetre.ControlNDebit.Text == "32769"), "champ remis au débit suivant");
                }
                Assert.Null(message);
                // The reloaded ticket's single line is still shown: the unknown number did not
                // clear the screen.
                Assert.Equal(1, fenetre.ListDetvte.Items.Count);
            }
        }

        /// <summary>
        /// Edits the first line's total, seller, status and defect flag, discounts the second line,
        /// splits payment between cash and card, and checks what detvte and modreg receive.
        /// </summary>
        [Fact]
        public void VenteNF525_LigneRemisee_StatutEtDefectueuxAuClavier_GardesEtEcritsAvecLeTicket()
        {
            using (var imprimante = new Magasin.Tests.Ports.Peripherique<Stubs.Devices.ImprimanteEscPos>("nf525-statut", c => new Stubs.Devices.ImprimanteEscPos(c)))
            using (var s = new SessionDeVente("Vente_ReglementMonnaie,Vente_ReglementCarteBancaire,INTERNE_Vente_ReglementBonCarteBancaire,Vente_SoldeUnitaire_Saisie") { Nettoyage = Retrait })
            using (var proprietaire = new Form())
            using (var fenetre = ArticleScanne(s, proprietaire))
            using (new TicketSur(imprimante))
            {
                // Une seconde ligne ; un clic sur le total de la première, 18.50 puis Tab : la ligne est remisée, la saisie passe au vendeur, Tab à son statut.
                var liste = fenetre.ListDetvte;
                // Scanning the same barcode again adds a second line rather than raising a
                // quantity, as the count of 2 shows.
                Saisir(fenetre.ControlRecherche, "3000000000024");
                Assert.True(SessionDeVente.Attendre(() => liste.Items.Count == 2), "seconde ligne");
                // Returns a point 5 pixels inside the left edge and halfway down the cell of row i
                // under column c, so the click lands inside that cell.
                Func<int, global::Listes.BColumnHeader, System.Drawing.Point> cellule = (i, c) => { var r = liste.Items[i].SubItems[c.Index].Bounds; return new System.Drawing.Point(r.X + 5, r.Y + r.Height / 2); };
                SessionDeVente.Clic(liste, cellule(0, liste.PVT));
                // Each column's TypeSaisie indexes ControlSaisies to find its editor;
                // ContainsFocus also holds when a child of the editor has the focus.
                Assert.True(SessionDeVente.Attendre(() => ((Control)liste.ControlSaisies[liste.PVT.TypeSaisie]).ContainsFocus), "total en saisie");
                // 18.50 replaces the line's 25 and is the first total later read from detvte.
                SessionDeVente.Tape(fenetre, "18.50");
                Assert.True(SessionDeVente.Attendre(() => ((Control)liste.ControlSaisies[liste.Vendeur.TypeSaisie]).ContainsFocus), "vendeur en saisie");
                // Seller code 32 is seller 9704 in Journee, the no_vendeur the first line is
                // written with.
                SessionDeVente.Tape(fenetre, "32");
                // 32 puis Tab : la ligne prend le vendeur 32, le statut s'ouvre sur sa valeur ; Bas puis Tab, le statut suivant est gardé et montré, la saisie passe au défaut, ouverte sur « bon état ».
                var statut = (ComboBox)liste.ControlSaisies[liste.Statut.TypeSaisie];
                Assert.True(SessionDeVente.Attendre(() => statut.Focused), "statut en saisie");
                // The status editor opens on the line's current value, SOLDE.
                Assert.Equal(RepCommon.StatutVte.SOLDE, statut.SelectedItem);
                // Down selects the next status, DEBUT_SOLDE, and Tab keeps it and opens the defect
                // editor.
                SessionDeVente.Frappe(fenetre, Keys.Down, Keys.Tab);
                var defectueux = (ComboBox)liste.ControlSaisies[liste.Defectueux.TypeSaisie];
                Assert.True(SessionDeVente.Attendre(() => defectueux.Focused), "défaut en saisie");
                Assert.Equal(RepCommon.CarteDefaut.BonEtat, defectueux.SelectedItem);
                // The list cell already shows DEBUT_SOLDE, so the status is on the line before the
                // sale ends.
                Assert.Equal(RepCommon.StatutVte.DEBUT_SOLDE.ToString(), liste.Items[0].SubItems[liste.Statut.Index].Text);
                // Bas puis Entrée : la ligne est défectueuse.
                SessionDeVente.Frappe(fenetre, Keys.Down, Keys.Enter);
                // The underlying item in liste.Liste, not only the displayed cell, must report
                // Defectueux.
                Assert.True(SessionDeVente.Attendre(() => liste.Liste.First().Defectueux), "ligne défectueuse");
                Assert.Equal(RepCommon.CarteDefaut.Defectueux.ToString(), liste.Items[0].SubItems[liste.Defectueux.Index].Text);
                // 10 % de solde sur la seconde ligne : 22.50.
                SessionDeVente.Clic(liste, cellule(1, liste.RemSolde));
                Assert.True(SessionDeVente.Attendre(() => ((Control)liste.ControlSaisies[liste.RemSolde.TypeSaisie]).ContainsFocus), "solde en saisie");
                SessionDeVente.Tape(fenetre, "10");
                // 10 % of 25 is 2.50, leaving 22.50 on the second line.
                Assert.True(SessionDeVente.Attendre(() => liste.Liste.ElementAt(1).PVT == 22.50m), "ligne soldée");
                // Espèces : 12.50 tapé + Tab, puis la carte (TPE inactif) sur le reste proposé + Tab ; le ticket écrit porte montants, statut, défaut et vendeur (celui du caissier sur la seconde ligne).
                var reglements = fenetre.ListReglement;
                // Reused below to know when the payment amount editor has the keyboard.
                Func<bool> montantEnSaisie = () => ((Control)reglements.ControlSaisies[reglements.Montant.TypeSaisie]).ContainsFocus;
                Saisir(fenetre.ControlRecherche, "G*ES");
                Assert.True(SessionDeVente.Attendre(() => reglements.Items.Count == 1 && montantEnSaisie()), "règlement posé");
                // Typed over the proposed amount: 12.50 of the 41.00 due (18.50 + 22.50).
                SessionDeVente.Tape(fenetre, "12.50");
                Assert.True(SessionDeVente.Attendre(() => reglements.Liste[0].Rg == 12.50m), "12.50 gardé");
                Saisir(fenetre.ControlRecherche, "G*CB");
                // The card payment is added, selected at index 1, with its amount editor open on
                // the remainder.
                Assert.True(SessionDeVente.Attendre(() => reglements.Items.Count == 2 && reglements.Selected == 1 && montantEnSaisie()), "reste proposé");
                SessionDeVente.Frappe(fenetre, Keys.Tab);
                // Tab accepts the proposal: 41.00 - 12.50 = 28.50.
                Assert.True(SessionDeVente.Attendre(() => !montantEnSaisie() && reglements.Liste[1].Rg == 28.50m), "reste gardé");
                Saisir(fenetre.ControlRecherche, "FT");
                Assert.True(SessionDeVente.Attendre(() => s.Valeur("SELECT count(*) FROM ligvte WHERE no_entvte = 9711") == "1"), "ticket écrit");
                // numeric(10,2) gives two-decimal text to compare; ordering by no_modreg keeps
                // cash before card.
                Assert.Equal("12.50,28.50", s.Valeur("SELECT string_agg(m.rg::numeric(10,2)::text, ',' ORDER BY m.no_modreg) FROM modreg m JOIN ligvte l USING (no_ligvte) WHERE l.no_entvte = 9711"));
                // Each detail row packs total, statutvte, defect flag and seller: the first line
                // gives 3, true and 9704 from its edits, the second 2, false and cashier 9703;
                // COALESCE turns a missing seller into NULL text.
                Assert.Equal("18.50|3|true|9704,22.50|2|false|9703", s.Valeur("SELECT string_agg(d.pvt::numeric(10,2) || '|' || d.statutvte || '|' || d.defectueux || '|' || COALESCE(d.no_vendeur::text, 'NULL'), ',' ORDER BY d.no_detvte) FROM detvte d JOIN ligvte l USING (no_ligvte) WHERE l.no_entvte = 9711"));
            }
        }

        /// <summary>Débit neuf par les touches seules : le clavier est au débit, Tab commence la vente, un code + Tab ajoute sa ligne.</summary>
        private static void DebitSuivantAuClavier(global::Ventes.StandardVentesNF525 fenetre)
        {
            // Requires an empty line list and the keyboard already on the debit field, as nothing
            // here clicks it.
            Assert.True(SessionDeVente.Attendre(() => fenetre.ListDetvte.Items.Count == 0 && fenetre.ControlNDebit.ContainsFocus), "clavier au débit");
            // Tab with nothing typed accepts the proposed debit number.
            SessionDeVente.Frappe(fenetre, Keys.Tab);
            Assert.True(SessionDeVente.Attendre(() => fenetre.ListDetvte.SaisieBox && fenetre.ControlRecherche.ContainsFocus), "vente commencée");
            // Typed into the focused control, which the wait above showed is the search field.
            SessionDeVente.Tape(fenetre, "3000000000024");
            Assert.True(SessionDeVente.Attendre(() => fenetre.ListDetvte.Items.Count == 1), "ligne ajoutée");
        }

        /// <summary>
        /// After F9, F11 and then FT, checks each time that the keyboard is back on the debit field
        /// and a new debit can be started and scanned with keys only.
        /// </summary>
        [Fact]
        public void VenteNF525_ApresF9F11EtFT_DebitSuivantAuClavier()
        {
            using (var s = new SessionDeVente("vente_debit_enattente_gestion,vente_debit_gestion,Vente_ReglementMonnaie") { Nettoyage = Retrait })
            using (var proprietaire = new Form())
            using (var fenetre = ArticleScanne(s, proprietaire))
            {
                // DebitSuivantAuClavier runs inside the scope ToucheAvecOui returns for F9, and
                // the same for F11 below.
                using (SessionDeVente.ToucheAvecOui(fenetre, Keys.F9))
                    DebitSuivantAuClavier(fenetre);
                using (SessionDeVente.ToucheAvecOui(fenetre, Keys.F11))
                    DebitSuivantAuClavier(fenetre);
                // Espèces : le montant proposé + Tab, puis FT tapé dans la recherche.
                Saisir(fenetre.ControlRecherche, "G*ES");
                Assert.True(SessionDeVente.Attendre(() => fenetre.ListReglement.Items.Count == 1), "règlement posé");
                // Tab accepts the proposed cash amount.
                SessionDeVente.Frappe(fenetre, Keys.Tab);
                Assert.True(SessionDeVente.Attendre(() => fenetre.ControlRecherche.ContainsFocus), "clavier à la recherche");
                // FT is typed into the focused search field, so the helper after it checks that
                // focus returns to the debit field by itself.
                SessionDeVente.Tape(fenetre, "FT");
                DebitSuivantAuClavier(fenetre);
            }
        }

        /// <summary>
        /// Puts the debit on hold with F9, finds it in the held-debit list with its total, takes it
        /// back and checks no ticket was written.
        /// </summary>
        [Fact]
        public void VenteNF525_F9_DebitEnAttentePuisRepris()
        {
            using (var s = new SessionDeVente("vente_debit_enattente_gestion") { Nettoyage = Retrait })
            using (var proprietaire = new Form())
            using (var fenetre = ArticleScanne(s, proprietaire))
            {
                // F9 : le débit est mis en attente, un débit neuf s'ouvre.
                using (SessionDeVente.ToucheAvecOui(fenetre, Keys.F9))
                    Assert.True(SessionDeVente.Attendre(() => fenetre.ListDetvte.Items.Count == 0 && fenetre.ControlNDebit.Enabled), "débit neuf");
                // La liste des débits en attente le montre avec son total ; choisi, il est repris.
                fenetre.RechercheParListeDebit.PerformClick();
                global::Ventes.GestionVente.ListeDebitAttenteNF525 liste = null;
                Assert.True(SessionDeVente.Attendre(() => (liste = Application.OpenForms.OfType<global::Ventes.GestionVente.ListeDebitAttenteNF525>().FirstOrDefault()) != null), "liste des débits en attente");
                // The list form's first control is taken to be its grid; the cast fails if that
                // control order changes.
                var grille = (global::Listes.BListView)liste.Controls[0];
                Assert.True(SessionDeVente.Attendre(() => grille.Items.Count == 1), "débit en attente listé");
                // Column 2 of the held debit holds its total, the 25 of the scanned article.
                Assert.Equal(25m, grille.Items[0].data[2].donnee);
                grille.Selected = 0;
                // Choisir is non-public, so it is invoked by reflection with no arguments;
                // renaming it breaks this at run time.
                typeof(global::Ventes.GestionVente.ListeDebitAttenteNF525).GetMethod("Choisir", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(liste, null);
                Assert.True(SessionDeVente.Attendre(() => fenetre.ListDetvte.Items.Count == 1), "débit repris");
                // Holding and taking back writes no ligvte row for day 9711.
                Assert.Equal("0", s.Valeur("SELECT count(*) FROM ligvte WHERE no_entvte = 9711"));
            }
        }

        /// <summary>
        /// Checks both refusals of the launcher: a day whose end of day is already written, then a
        /// workstation without a default tax.
        /// </summary>
        [Fact]
        public void VenteNF525_FinDeJourneeFaiteOuPosteSansTaxe_EcranRefuseEtDit()
        {
            using (var s = new SessionDeVente { Nettoyage = Retrait })
            using (var proprietaire = new Form())
            {
                // F12 a écrit la fin de journée : « Vendre NF525 » prévient et n'ouvre pas l'écran de vente.
                s.Sql(Journee + "UPDATE entvte SET findejournee = true WHERE no_entvte = 9711;");
                string message = null;
                // One reply scope spans both launch attempts; finally releases it even when an
                // assertion throws.
                IDisposable reponse = SessionDeVente.Reponses(DialogResult.OK, m => message = m);
                try
                {
                    AvForm.WindowsManager.Manager.MainWindow = proprietaire;
                    var poigneeProprietaire = proprietaire.Handle;
                    var lanceur = new global::Ventes.AutoVenteNF525();
                    lanceur.Show(proprietaire);
                    // The launcher may dispose or hide itself; either counts as closed.
                    Assert.True(SessionDeVente.Attendre(() => lanceur.IsDisposed || !lanceur.Visible), "lanceur fermé");
                    Assert.Equal("La fin de journée de cette journée de vente est faite.", message);
                    Assert.Empty(Application.OpenForms.OfType<global::Ventes.StandardVentesNF525>());
                    // Journée ouverte, poste sans taxe par défaut : l'écran refusé le dit.
                    s.Sql("UPDATE entvte SET findejournee = false WHERE no_entvte = 9711;");
                    // No setting is passed here, unlike ArticleScanne, which sets the default tax.
                    s.Poste();
                    lanceur = new global::Ventes.AutoVenteNF525();
                    lanceur.Show(proprietaire);
                    Assert.True(SessionDeVente.Attendre(() => lanceur.IsDisposed || !lanceur.Visible), "lanceur fermé sans taxe");
                    // message keeps the last dialog's text, so this reads the second refusal's
                    // wording.
                    Assert.Contains("la taxe par défaut", message);
                    Assert.Empty(Application.OpenForms.OfType<global::Ventes.StandardVentesNF525>());
                }
                finally
                {
                    reponse.Dispose();
                }
            }
        }

        /// <summary>
        /// Checks the ticket total ListeVentesNF525 shows against a ticket whose detail rows
        /// include one flagged by quarantaine.
        /// </summary>
        [Fact]
        public void ListeVentesNF525_TotalDuTicket()
        {
            using (var s = new SessionDeVente { Nettoyage = Retrait })
            {
                // Le total d'un ticket est celui de ses lignes (hors lignes retirées), ligvte.vente restant celui de la fidélité.
                s.Sql(Journee + "INSERT INTO ligvte (no_ligvte, no_entvte, n_debit, no_vendeur, vente, flag) VALUES (9721, 9711, 16385, 9703, 0, 0);" +
                    "INSERT INTO detvte (no_ligvte, no_article, pvt, qt_vte, quarantaine) VALUES (9721, 9701, 25, 1, 0), (9721, 9701, 99, 1, 1);");
                // The ticket row has vente 0; its details are 25 with quarantaine 0 and 99 with
                // quarantaine 1, so the expected 25 leaves out the second.
                using (var liste = new global::Ventes.ListeVentesNF525())
                {
                    // Single fails unless the form holds exactly one ListeAvecBouton.
                    var grille = liste.Controls.OfType<global::Listes.ListeAvecBouton>().Single();
                    liste.Show();
                    global::Listes.BListViewItem ligne = null;
                    // The row is found by its debit number 16385 in column 2 rather than by
                    // position.
                    Assert.True(SessionDeVente.Attendre(() => (ligne = Enumerable.Range(0, grille.Items.Count).Select(i => grille.Items[i]).FirstOrDefault(l => Convert.ToString(l.data[2].donnee) == "16385")) != null), "ticket listé");
                    // Column 4 holds the total: 25, not 124 (25 + 99) nor ligvte.vente's 0.
                    Assert.Equal(25m, Convert.ToDecimal(ligne.data[4].donnee));
                }
            }
        }

        /// <summary>
        /// Carte prépayée vendue à la caisse NF525 : son code tapé n'est rien en base ; la reconnaissance des cartes
        /// (comportement de lecture de code du plug-in Ventes, sous la licence du service) y voit l'article de la carte
        /// par son code de reconnaissance, la ligne passe sa valeur à un règlement « rgc » négatif qui porte la carte.
        /// Le ticket réglé et écrit, la carte l'est avec lui, sa clé sur le règlement, et la recherche la trouve par son code.
        /// </summary>
        [Fact]
        public void CartePrepayeeVendue_SaisieParSonCode_EcriteAvecLeTicket()
        {
            using (var s = new SessionDeVente("Vente_ReglementMonnaie,Vente_ReglementCartePrePayerCreation,Vente_PrixUnitaire_Modifier", "<licence id='t' magasins='2'/>") { Nettoyage = Retrait })
            using (var proprietaire = new Form())
            using (var fenetre = ArticleScanne(s, proprietaire, () =>
            {
                // Card model 9702 priced 50 and payment 9703 of type rgc, its flag taken from
                // ComportementReglement.BP_CARTE_PPAYER_CREA rather than written as a number.
                s.Sql("INSERT INTO modele (no_modele, code_modele, libelle, no_groupe_taxe, no_sous_famille, unite, tailleenvente, quarantaine) VALUES (9702, 'CARTE', 'Carte cadeau', 97, 9701, 0, 1, 0);" +
                    "INSERT INTO critmod (no_critmod, no_modele, libelle, no_collection, quarantaine) VALUES (9702, 9702, 'Carte 50', 0, 0);" +
                    "INSERT INTO article (no_article, no_critmod, no_libtaille, no_magasin, pva, stock) VALUES (9702, 9702, 9701, 1, 50, 10);" +
                    "INSERT INTO reglement (no_reglement, type_reg, libelle, flag, no_monnaies, quarantaine) VALUES (9703, 'rgc', 'Carte prépayée', " + (int)RepCommon.ComportementReglement.BP_CARTE_PPAYER_CREA + ", 97, 0);");
                // A front-end context is built so the card setting is saved through MetierCPParam
                // rather than by SQL.
                var ctx = new ContexteFrontEnd(new TemplateObjet.ProgressTraitment(null, "test"));
                var param = global::evroBex.MetierCPParam.CreateFromCPParam(ctx);
                param.SetCPParamLibelle("Carte 50");
                param.SetCPParamNoCritMod(9702);
                // With CodePre and the recognition code 27, this format is what the typed code
                // 27000042 is matched against.
                param.OptionCP.FormatCode = "27<id>______<key>";
                param.OptionCP.CodePre = true;
                param.OptionCP.CodeDeReconnaissance = "27";
                // Restricted to store 1, the store the screen sells in.
                param.SetMagasin(new System.Collections.Generic.List<long> { 1 });
                // What this writes is removed later by Retrait through no_critmod = 9702.
                param.Sauvegarde(ctx);
            }))
            {
                Saisir(fenetre.ControlRecherche, "27000042");
                // Two lines, the pull and the card, plus the negative rgc payment that carries the
                // card.
                Assert.True(SessionDeVente.Attendre(() => fenetre.ListDetvte.Items.Count == 2 && fenetre.ListReglement.Items.Count == 1), "carte vendue");
                Saisir(fenetre.ControlRecherche, "G*ES");
                // G*ES adds cash for what remains to pay.
                Assert.True(SessionDeVente.Attendre(() => fenetre.ListReglement.Items.Count == 2), "règlement posé");
                Saisir(fenetre.ControlRecherche, "FT");
                Assert.True(SessionDeVente.Attendre(() => s.Valeur("SELECT count(*) FROM ligvte WHERE no_entvte = 9711") == "1"), "ticket écrit");
                // Joins the code to its card, the card to its payment and the payment to today's
                // ticket; 50.00|-50.00 is the card value and the rgc amount.
                Assert.Equal("50.00|-50.00", s.Valeur("SELECT cp.valeur::numeric(10,2) || '|' || m.rg::numeric(10,2) FROM code AS co JOIN cp_carte AS cp ON (cp.no_code = co.no_code) " +
                    "JOIN modreg AS m ON (m.no_cp_carte = cp.no_cp_carte) JOIN ligvte AS l ON (l.no_ligvte = m.no_ligvte) WHERE co.code = '27000042' AND l.no_entvte = 9711"));
                var recherche = new global::norteRo.QueVeuxTu { No_Magasin = 1 };
                // The search runs outside the screen, on store 1, with the card code prefixed by
                // Y.
                recherche.Rechercher(new ContexteFrontEnd(new TemplateObjet.ProgressTraitment(null, "test")), "Y27000042");
                // Exactly one result, of the internal-card type, with value 50.
                Assert.Equal(50m, Assert.IsType<global::norteRo.QueVeuxTu.RetourCarteInterne>(Assert.Single(recherche.Informations)).Valeur);
            }
        }

        /// <summary>
        /// Sends a refused card amount to the payment terminal, deletes that payment, sends a valid
        /// one, then puts cash on the rest.
        /// </summary>
        [Fact]
        public void VenteNF525_ReglementCarteBancaire_MontantPuisTab_TransactionAuTpe()
        {
            // The static terminal option is saved here and restored in finally, because the test
            // replaces it process-wide.
            var option = ProtConcert.OptionTPE.OptionTpe;
            using (var tpe = new Magasin.Tests.Ports.Peripherique<Stubs.Devices.TpeConcert>("tpe-nf525", c => new Stubs.Devices.TpeConcert(c)))
            using (var s = new SessionDeVente("Vente_ReglementCarteBancaire,Vente_ReglementMonnaie") { Nettoyage = Retrait })
            using (var proprietaire = new Form())
            using (var fenetre = ArticleScanne(s, proprietaire))
            try
            {
                // Le TPE du poste est actif, sur le port du stand-in.
                ProtConcert.OptionTPE.OptionTpe = new ProtConcert.OptionTPE { Actif = true, TpePort = new global::Port.TOptionFichier { Chemin = tpe.Paire.CotePoste } };
                Saisir(fenetre.ControlRecherche, "G*CB");
                Assert.True(SessionDeVente.Attendre(() => fenetre.ListReglement.Items.Count == 1), "règlement posé");
                // Le montant de la carte est tapé dans son éditeur puis Tab : la transaction part au TPE, qui refuse 1525.
                var liste = fenetre.ListReglement;
                // Tested with is first, so the lambda returns false instead of throwing while the
                // editor is not a Control.
                Func<bool> montantEnSaisie = () => liste.ControlSaisies[liste.Montant.TypeSaisie] is Control && ((Control)liste.ControlSaisies[liste.Montant.TypeSaisie]).ContainsFocus;
                Assert.True(SessionDeVente.Attendre(montantEnSaisie), "montant en saisie");
                // 1525 is far above the 25 due.
                SessionDeVente.Frappe(fenetre, Keys.D1, Keys.D5, Keys.D2, Keys.D5, Keys.Tab);
                // Le refus reste à l'écran, qui a le clavier : Entrée le ferme, la liste des règlements reprend le focus,
                // Ctrl+N y supprime la carte ; une nouvelle carte se saisit, 10 tapé + Tab part au TPE.
                ProtConcert.CommunicationTpe refus = null;
                // The refusal is found among open forms by the text of its Message control.
                Assert.True(SessionDeVente.Attendre(() => (refus = Application.OpenForms.OfType<ProtConcert.CommunicationTpe>().FirstOrDefault(f => f.Controls["Message"].Text == "Transaction refusée")) != null), "refus montré");
                SessionDeVente.Frappe(refus, Keys.Enter);
                // Checked once, not awaited: Enter is expected to close the refusal and hand focus
                // back before Frappe returns.
                Assert.True(refus.IsDisposed && liste.Focused, "refus fermé");
                // Ctrl+N deletes the refused card payment, leaving the list empty.
                SessionDeVente.Frappe(fenetre, Keys.Control | Keys.N);
                Assert.Equal(0, liste.Items.Count);
                Saisir(fenetre.ControlRecherche, "G*CB");
                Assert.True(SessionDeVente.Attendre(() => liste.Items.Count == 1 && montantEnSaisie()), "nouvelle carte en saisie");
                SessionDeVente.Frappe(fenetre, Keys.D1, Keys.D0, Keys.Tab);
                // More than one request means the second amount reached the terminal after the
                // refused first.
                Assert.True(SessionDeVente.Attendre(() => tpe.Appareil.Demandes.Count > 1), "demande reçue par le TPE");
                // The eight characters after the first two of each request carry the amount in
                // hundredths, zero-padded: 1525 gives 00152500 and 10 gives 00001000.
                Assert.Equal("00152500|00001000", string.Join("|", tpe.Appareil.Demandes.Select(d => d.Substring(2, 8))));
                // La carte verrouillée par le TPE, les espèces : leur ligne (le reste, 15) paraît, le montant en saisie sur elle ; 5 tapé + Tab va à elle.
                Assert.True(SessionDeVente.Attendre(() => liste.Liste.Count == 1 && liste.Liste[0].IsVerrouTPE), "règlement verrouillé par le TPE");
                Saisir(fenetre.ControlRecherche, "G*ES");
                // The cash line is selected with the remainder proposed: 25 - 10 = 15.
                Assert.True(SessionDeVente.Attendre(() => liste.Items.Count == 2 && liste.Selected == 1 && montantEnSaisie()), "montant des espèces en saisie");
                SessionDeVente.Frappe(fenetre, Keys.D5, Keys.Tab);
                Assert.True(SessionDeVente.Attendre(() => liste.Liste[1].Rg == 5m), "montant tapé sur les espèces");
            }
            finally
            {
                // Restoring the saved option keeps later tests from seeing an active terminal.
                ProtConcert.OptionTPE.OptionTpe = option;
            }
        }

        /// <summary>
        /// Writes a cash ticket, deletes it from the NF525 sales list, and checks the reversal
        /// ticket and the cancelled original.
        /// </summary>
        [Fact]
        public void VenteNF525_SupprimeeDeLaListe_TicketInverseAvecSesLignesEtReglements()
        {
            using (var s = new SessionDeVente("Vente_ReglementMonnaie,vente_debit_gestion") { Nettoyage = Retrait })
            using (var proprietaire = new Form())
            {
                // The screen is disposed by its own using, so the ticket is written and the screen
                // closed before the list opens.
                using (var fenetre = ArticleScanne(s, proprietaire))
                {
                    Saisir(fenetre.ControlRecherche, "G*ES");
                    Assert.True(SessionDeVente.Attendre(() => fenetre.ListReglement.Items.Count == 1), "règlement posé");
                    Saisir(fenetre.ControlRecherche, "FT");
                    Assert.True(SessionDeVente.Attendre(() => s.Valeur("SELECT count(*) FROM ligvte WHERE no_entvte = 9711") == "1"), "ticket écrit");
                }
                // The original's key is read here so later queries can tell it from the reversal.
                string no = s.Valeur("SELECT no_ligvte FROM ligvte WHERE no_entvte = 9711");
                // « Supprimer » dans la liste des ventes NF525, « Oui » à la question : le ticket inverse porte les lignes et
                // règlements négatifs, le ticket d'origine garde les siens et est marqué annulé.
                using (var liste = new global::Ventes.ListeVentesNF525())
                {
                    liste.Show(proprietaire);
                    var lignes = liste.Controls.OfType<Listes.ListeAvecBouton>().Single();
                    Assert.True(SessionDeVente.Attendre(() => lignes.Items.Count == 1), "ticket listé");
                    // Selecting the item aims the delete action at this ticket.
                    lignes.Items[0].Selected = true;
                    using (SessionDeVente.Reponses(DialogResult.Yes))
                    {
                        // Button index 2 of the list is the delete action; the question it asks is
                        // answered Yes.
                        lignes.Boutons.Items[2].PerformClick();
                        // A second ligvte row on day 9711 is the reversal.
                        Assert.True(SessionDeVente.Attendre(() => s.Valeur("SELECT count(*) FROM ligvte WHERE no_entvte = 9711") == "2"), "ticket inverse écrit");
                    }
                }
                Assert.True(SessionDeVente.Attendre(() => s.Valeur("SELECT annulation FROM ligvte WHERE no_ligvte = " + no) == "True"), "ticket annulé");
                Assert.Equal("25|25", s.Valeur("SELECT (SELECT sum(pvt) FROM detvte WHERE no_ligvte = " + no + ") || '|' || (SELECT sum(rg) FROM modreg WHERE no_ligvte = " + no + ")"));
                // Every ligvte row of day 9711 other than the original is the reversal; its sums
                // are the original's negated, -25 and -25.
                Assert.Equal("-25|-25", s.Valeur("SELECT (SELECT sum(pvt) FROM detvte WHERE no_ligvte = l.no_ligvte) || '|' || (SELECT sum(rg) FROM modreg WHERE no_ligvte = l.no_ligvte) FROM ligvte AS l WHERE l.no_entvte = 9711 AND l.no_ligvte <> " + no));
            }
        }

        /// <summary>
        /// Abandons a debit with F11 and checks that nothing is written.
        /// </summary>
        [Fact]
        public void VenteNF525_Annulation_DebitAbandonne()
        {
            using (var s = new SessionDeVente("vente_debit_gestion") { Nettoyage = Retrait })
            using (var proprietaire = new Form())
            using (var fenetre = ArticleScanne(s, proprietaire))
            // F11, « Oui » à la question, droit du poste : le débit est abandonné sans rien écrire, un débit neuf s'ouvre.
            using (SessionDeVente.ToucheAvecOui(fenetre, Keys.F11))
            {
                // An empty line list and an enabled debit field show the abandoned debit was
                // replaced.
                Assert.True(SessionDeVente.Attendre(() => fenetre.ListDetvte.Items.Count == 0 && fenetre.ControlNDebit.Enabled), "débit neuf");
                // No ligvte row: abandoning writes no ticket, not even a cancelled one.
                Assert.Equal("0", s.Valeur("SELECT count(*) FROM ligvte WHERE no_entvte = 9711"));
            }
        }
    }
}
