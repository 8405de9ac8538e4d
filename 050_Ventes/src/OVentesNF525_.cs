/*
 * Drives a till sale screen: it adds article and sub-family lines, payments, vouchers and customer
 * cards to the open debit held in _MetierDebit, then refreshes the form reached through
 * _FenetreVente. Most database steps go through SGBDM.Action. The first delegate calls
 * _MetierDebit and stores its result in a captured local, and the second, marked as the graphic
 * finishing step, reads that local to set selection, focus and column and to call AfficheDebit.
 * Card lookups by family, card number or member all end in GestCarte, which picks one card or asks
 * the cashier to choose. Payments are dispatched on their behaviour flags in _TraitementReglement.
 */
using System;
using System.Collections.Generic;
using MelnoBex;
using Listes;
using LoadResources;
using norteRo;
using System.Windows.Forms;
using RepCommon;
using quaveZa;
using evroBex;
using RepClient;
using TemplateObjet.API;
using LectureCodeBarres;
using LienSGBDM;
using DesignProgress;
using System.Diagnostics;
using GestionVte;
using norteRo.Metier.Vente;
using AvSaisie;
using GestionVte.Tactile;
using ProtConcert;
using AvForm;
using QueVeuxTu = norteRo.QueVeuxTu;
using QueVeuxTuTA = LectureCodeBarres.QueVeuxTuTA;
using TAction = norteRo.QueVeuxTu.TAction;
using TypeReglement = RepCommon.ComportementReglement;

namespace Ventes {
    public partial class OVentesNF525 : AvSaisie.Lieur.IOVentesNF525{
        const Int32 PosStock = 7;
        Int32 TotalQte;
        Boolean _FocusGeneDetail;
        Form _Owner;
        IVentesNF525 _FenetreVente;
        internal MetierDebit _MetierDebit;
        decimal _TotalReg;
        decimal _TotalDetVte;
        decimal _TotalDebit;
        decimal _RenduMonnaies;
        VMenuItem _SuppListReglement;
        VMenuItem _SuppListDetvte;
        VMenuItem _ModificationOptionCarte;
        VMenuItem _ModificationDefectueux;
        VMenuItem _SuppClient1;
        VMenuItem _SuppClient2;
        internal PhaseDeVente _PhaseDeVente = PhaseDeVente.Vente;
        Process _ProcessClaviers;
        ToucheTactiles _TactileDeBas;
        Int32 _TailleTactileDeBas;
        ToucheTactiles _TactileDeDroite;
        Int32 _TailleTactileDeDroite;
        Boolean _ControlNouveauDebit;
        /// <summary>
        /// Set only through _VerrouSaisie, together with enabling or disabling the four input
        /// controls.
        /// </summary>
        Boolean _Verrou;
        Boolean _Validation;
        /// <summary>
        /// Cleared when a payment line is added, and set again only when the payment still needs a
        /// cell to be typed in.
        /// </summary>
        Boolean _VerrouFT;
        Boolean _ModifDetail;
        Boolean _PullsRecherche;
        /// <summary>
        /// Asked in AddArticle whether a searched line is a prepaid card; a zero answer stops the
        /// normal line display.
        /// </summary>
        CartePrePayeeFE _CartePrePayee;
        MetierJourneeVente _MetierJourneeVente;

        /// <summary>
        /// Adds one article line through _MetierDebit.AddDetail, then chooses the grid column to
        /// focus from Action and whether the display shows the line or the sale total. It does
        /// nothing when no debit is open.
        /// </summary>
        void AddArticle(Int64? No_Critmod, Int64? No_LibTaille, String Code, TAction Action, Int32 Qte, Decimal? Pv, Object Tag, Int32 Stock, TypeQuarantaine Quarantaine) {
            if (_MetierDebit == null) return;
            MetierDebit.DetVte detvte = null;
            // detvte is filled by the first delegate and read by the second, so the finishing code
            // relies on AddDetail having returned a line.
            SGBDM.Action(_FenetreVente.GetForm(), (c) => {
                detvte = _MetierDebit.AddDetail(c, No_Critmod, No_LibTaille, Code, Action, Qte, Pv);
            }, (t) => { 
                // Finalisation Graphique
                BDetailVente detballe = _FenetreVente.ListDetvte;
                detballe.SelectReference = detvte;
                Boolean scrollAuSuivant = false;
                // Focus is cleared first so that actions missing from the switch leave the grid
                // unfocused and show the single line, because scrollAuSuivant stays false.
                detballe.ActiveFocus = false;
                switch (Action) {
                    case TAction.AddLigneEnVente:
                    case TAction.ListArticleCategorie:
                    case TAction.ListArticleCategorieSS:
                        detballe.ActiveFocus = false;
                        break;
                    case TAction.AddLigneEnVenteSC:
                    case TAction.AddLigneEnVenteCatAstuce:
                    case TAction.AddLigneEnVenteSCAct:
                    case TAction.AddLigneEnVenteCatAstuceAct:
                        detballe.ActiveFocus = false;
                        scrollAuSuivant = true;
                        break;
                    case TAction.AddLigneEnVenteCatAstuceCdExistant:
                    case TAction.AddLigneEnVenteSCCdExistant:
                    case TAction.AddLigneEnVenteCodeBarreEAN128:
                    case TAction.AddLigneEnVenteCatAstuceCdInexistant:
                    case TAction.AddLigneEnVenteSCCodeBarresGtrType2:
                    case TAction.AddLigneEnVenteCatAstuceCodeBarresGtrType2:
                    case TAction.AddLigneEnVenteFamilleInexistante:
                    case TAction.AddLigneEnVenteSCCodeBarresGtrType2Act:
                    case TAction.AddLigneEnVenteCatAstuceCodeBarresGtrType2Act:
                    case TAction.AddLigneEnVenteCatAstucePromo:
                    case TAction.AddLigneEnVenteCatAstucePromoAct:
                    case TAction.AjoutArticleParCarte:
                        // Code-based and promotion additions put the cursor on the discount
                        // column, so the cashier can adjust the markdown straight away.
                        detballe.ColSelect = detballe.RemSolde.PosIndex;
                        detballe.ActiveFocus = true;
                        scrollAuSuivant = true;
                        break;
                    case TAction.AddLigneEnVenteAstuce:
                    case TAction.AddLigneEnVenteAstuceMemeFamille:
                        // These two actions put the cursor on the quantity column instead.
                        detballe.ColSelect = detballe.Qte.PosIndex;
                        detballe.ActiveFocus = true;
                        scrollAuSuivant = true;
                        break;
                }
                GestionVente.MessageDefectueux.Appel(detvte, _FenetreVente.GetForm());

                String Recherchel = "";
                // A Tag comes from a code search. An amount search forces a one-unit line whose
                // unit price is the absolute amount and whose total keeps the sign: Montant -20
                // gives PV 20, QT_Vte 1, PVT -20.
                if (Tag != null) {
                    if (Tag is RechercheCodeMontant) {
                        var r = Tag as RechercheCodeMontant;
                        Recherchel = r.RCode;
                        detvte.PV = Math.Abs(r.Montant);
                        detvte.QT_Vte = 1;
                        detvte.PVT = r.Montant;
                        var sNo_CP_Carte = r.No_CP_Carte.ToString();
                        var sNo_Membre = r.No_Membre.ToString();
                        var sNo_CP_Param = r.No_CP_Param.ToString();
                    } else if (Tag is RechercheCode) {
                        Recherchel = (Tag as RechercheCode).RCode;
                        detvte.QT_Vte = 1;
                        var sNo_CP_Param = (Tag as RechercheCode).No_CP_Param.ToString();
                    }
                    // When Identif returns 0, Alt+A is sent to the form and the method returns
                    // before AfficheDebit and the customer display update.
                    if (_CartePrePayee.Identif(detvte, _FenetreVente.GetForm(), Recherchel, detvte.PVT) == 0) {
                        System.Windows.Forms.SendKeys.Send("%a");
                        return;
                    }
                }

                // A zero price sends the cursor to the unit price column so the cashier types the
                // price in.
                if (detvte.PV == 0) {
                    _FenetreVente.ControlRecherche.Focus();
                    _FenetreVente.ListDetvte.ActiveFocus = true;
                    _FenetreVente.ListDetvte.SelectReference = detvte;
                    _FenetreVente.ListDetvte.ColSelect = _FenetreVente.ListDetvte.PVU.PosIndex;
                }

                AfficheDebit();
                // Plain additions show the added line on the display, while additions that scroll
                // to the next line show the sale total.
                if (!scrollAuSuivant) {
                    _AddAfficheur(detvte);
                    return;
                }
                _AddAfficheurTotal();
            });
        }


        /// <summary>
        /// Adds a sub-family line with quantity 1, then moves the cursor to its quantity column so
        /// the real count can be typed. It does nothing without an open debit.
        /// </summary>
        public void AddSousFamille(Int64? No_Sous_Famille) {
            if (_MetierDebit == null) return;
            MetierDebit.DetVte detvte = null;
            SGBDM.Action(_FenetreVente.GetForm(), (c) => {
                detvte = _MetierDebit.AddDetail(c, No_Sous_Famille, 1);
            }, (t) => {
                // Finalisation Graphique
                _FenetreVente.ControlRecherche.Focus();
                _FenetreVente.ListDetvte.ActiveFocus = true;
                _FenetreVente.ListDetvte.SelectReference = detvte;
                _FenetreVente.ListDetvte.ColSelect = _FenetreVente.ListDetvte.Qte.PosIndex;
                AfficheDebit();
            });
        }

        /// <summary>
        /// Finds the payment mode by its type code; an unknown code is ignored without any message.
        /// </summary>
        public void AddReglement(String Type_Reg, Decimal? Montant = null, Decimal? Pourcentage = null){
            if (_MetierDebit == null) return;
            MetierJourneeVente.Reglement reglement = _MetierJourneeVente.GetReglement(Type_Reg);
            if (reglement != null) _TraitementReglement(reglement, Montant, Pourcentage);
        }

        /// <summary>
        /// Same as the code overload, but finds the payment mode by its number.
        /// </summary>
        public void AddReglement(Int64 No_Reglement, Decimal? Montant = null, Decimal? Pourcentage = null) {
            if (_MetierDebit == null) return;
            MetierJourneeVente.Reglement reglement = _MetierJourneeVente.GetReglement(No_Reglement);
            if (reglement != null) _TraitementReglement(reglement, Montant, Pourcentage);
        }

        void _TraitementReglement(MetierJourneeVente.Reglement Reglement,Decimal? Montant, Decimal? Pourcentage){
            // Only the flag bits kept by this mask choose the branch. The other flags, such as
            // SaisieReference or RAZPourcentage, are tested later inside the default branch.
            switch (Reglement.ComportementReglement & (ComportementReglement)0x78000000) {
                case ComportementReglement.Validation:
                    if (_MetierDebit != null) {
                        // A postcode is needed only when the sale has no member or the member's
                        // postcode is empty; otherwise the debit is closed at once.
                        if (!_MetierDebit.IsMembre() || _MetierDebit.MetierCarteClient.GetMembreCodePostal()=="") {
                            // With the localisation option on and no Online payment on the debit,
                            // a postcode dialog opens. FinDeDebit then runs only if that dialog
                            // returns OK, so a cancelled dialog leaves the sale open.
                            if (ParamVente.OptionVente.Localisation && _MetierDebit.RechercherReg(ComportementReglement.Online) == null) {
                                SaisieCodePostal saisieCodePostal = new SaisieCodePostal();

                                if (ParamVente.OptionVente.ForceSaisieLocalisation) {
                                    saisieCodePostal.activeSaisieForcee();
                                }
                                saisieCodePostal.ApresParentReactive += (sender, e) => {
                                    if (((Form)sender).DialogResult == DialogResult.OK) {
                                        _MetierDebit.SetLigVteCodePostal(((SaisieCodePostal)sender).CP);
                                        FinDeDebit();
                                    }
                                };
                                saisieCodePostal.ShowOwned(_FenetreVente.GetForm());
                            }
                            else {
                                FinDeDebit();
                            }
                        }
                        else {
                            FinDeDebit();
                        }
                    }
                    // The search field is cleared and refocused whichever way validation went,
                    // even while the postcode dialog is still open.
                    _FenetreVente.ControlRecherche.Text = "";
                    _FenetreVente.ControlRecherche.Focus();
                    break;
                case ComportementReglement.SelectionClient:
                    // Selecting a client reuses the F11 key handling instead of opening its own
                    // dialog.
                    ActionKey(Keys.F11); // N°Client
                    break;
                case ComportementReglement.ZoomDecimal:
                    ActionKey(Keys.F9);
                    break;
                default:
                    // Ordinary payments add a payment line through AddModReg. Montant and
                    // Pourcentage may be null, in which case the line still has to be completed in
                    // the grid.
                    MetierDebit.ModReg modreg = null;
                    SGBDM.Action(_FenetreVente.GetForm(), (c) => {
                        modreg = _MetierDebit.AddModReg(Reglement.No_Reglement, Montant, Pourcentage);
                    }, (t) => {
                        // Finalisation Graphique
                        _VerrouFT = false;
                        _FenetreVente.ListReglement.ActiveFocus = false;
                        _FenetreVente.ListReglement.SelectReference = modreg;
                        // The line counts as complete when an amount or a percentage was given,
                        // when the payment resets the percentage, or when it is a credit note. In
                        // those cases only the display is refreshed and the search field gets
                        // focus back.
                        if (Montant != null || Pourcentage != null || (Reglement.ComportementReglement & ComportementReglement.RAZPourcentage) == ComportementReglement.RAZPourcentage || Reglement.TypeReglement == TypeReglement.BONAVOIR) {
                            AfficheDebit();
                            _FenetreVente.ControlRecherche.Text = "";
                            _FenetreVente.ControlRecherche.Focus();
                        }
                        else {
                            AfficheDebit();
                            _VerrouFT = true;
                            // Payments that need a reference, a text, an amount, an automatic
                            // search, or that are meal vouchers or card payments open on the data
                            // column; all others open on the amount column.
                            if ((Reglement.ComportementReglement & ComportementReglement.SaisieReference) == ComportementReglement.SaisieReference
                                || Reglement.TypeReglement == TypeReglement.TICKETRESTO
                                || Reglement.TypeReglement == TypeReglement.CARTEINTER
                                || (Reglement.ComportementReglement & ComportementReglement.SaisieTexte) == ComportementReglement.SaisieTexte
                                || (Reglement.ComportementReglement & ComportementReglement.SaisieMontant) == ComportementReglement.SaisieMontant
                                || (Reglement.ComportementReglement & ComportementReglement.SaisieRechercheAuto) == ComportementReglement.SaisieRechercheAuto
                                ) {
                                _FenetreVente.ListReglement.ColSelect = _FenetreVente.ListReglement.DonneeReg.PosIndex;
                            }
                            else {
                                _FenetreVente.ListReglement.ColSelect = _FenetreVente.ListReglement.Montant.PosIndex;
                            }
                            // Alt+R is sent and the first cell is edited so the cashier can type
                            // the missing value at once.
                            SendKeys.Send("%r");
                            _FenetreVente.ListReglement.EditPremiereCase();
                        }
                    });
                    break;
            }
        }

        /// <summary>
        /// Records the salesperson on the debit, then refreshes the HTML information panel.
        /// </summary>
        public void ChangeVendeur(Int64 No_Vendeur) {
            SGBDM.Action(_FenetreVente.GetForm(), (c) => {
                _MetierDebit.SetVendeur(c, No_Vendeur);
            }, (t) => InformationHtml());
        }

        /// <summary>
        /// Applies a factor to the selected line without going through SGBDM.Action; when no line
        /// is selected nothing happens.
        /// </summary>
        public void ChangeFactorisation(Int32 facteur) {
            BDetailVente Detvte = _FenetreVente.ListDetvte;
            if (Detvte.SelectValide()) {
                var detvte = (MetierDebit.DetVte)Detvte.ChampDeReference;
                detvte.SetFacteur(facteur);
                AfficheDebit();
                _AddAfficheur(detvte);
            }
        }

        /// <summary>
        /// Applies the markdown factor and action to the selected line only, then refreshes the
        /// total and the customer display.
        /// </summary>
        public void ChangeSolde(Int32 facteur,TAction Action) {
            if (_FenetreVente.ListDetvte.SelectValide()){
                MetierDebit.DetVte detvte = (MetierDebit.DetVte)_FenetreVente.ListDetvte.ChampDeReference;
                detvte.SetSolde(facteur,Action);
                AfficheDebit();
                _AddAfficheur(detvte);
            }
        }
        /// <summary>
        /// Locks or unlocks all four input controls together, keeping _Verrou equal to the locked
        /// state.
        /// </summary>
        private void _VerrouSaisie(Boolean Actif){
            _FenetreVente.ControlRecherche.Enabled = !Actif;
            _FenetreVente.ControlNote.Enabled = !Actif;
            _FenetreVente.ListDetvte.Enabled = !Actif;
            _FenetreVente.ListReglement.Enabled = !Actif;
            _Verrou = Actif;
        }

        /// <summary>
        /// Adds a voucher as a payment. A null result means AddBonModReg refused it, and an error
        /// box is shown instead of adding anything.
        /// </summary>
        public void AddBon(Int64 No_Bon){
            MetierDebit.ModReg result = null;
            SGBDM.Action(_FenetreVente.GetForm(), (c) => {
                result = _MetierDebit.AddBonModReg(c, No_Bon);
            }, (t) => {
                // Finalisation Graphique
                if (result == null) {
                    MessageBox.Show(_FenetreVente.GetForm(), "Le bon sélectionné est imcompaible avec les paramétres de ventes (Une monnaies différente ...). Il est impossible de le sélectionner".Translate(), "Bon erroné !".Translate(), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                _ControleValiditer(result);
                AfficheDebit();
                _FenetreVente.ControlRecherche.Focus();
            });
        }

        /// <summary>
        /// Asks for confirmation when a voucher was already returned or has expired or been
        /// deleted. The default button is No, and No removes the payment line and stops before any
        /// client change.
        /// </summary>
        void _ControleValiditer(MetierDebit.ModReg ModReg){
            var mb = ModReg.GetMetierRegBon();
            // A non-zero return number is checked first, so an already returned voucher gets the
            // returned message even when it has also expired.
            if (mb.GetBonNRetour() != 0){
                if (MessageBox.Show(_FenetreVente.GetForm(),LoadPack.StringFormat("Le bon [{0}] a déjà été retourné à la date du : {1:d}.\nSouhaitez-vous l'accepter quand même ?",FormatString.FormatageCodeBarre(mb.GetBonCode()),mb.GetBonDateRetour()),LoadPack.Translate("Bon périmé !"),MessageBoxButtons.YesNo,MessageBoxIcon.Asterisk,MessageBoxDefaultButton.Button2) == DialogResult.No){
                    ModReg.Remove();
                    return;
                }
            }
            else if (((mb.GetBonDateValidite() != null) && (mb.GetBonDateValidite() < _MetierJourneeVente.GetEntVteDateVte())) ||  mb.GetBonQuarantaine()== TypeQuarantaine.Supprime){
                if (MessageBox.Show(_FenetreVente.GetForm(),LoadPack.StringFormat("Le bon [{0}] était valable jusqu'au {1:d} ou a été supprimé.\nSouhaitez-vous l'accepter quand même ?",FormatString.FormatageCodeBarre(mb.GetBonCode()),mb.GetBonDateValidite()),LoadPack.Translate("Bon périmé !"),MessageBoxButtons.YesNo,MessageBoxIcon.Asterisk,MessageBoxDefaultButton.Button2) == DialogResult.No){
                    ModReg.Remove();
                    return;
                }
            }
            // When no card is on the debit yet, the voucher's member is loaded as the client; a
            // null member number makes ChangeClient return at once.
            if (!_MetierDebit.IsCarte()){
                ChangeClient(ModReg.GetMetierRegBon().GetBonNoMembre());
            }
        }

        public  void AddCarteInterne(QueVeuxTu.RetourCarteInterne CarteInterne) {
        }

        void _AddReglementCarteInterne(QueVeuxTu.RetourCarteInterne CarteInterne){
        }
        /// <summary>
        /// Loads the cards of a customer family, then lets GestCarte pick one.
        /// </summary>
        public void ChangeFamilleClient(Int64 No_FamilleClient) {
            List<torbeZo.MetierCarteClient> cartes = null;
            SGBDM.Action(_FenetreVente.GetForm(), (c) => {
                cartes = _MetierDebit.LoadFromCarteClient(c, No_FamilleClient);
            }, (t) => {
                GestCarte(cartes);
            });
        }

        /// <summary>
        /// Loads cards by card number, passing the family and member arguments as null.
        /// </summary>
        public void ChangeCarte(Int64 No_Carte) {
            List<torbeZo.MetierCarteClient> cartes = null;
            SGBDM.Action(_FenetreVente.GetForm(), (c) => {
                cartes = _MetierDebit.LoadFromCarteClient(c, null, null, No_Carte);
            }, (t) => {
                GestCarte(cartes);
            });
        }

        /// <summary>
        /// Loads cards by member number; a null number leaves the debit unchanged.
        /// </summary>
        public void ChangeClient(Int64? No_Membre){
            if (No_Membre == null) return;
            List<torbeZo.MetierCarteClient> cartes = null;
            SGBDM.Action(_FenetreVente.GetForm(), (c) => {
                cartes = _MetierDebit.LoadFromCarteClient(c, null, No_Membre);
            }, (t) => {
                GestCarte(cartes);
            });
        }

        /// <summary>
        /// TriDesCarte splits the cards into three groups, tried in order, and only the first
        /// non-empty group is used. One card is applied directly and several open a choice dialog.
        /// Example: the first group is empty and the commercial group has 2 cards, so the dialog
        /// lists those 2. When all groups are empty nothing happens.
        /// </summary>
        void GestCarte(List<torbeZo.MetierCarteClient> Cartes) {
            List<torbeZo.MetierCarteClient> cartesee = null;
            List<torbeZo.MetierCarteClient> cartesCommercial = null;
            List<torbeZo.MetierCarteClient> cartesQueDetails = null;
            _MetierDebit.TriDesCarte(Cartes, out cartesee, out cartesCommercial, out cartesQueDetails);
            // Each path that applies a card also refreshes the information panel and switches the
            // window back to the sale phase, whether the card is picked directly or from a dialog.
            if (cartesee.Count == 1) {
                _NouvelleCarte((torbeZo.MetierCarteClient)cartesee[0]);
                InformationHtml();
                _FenetreVente.ChangementDePhase(PhaseDeVente.Vente);
            }
            else if (cartesee.Count > 1) {
                GestionVente.AmbiguiteCarteNF525 ambiguiteCarteee = new GestionVente.AmbiguiteCarteNF525(cartesee, _MetierJourneeVente);
                ambiguiteCarteee.EventSelect += (sender, e) => {
                    _NouvelleCarte(e.Parametre);
                    InformationHtml();
                    _FenetreVente.ChangementDePhase(PhaseDeVente.Vente);
                };
                ambiguiteCarteee.ShowOwned(_FenetreVente.GetForm());
            }
            else if (cartesCommercial.Count == 1) {
                _NouvelleCarte((torbeZo.MetierCarteClient)cartesCommercial[0]);
                InformationHtml();
                _FenetreVente.ChangementDePhase(PhaseDeVente.Vente);
            }
            else if (cartesCommercial.Count > 1) {
                GestionVente.AmbiguiteCarteNF525 ambiguiteCarteCommercial = new GestionVente.AmbiguiteCarteNF525(cartesCommercial, _MetierJourneeVente);
                ambiguiteCarteCommercial.EventSelect += (sender, e) => {
                    _NouvelleCarte(e.Parametre);
                    InformationHtml();
                    _FenetreVente.ChangementDePhase(PhaseDeVente.Vente);
                };
                ambiguiteCarteCommercial.ShowOwned(_FenetreVente.GetForm());
            }
            else if (cartesQueDetails.Count == 1) {
                _NouvelleCarte((torbeZo.MetierCarteClient)cartesQueDetails[0]);
                InformationHtml();
                _FenetreVente.ChangementDePhase(PhaseDeVente.Vente);
            }
            else if (cartesQueDetails.Count > 1) {
                GestionVente.AmbiguiteCarteNF525 ambiguiteCarteQueDetails = new GestionVente.AmbiguiteCarteNF525(cartesQueDetails, _MetierJourneeVente);
                ambiguiteCarteQueDetails.EventSelect += (sender, e) => {
                    _NouvelleCarte(e.Parametre);
                    InformationHtml();
                    _FenetreVente.ChangementDePhase(PhaseDeVente.Vente);
                };
                ambiguiteCarteQueDetails.ShowOwned(_FenetreVente.GetForm());
            }
        }

        /// <summary>
        /// Attaches the chosen card to the open debit; without a debit the card is dropped.
        /// </summary>
        void _NouvelleCarte(torbeZo.MetierCarteClient MetierCarteClient){
            if (_MetierDebit == null) return;
            _MetierDebit.AddCarte(MetierCarteClient);
        }
        /// <summary>
        /// Builds a code search for the current store. When a line is selected, its metric system
        /// and size are passed as search context, and the percentage p100 defaults to 0. The result
        /// comes back through _ApresRechercheCode.
        /// </summary>
        public void Add(String Recherche, Control control, Decimal p100=0M){
            QueVeuxTuTA queVeuxTu = new QueVeuxTuTA();
            queVeuxTu.No_Magasin = _MetierJourneeVente.GetEntVteNoMagasin();
            // Codes des cartes prépayées reconnus par leur code de reconnaissance (PluginCodeCarteInterne), comme OVentes.
            queVeuxTu.ParamsPlug.AddRange(_MetierJourneeVente.ReturnParamPlug());
            if (_FenetreVente.ListDetvte.SelectValide()) {
                var detvte = (MetierDebit.DetVte)_FenetreVente.ListDetvte.ChampDeReference;
                queVeuxTu.SystemeMetrique = detvte.SystemeMetrique;
                queVeuxTu.Taille = detvte.TailleEnVente;
            }
            // Pending keystrokes are handled before the search starts, so typed characters do not
            // reach the search after it begins.
            SendKeys.Flush();
            queVeuxTu.P100 = p100;
            queVeuxTu.Rechercher(control, _ApresRechercheCode, Recherche);
        }
        /// <summary>
        /// Handles a code that matches no article. With the refusal option on, a hotspot message is
        /// shown on the search field. Otherwise an unknown-type article with no model or size ids
        /// and the typed code is sent to the Add overload that takes a RetourArticle.
        /// </summary>
        private void _CodeBarresInexistant(QueVeuxTu queVeuxTu) {
            if (ParamVente.OptionVente.RefuserLesArticleInexistant) {
                new VCtrlHotSpot(_FenetreVente.ControlRecherche, 150994986);
            } else {
                var Retour = new QueVeuxTu.RetourArticle();
                Retour.TypeInformation = QueVeuxTu.TypeInformation.Inconnu;
                Retour.Action = queVeuxTu.Action;
                Retour.No_CritMod = null;
                Retour.No_LibTaille = null;
                Retour.Code = queVeuxTu.ChampRecherche;
                Add(Retour);
            }
        }
    }
}
