/*
 * Handles the customer side of a till sale. It checks voucher and prepaid-card payments and books
 * them on the current debit. It also loads the salesperson, customer, customer family or card in
 * background Traitment jobs, whose completion handlers update InfoVente and the sale window.
 * Loaded cards are sorted by store and expiry, and one is picked either directly or through an
 * AmbiguiteCarte dialog. _NouvelleCarte then resets every sale line's card options, rebuilds the
 * card control list and recomputes MinPoint. Each booked payment redraws the debit, and when
 * non-quarantined lines and payments balance to zero, GestionFT moves the search field to the
 * end-of-transaction value.
 */
#region Using
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using AvSaisie;

using logger;


using TemplateObjet;
using DesignProgress;
using RepCommon;

using RepGestionBase;
using RepGestionSQL;
using RepMetier;

using GestionBase.ClassWrite;
using GestionBase.ClassWrite.StuctureTable;


using GestionVteBis.Cartepaiement;

using GestionVte.Lot.GestionPromo;

using InfosReaders;

using AvControl;
using LoadResources;
using LienSGBDM;
using VBVerrou = AvControl.VBVerrou;
using Pj = LoadResources.LoadPack;
using static norteRo.QueVeuxTu;
using RepClient;
using System.Linq;
using torbeZo;
using IOLicence;
#endregion

namespace Ventes
{
    public partial class OVentes : AvSaisie.Lieur.IOVentes
    {
        #region Methode

        /// <summary>
        /// The checks run in a fixed order: currency (a hard refusal), then "already returned",
        /// then expiry and quarantine. Only a voucher that has not been returned, has not expired
        /// (Date_Validite equal to MinValue means no end date) and is not quarantined gets true.
        /// Every case the cashier accepts anyway goes through _ControleBon, which returns false, so
        /// such a voucher can only be booked later by the authorization callback.
        /// </summary>
        private bool _ControleValiditer(TBon bon, TModReg ModReg)
        {
            if (bon.No_Monnaies != this.InfoVente.No_Monnaies)
            {
                // A currency mismatch cannot be overridden, so no question is asked here.
                MessageBox.Show(_FenetreVente.GetForm(),
                Pj.Translate("Le bon sélectionné n'est pas dans la même monnaie que la journée de ventes. Il est impossible de le sélectionner"),
                Pj.Translate("Bon erroné !"),
                MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            if (bon.N_Retour != 0)
            {
                // The default button is No (Button2), so pressing Enter refuses the voucher. Only
                // a Yes moves on to the right check in _ControleBon.
                DialogResult reponse =
                MessageBox.Show(_FenetreVente.GetForm(),
                Pj.StringFormat("Le bon [{0}] a déjà été retourné à la date du : {1:d}.\nSouhaitez-vous l'accepter quand même ?",
                TemplateObjet.API.FormatString.FormatageCodeBarre(bon.Code.Code), bon.Date_Retour),
                Pj.Translate("Bon périmé !"),
                MessageBoxButtons.YesNo, MessageBoxIcon.Information, MessageBoxDefaultButton.Button2);
                return reponse == DialogResult.Yes && _ControleBon(bon, ModReg);
            }
            else if ((bon.Date_Validite == DateTime.MinValue || bon.Date_Validite >= this.InfoVente.Date_Vte) &&
                bon.Quarantaine != TypeQuarantaine.QUARANTAINE)
            { return true; }
            // This is reached when Date_Validite is before the sale date, or when the voucher is
            // quarantined, so one message covers both cases.
            DialogResult reponse2 =
            MessageBox.Show(_FenetreVente.GetForm(),
            Pj.StringFormat("Le bon [{0}] était valable jusqu'au {1:d} ou a été supprimé.\nSouhaitez-vous l'accepter quand même ?",
            TemplateObjet.API.FormatString.FormatageCodeBarre(bon.Code.Code),bon.Date_Validite),
            Pj.Translate("Bon périmé !"),
            MessageBoxButtons.YesNo, MessageBoxIcon.Information, MessageBoxDefaultButton.Button2);
            return reponse2 == DialogResult.Yes && _ControleBon(bon, ModReg);
        }

        private bool _ControleBon(TBon bon, TModReg ModReg)
        {
            // The login context carries the till, store and sale date for the right request.
            // Nofication is set to true before the request.
            RepGestionBase.Utilitaire.MessageLog.MsgLogin msglog = new RepGestionBase.Utilitaire.MessageLog.MsgLogin();
            msglog.Caisse = this.InfoVente.Caisse;
            msglog.CodeMagasin = this.InfoVente.Code_Magasin;
            msglog.Date = this.InfoVente.Date_Vte;
            msglog.Nofication = true;

            // The arguments after the callback reach _ValideControlBon as parametre[0] = ModReg
            // and parametre[1] = msglog. Swapping them would break that method's casts.
            VBVerrou.Autorisation(CSTRights.CTR_CONTROLE_QUARANTAINE, CSTRights.CTR_CONTROLE_QUARANTAINE_CD,
                                  _FenetreVente.GetForm(), msglog, _ValideControlBon, ModReg, msglog);
            // The false result tells the caller the payment is not added now. Adding happens only
            // if VBVerrou invokes the callback.
            return false;
        }

        /// <summary>
        /// Copies the profile number of the login that granted the right onto the payment before
        /// booking it. The order of the casts must match the argument order given to
        /// VBVerrou.Autorisation.
        /// </summary>
        private void _ValideControlBon(params object[] parametre)
        {
            TModReg ModReg = (TModReg)parametre[0];
            RepGestionBase.Utilitaire.MessageLog.MsgLogin msglog = (RepGestionBase.Utilitaire.MessageLog.MsgLogin)parametre[1];
            ModReg.No_Profil = msglog.No_Profil;
            _TraitementBon((TModReg)parametre[0]);
        }

        /// <summary>
        /// Ties the payment to the current debit through No_LigVte, adds it, and selects it in the
        /// payment list. The focus is placed on the search field before the balance check, because
        /// GestionFT runs only while that field has focus.
        /// </summary>
        private void _TraitementBon(TModReg ModReg)
        {
            ModReg.No_LigVte = _DebitEncours.No_Interne;
            _DebitEncours.ModRegs.Add(ModReg);

            _FenetreVente.ControlRecherche.Focus();
            _FenetreVente.ListReglement.SelectReference = ModReg;
            _FenetreVente.ListReglement.ActiveFocus = false;
            AfficheDebit(_DebitEncours);
            // Sums the PVT of non-quarantined lines minus the Rg of non-quarantined payments.
            // Example: lines of 100 and 50, with the 50 quarantined, and one payment of 100 give a
            // balance of 0. That triggers GestionFT, unless the debit is being modified (EnModif).
            if (_DebitEncours != null && (_DebitEncours.DetVtes.Count != 0 || _DebitEncours.ModRegs.Count != 0))
            {
                decimal reste = 0;
                foreach (TDetVte dt in _DebitEncours.DetVtes)
                    if (dt.Quarantaine != TypeQuarantaine.QUARANTAINE)
                        reste += dt.PVT;

                foreach (TModReg modreg in _DebitEncours.ModRegs)
                    if (modreg.Quarantaine != TypeQuarantaine.QUARANTAINE)
                        reste -= modreg.Rg;

                if (reste == 0 && _FenetreVente.ControlRecherche.Focused && !EnModif)
                    GestionFT();
            }
            // When no card is attached yet, the customer on the voucher becomes the sale's
            // customer. "" and "%nil%" both mean no member.
            if (this.InfoVente.Carte == null &&
                ModReg.BonRetour != null && ModReg.BonRetour.No_Membre != "" &&
                ModReg.BonRetour.No_Membre != "%nil%" )
                ChangeClient(ModReg.BonRetour.No_Membre);
        }

        /// <summary>
        /// A card not yet sold must have a known parameter in _CartePrePayee.DicParam; otherwise a
        /// UEG_Exception is thrown. A sold card is passed with the sale date and store number to
        /// _CartePrePayee.ControlDuMotDePasse instead.
        /// </summary>
        public void AddCarteInterne(RetourCarteInterne CarteInterne)
        {
            if (!CarteInterne.Vendue)
            {
                if (_CartePrePayee.DicParam.ContainsKey(CarteInterne.No_CP_Param))
                {
                    // L'article de la carte (au prix de la carte) est cherché puis ajouté avec la carte
                    // (ArticleCarteInterne) ; la lecture d'un autre produit (TSelectReader, GestionTR, Analyse) n'existe pas ici.
                    ArticleCarteInterne Recherche = new ArticleCarteInterne
                    {
                        no_critmod = _CartePrePayee.DicParam[CarteInterne.No_CP_Param].No_Critmod,
                        carte = new CarteInterneContexte { CarteInterne = CarteInterne, oVentes = this }
                    };
                    // The article is looked up on a Traitment bound to the sale window.
                    // RechercheArticle runs as the job and ArticleTrouve as its completion
                    // handler.
                    Traitment IA = new Traitment();
                    IA.TraitmentProc += Recherche.RechercheArticle;
                    IA.TraitmentComplete += Recherche.ArticleTrouve;
                    IA.BeginExecute(_FenetreVente.GetForm());
                }
                else throw new UEG_Exception(16777363);
            }
            else _CartePrePayee.ControlDuMotDePasse(_FenetreVente.GetForm(), CarteInterne,
                                                      this.InfoVente.Date_Vte, this.InfoVente.No_Magasin);

        }

        /// <summary>
        /// Books a prepaid card as a payment on the current debit, unless the same card already
        /// appears in a non-quarantined payment of that debit. It shares the same after-steps and
        /// balance check as _TraitementBon.
        /// </summary>
        private void _AddReglementCarteInterne(RetourCarteInterne CarteInterne)
        {

            // Quarantined payments are skipped, so a card whose earlier payment was quarantined
            // can be used again.
            foreach (TModReg modreg in _DebitEncours.ModRegs)
            {
                if (modreg.Quarantaine != TypeQuarantaine.QUARANTAINE && modreg.No_CP_Carte == CarteInterne.No_CP_Carte)
                {
                    MessageBox.Show(_FenetreVente.GetForm(),
                        Pj.Translate("La carte pré-payée est déjà utilisé dans ce débit"),
                        Pj.Translate("Carte pré-payée ignorée"),
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
            }
            // Works on a clone, not on InfoVente.ReglementCPP itself, because SetReglement
            // attaches the TReglement to this payment.
            TReglement rg = (TReglement)this.InfoVente.ReglementCPP.Clone();

            TModReg ModReg = new TModReg();
            ModReg.SetReglement(rg);
            ModReg.No_CP_Carte = CarteInterne.No_CP_Carte;
            ModReg.No_LigVte = _DebitEncours.No_Interne;
            ModReg.CP_Carte.No_Cp_Param = CarteInterne.No_CP_Param;
            ModReg.CP_Carte.Valeur = CarteInterne.Valeur;
            ModReg.CP_Carte.CodeBarre.Code = CarteInterne.Code;
            // DicParam is indexed without a check here. The card's No_CP_Param must therefore
            // already be a key, as AddCarteInterne requires.
            ModReg.CP_Carte.SetCp_Param(_CartePrePayee.DicParam[CarteInterne.No_CP_Param]);
            // The amount is capped by both the debit total and the card value. Example: total 30
            // and card 50 gives Rg 30; total 80 and card 50 gives Rg 50.
            if (_TotalDebit <= CarteInterne.Valeur)
                ModReg.Rg = _TotalDebit;
            else
                ModReg.Rg = CarteInterne.Valeur;

            _DebitEncours.ModRegs.Add(ModReg);

            _FenetreVente.ControlRecherche.Focus();
            _FenetreVente.ListReglement.SelectReference = ModReg;
            _FenetreVente.ListReglement.ActiveFocus = false;
            AfficheDebit(_DebitEncours);
            if (_DebitEncours != null && (_DebitEncours.DetVtes.Count != 0 || _DebitEncours.ModRegs.Count != 0))
            {
                decimal reste = 0;
                foreach (TDetVte dt in _DebitEncours.DetVtes)
                    if (dt.Quarantaine != TypeQuarantaine.QUARANTAINE)
                        reste += dt.PVT;

                foreach (TModReg modreg in _DebitEncours.ModRegs)
                    if (modreg.Quarantaine != TypeQuarantaine.QUARANTAINE)
                        reste -= modreg.Rg;

                if (reste == 0 && _FenetreVente.ControlRecherche.Focused && !EnModif)
                    GestionFT();
            }
        }

        /// <summary>
        /// Puts the end-of-transaction value in the search field and selects it. When AutoFT is on
        /// and something has been paid (_TotalReg not zero), it sends a Tab keystroke to the
        /// focused control and waits for it to be processed.
        /// </summary>
        private void GestionFT()
        {
            _FenetreVente.ValeurRecherche = FinTransaction;

            _FenetreVente.ControlRecherche.Focus();
            _FenetreVente.ControlRecherche.SelectAll();
            if (this.InfoVente.OptionsVente.AutoFT && _TotalReg != 0)
                SendKeys.SendWait("{Tab}");
        }

        /// <summary>
        /// The salesperson is read in the background. The code is passed through ContextData, and
        /// the completion handler takes the result from ContextReturnData.
        /// </summary>
        public void ChangeVendeur(string No_Vendeur)
        {
            Traitment DWait = new Traitment();
            DWait.TraitmentProc += Traitment_TraitmentProc_ChangeVendeur;
            DWait.TraitmentComplete += Traitment_TraitmentCompleteChangeVendeur;
            DWait.ContextData = No_Vendeur;
            DWait.BeginExecute(_FenetreVente.GetForm());
        }

        /// <summary>
        /// On error the current salesperson and the HTML information stay as they were.
        /// </summary>
        private void Traitment_TraitmentCompleteChangeVendeur(Traitment Source, Exception Error, ref bool ExceptionHandled)
        {
            if (Error == null)
            {
                this.InfoVente.Vendeur = (LVendeur)Source.ContextReturnData;
                InformationHtml();
            }
        }

        /// <summary>
        /// Hands the job's ContextData to the reader and copies the reader's result back to the
        /// job, so the completion handler finds the LVendeur there.
        /// </summary>
        private void Traitment_TraitmentProc_ChangeVendeur(Traitment Source, ProgressStats Stats)
        {
            SQLDirectReader Reader = new SQLDirectReader(SGBDM.ListeConnexions);
            Reader.ContextData = Source.ContextData;
            Reader.RawTraitement += readChangeVendeur_RawTraitement;
            Reader.Execute(Source);
            Source.ContextReturnData = Reader.ContextReturnData;
        }

        /// <summary>
        /// Builds the LVendeur from the reader, using the code passed in as a string.
        /// </summary>
        private void readChangeVendeur_RawTraitement(SQLDirectReader Reader)
        {
            LVendeur Vendeur = LVendeur.CreateOnVendeur(Reader.ContextData as String, Reader);
            Reader.ContextReturnData = Vendeur;
        }

        /// <summary>
        /// Loads the cards of a customer family and then the accounts and vouchers of the first
        /// card's member. The same completion handler as ChangeClient and ChangeCarte picks the
        /// card.
        /// </summary>
        public void ChangeFamilleClient(string No_FamilleClient)
        {
            Traitment DWait = new Traitment();
            #region Traitement
            DWait.TraitmentProc += delegate(Traitment Source, ProgressStats Stats)
            {
                ContexteMetier TC = new ContexteFrontEnd(Source);

                LCartes Cartes = LCartes.CreateToFamilleClient(No_FamilleClient, TC);

                TC.SQLReader(delegate(SQLDirectReader Reader)
                {
                    // The three-slot array holds [0] the cards, [1] the OComptes and [2] the
                    // OBons. Slots 1 and 2 stay null unless _Compte fills them, and
                    // Traitment_TraitmentCompleteClient reads it in this layout.
                    Reader.ContextReturnData = new object[] { Cartes, null, null };
                    _Compte(Reader);
                    Source.ContextReturnData = Reader.ContextReturnData;
                });
            };
            #endregion
            DWait.TraitmentComplete += Traitment_TraitmentCompleteClient;
            DWait.ContextData = No_FamilleClient;
            DWait.BeginExecute(_FenetreVente.GetForm());
        }

        /// <summary>
        /// Same flow as ChangeFamilleClient, but the cards are loaded by member number.
        /// </summary>
        public void ChangeClient(string No_Membre)
        {
            Traitment DWait = new Traitment();
            #region Traitement
            DWait.TraitmentProc += delegate(Traitment Source, ProgressStats Stats)
                                    {
                                        ContexteMetier TC = new ContexteFrontEnd(Source);

                                        LCartes Cartes = LCartes.CreateOnMembre(No_Membre, TC);

                                        TC.SQLReader(delegate(SQLDirectReader Reader)
                                            {
                                                Reader.ContextReturnData = new object[] { Cartes, null, null };
                                                _Compte(Reader);
                                                Source.ContextReturnData = Reader.ContextReturnData;
                                            });
                                    };
            #endregion
            DWait.TraitmentComplete += Traitment_TraitmentCompleteClient;
            DWait.ContextData = No_Membre;
            DWait.BeginExecute(_FenetreVente.GetForm());
        }

        /// <summary>
        /// Sets InfoVente.OComptes and OBons first, even when no card ends up chosen. It then sorts
        /// the cards into three lists and picks from the first list that is not empty.
        /// </summary>
        private void Traitment_TraitmentCompleteClient(Traitment Source, Exception Error, ref bool ExceptionHandled)
        {
            if (Error == null)
            {
                LCartes Cartes = (LCartes)((object[])Source.ContextReturnData)[0];

                if (((object[])Source.ContextReturnData)[1] != null)
                    this.InfoVente.OComptes = (OComptes)((object[])Source.ContextReturnData)[1];
                else
                    this.InfoVente.OComptes = null;

                if (((object[])Source.ContextReturnData)[2] != null)
                    this.InfoVente.OBons = (OBons)((object[])Source.ContextReturnData)[2];
                else
                    this.InfoVente.OBons = null;

                List<LCarte> Carteadates = new List<LCarte>();
                List<LCarte> Cartevalides = new List<LCarte>();
                List<LCarte> Cartesmag = new List<LCarte>();
                // A card usable in this store goes to Carteadates if it has an end date before the
                // sale date. Otherwise (including MinValue, meaning no end date) it goes to
                // Cartevalides. Cards from other stores go to Cartesmag.
                foreach (LCarte Carte in Cartes)
                {
                    if (Carte.TypeCarte.CarteMagasins.MagasinExist(this.InfoVente.No_Magasin))
                    {
                        if (Carte.Date_Validite < this.InfoVente.Date_Vte && Carte.Date_Validite != DateTime.MinValue)
                            Carteadates.Add(Carte);
                        else
                            Cartevalides.Add(Carte);
                    }
                    else
                        Cartesmag.Add(Carte);
                }
                // The priority is valid cards, then expired ones, then other-store cards. A single
                // card is applied at once, and several open a choice dialog. Example: two valid
                // cards and one expired card open a dialog listing only the two valid cards.
                if (Cartevalides.Count == 1)
                {
                    _NouvelleCarte(Cartevalides[0]);
                    if (this.InfoVente.Carte != null)
                        this.InfoVente.Membre = this.InfoVente.Carte.Membre;
                    InformationHtml();
                    _FenetreVente.ChangementDePhase(PhaseDeVente.Vente);
                }
                else if (Cartevalides.Count > 1)
                {
                    // The dialog is shown owned by the sale window, so the card is applied only
                    // when EventSelect fires with the chosen card. Until then InfoVente.Carte
                    // keeps its previous value.
                    GestionVente.AmbiguiteCarte ambiguiteCarte = new GestionVente.AmbiguiteCarte(Cartevalides, this.InfoVente.Date_Vte);
                    ambiguiteCarte.EventSelect += (sender, e) =>
                        {
                            _NouvelleCarte(e.Parametre);
                            if (this.InfoVente.Carte != null)
                                this.InfoVente.Membre = this.InfoVente.Carte.Membre;
                            InformationHtml();
                            _FenetreVente.ChangementDePhase(PhaseDeVente.Vente);
                        };
                    ambiguiteCarte.ShowOwned(_FenetreVente.GetForm());
                }
                else if (Carteadates.Count == 1)
                {
                    _NouvelleCarte(Carteadates[0]);
                    if (this.InfoVente.Carte != null)
                        this.InfoVente.Membre = this.InfoVente.Carte.Membre;
                    InformationHtml();
                    _FenetreVente.ChangementDePhase(PhaseDeVente.Vente);
                }
                else if (Carteadates.Count > 1)
                {
                    GestionVente.AmbiguiteCarte ambiguiteCarte = new GestionVente.AmbiguiteCarte(Carteadates, this.InfoVente.Date_Vte);
                    ambiguiteCarte.EventSelect += (sender, e) =>
                        {
                            _NouvelleCarte(e.Parametre);
                            if (this.InfoVente.Carte != null)
                                this.InfoVente.Membre = this.InfoVente.Carte.Membre;
                            InformationHtml();
                            _FenetreVente.ChangementDePhase(PhaseDeVente.Vente);
                        };
                    ambiguiteCarte.ShowOwned(_FenetreVente.GetForm());
                }
                else if (Cartesmag.Count == 1)
                {
                    _NouvelleCarte(Cartesmag[0]);
                    if (this.InfoVente.Carte != null)
                        this.InfoVente.Membre = this.InfoVente.Carte.Membre;
                    InformationHtml();
                    _FenetreVente.ChangementDePhase(PhaseDeVente.Vente);
                }
                else if (Cartesmag.Count > 1)
                {
                    GestionVente.AmbiguiteCarte ambiguiteCarte = new GestionVente.AmbiguiteCarte(Cartesmag, this.InfoVente.Date_Vte);
                    ambiguiteCarte.EventSelect += (sender, e) =>
                        {
                            _NouvelleCarte(e.Parametre);
                            if (this.InfoVente.Carte != null)
                                this.InfoVente.Membre = this.InfoVente.Carte.Membre;
                            InformationHtml();
                            _FenetreVente.ChangementDePhase(PhaseDeVente.Vente);
                        };
                    ambiguiteCarte.ShowOwned(_FenetreVente.GetForm());
                }
            }
        }

        /// <summary>
        /// Same flow as ChangeClient, but the cards are loaded by card number.
        /// </summary>
        public void ChangeCarte(string No_Carte)
        {
            Traitment DWait = new Traitment();
            #region Traitement
            DWait.TraitmentProc += delegate(Traitment Source, ProgressStats Stats)
            {
                ContexteMetier TC = new ContexteFrontEnd(Source);

                LCartes Cartes = LCartes.CreateOnCarte(No_Carte, TC);

                TC.SQLReader(delegate(SQLDirectReader Reader)
                {
                    Reader.ContextReturnData = new object[] { Cartes, null, null };
                    _Compte(Reader);
                    Source.ContextReturnData = Reader.ContextReturnData;
                });
            };
            #endregion
            DWait.TraitmentComplete += Traitment_TraitmentCompleteClient;
            DWait.ContextData = No_Carte;
            DWait.BeginExecute(_FenetreVente.GetForm());
        }

        /// <summary>
        /// Fills the accounts and vouchers slots of the result array for the member of the first
        /// card only. Both are read for the sale date, and the vouchers also for the sale currency.
        /// </summary>
        private void _Compte(SQLDirectReader Source)
        {
            LCartes Cartes = (LCartes)((object[])Source.ContextReturnData)[0];

            // Nothing is read when the list is empty, or when the first card or its member was not
            // read successfully. Slots 1 and 2 then stay null.
            if (Cartes.Count > 0 && Cartes[0].ReadOk() && Cartes[0].Membre.ReadOk())
            {
                ((object[])Source.ContextReturnData)[1] = OComptes.CreateToMembre(Cartes[0].Membre.No_Interne,
                                                                                this.InfoVente.Date_Vte, Source);

                ((object[])Source.ContextReturnData)[2] = OBons.CreateToMembre(Cartes[0].Membre.No_Interne,
                                                                    this.InfoVente.Date_Vte, this.InfoVente.No_Monnaies, Source);
            }
        }

        /// <summary>
        /// Attaches a card to the sale, or clears it when the card is null, and recomputes
        /// everything tied to it. Without a current debit nothing changes, not even
        /// InfoVente.Carte.
        /// </summary>
        private void _NouvelleCarte(LCarte Carte)
        {
            if (_DebitEncours == null)
                return;

            // A card that was not read successfully is treated as no card.
            if (Carte != null && !Carte.ReadOk())
                Carte = null;

            this.InfoVente.Carte = Carte;
            // Every line loses its earlier card option, gift amount and gift type, and card
            // bonuses are cancelled. _ListeControleCarte can then apply the new card from a clean
            // state.
            foreach (TDetVte detVte in _DebitEncours.DetVtes)
            {
                detVte.OptionCarte = TDetVte.TOptionCarte.Defaut;
                detVte.MontantCadeaux = 0;
                detVte.TypeMC = -1;
            }
            _DebitEncours.AnnuleBonnusCarte();
            _ListeControleCarte();

            // int.MaxValue means no threshold. It stays there when there is no card, or when the
            // card has neither points thresholds nor amount selectors.
            this.InfoVente.MinPoint = int.MaxValue;
            if (this.InfoVente.Carte != null)
            {
                if (this.InfoVente.Carte.TypeCarte.OptionCarte is TPoint)
                {
                    TPoint option = (TPoint)this.InfoVente.Carte.TypeCarte.OptionCarte;
                    decimal RemiseMin = decimal.MaxValue;
                    // RemiseMin is the smallest value of column 1 across the amount thresholds and
                    // then the percentage thresholds. It is not reset between the two loops.
                    // Example: amounts {500, 200} and percentages {300} give MinPoint 200.
                    if (option.Montant)
                    {
                        for (int index = 0; index < option.ListMontant.Count; index++)
                        {
                            if (RemiseMin > option.ListMontant[index][1])
                                RemiseMin = option.ListMontant[index][1];

                            // MinPoint is compared with RemiseMin before conversion, so
                            // Convert.ToInt32 only ever gets a value no greater than the current
                            // MinPoint and cannot overflow. A fractional value is rounded to the
                            // nearest integer, with ties going to the even one.
                            if (RemiseMin <= this.InfoVente.MinPoint)
                                this.InfoVente.MinPoint = Convert.ToInt32(RemiseMin);
                        }
                    }
                    if (option.Pourcentage)
                    {
                        for (int index = 0; index < option.ListPourcentage.Count; index++)
                        {
                            if (RemiseMin > option.ListPourcentage[index][1])
                                RemiseMin = option.ListPourcentage[index][1];

                            if (RemiseMin <= this.InfoVente.MinPoint)
                                this.InfoVente.MinPoint = Convert.ToInt32(RemiseMin);
                        }
                    }
                }
                // For a trigger card with a gift, each Montant selector can lower MinPoint further
                // below the value found above.
                if (this.InfoVente.Carte.TypeCarte.OptionCarte is TDeclancheur &&
                    ((TDeclancheur)this.InfoVente.Carte.TypeCarte.OptionCarte).Cadeau)
                {
                    foreach (TSelecteur selecteur in this.InfoVente.Carte.TypeCarte.Selecteurs)
                    {
                        if (selecteur.Type == TypeSelecteur.Montant && this.InfoVente.MinPoint > selecteur.Donnee)
                            this.InfoVente.MinPoint = Convert.ToInt32(selecteur.Donnee);
                    }
                }
            }
        }

        /// <summary>
        /// liste de code des articles vendus correspondant au code carte
        /// </summary>
        private void _ListeControleCarte()
        {
            // A card that is missing, or not valid for this store and sale date, only has its
            // bonuses cancelled on the debit. A card without a filter and not a flat-rate loyalty
            // card gets the promotion check and card calculation straight away.
            if (this.InfoVente.Carte != null && this.InfoVente.Carte.IsValide(this.InfoVente.No_Magasin, this.InfoVente.Date_Vte))
            {
                TTypeCarte Typecarte = this.InfoVente.Carte.TypeCarte;
                // The code lookups run only for cards with a filter, or for loyalty cards whose
                // advantage is FORFAIT. The XML filter is loaded only when Filtre is set.
                if (Typecarte.OptionCarte.Filtre ||
                    (this.InfoVente.Carte.TypeCarte.OptionCarte is TFidelite &&
                    ((TFidelite)this.InfoVente.Carte.TypeCarte.OptionCarte).Avantage == Avantage.FORFAIT))
                {
                    ExtractionWindow.FrontEndFilterComponent Filtre = new ExtractionWindow.FrontEndFilterComponent();

                    if (Typecarte.OptionCarte.Filtre)
                        Filtre.XMLFilter = Typecarte.OptionCarte.DonneeFiltre;
                    var listeCrit = "";
                    var listSFam = "";
                    // Only lines still on the default card option and not quarantined are
                    // collected. Model-criterion numbers "" and "%nil%" are skipped.
                    foreach (TDetVte detVte in _DebitEncours.DetVtes)
                    {
                        if (detVte.OptionCarte == TDetVte.TOptionCarte.Defaut
                            && detVte.Quarantaine != TypeQuarantaine.QUARANTAINE)
                        {
                            if (detVte.No_Critmod != "" && detVte.No_Critmod != "%nil%")
                                listeCrit += ", " + detVte.No_Critmod;

                            // A line with no article code ("", null or "%nil%") is matched by its
                            // sub-family instead.
                            if ((detVte.Code == null || detVte.Code == "" || detVte.Code == "%nil%") && detVte.No_Sous_Famille != "%nil%")
                            {
                                listSFam += ", " + detVte.No_Sous_Famille;
                            }
                        }
                    }
                    if (listeCrit.Length > 0)
                    {
                        // Removes the leading ", " added before each item. Example: ", 12, 15"
                        // becomes "12, 15", which is placed inside IN (...).
                        listeCrit = listeCrit.Substring(2);
                        LCarte ListCarte = (LCarte)this.InfoVente.Carte.Clone();
                        string querie = String.Format("SELECT co.code FROM code AS co LEFT JOIN critcode AS cc ON(co.no_code = cc.no_code) LEFT JOIN critmod AS c ON(c.no_critmod = cc.no_critmod) LEFT JOIN modele AS m ON(m.no_modele = c.no_modele) WHERE cc.no_critmod IN ({0})", listeCrit);
                        Filtre.FilterQuery(querie);
                        string Filter = Filtre.SQLFilter;
                        // The filter's SQL condition is appended only when it is not empty, so a
                        // card without a filter queries every code of the listed criteria.
                        if (Filter != "")
                            querie += " AND " + Filter;

                        // Codes de la carte et remises par code (ControleCarteCodes), puis _ListeControleCarte sur
                        // les lignes ; la lecture par les curseurs d'un autre produit (TSelectReader,
                        // VenteApplicable, FilterRemise) n'existe pas ici.
                        ControleCarteCodes Controle = new ControleCarteCodes
                        {
                            querie = querie,
                            listecode = new List<string>(),
                            Carte = ListCarte,
                            listSA = new Dictionary<string, TypeSA>(),
                            no_magasin = this.InfoVente.No_Magasin,
                            listeCritContexte = new ListeCritContexte { listeCrit = listeCrit, oVentes = this }
                        };
                        // Runs in the background. The criterion list and the OVentes instance
                        // travel in listeCritContexte for the completion handler.
                        Traitment DWait = new Traitment();
                        DWait.TraitmentProc += Controle.ChargeCodes;
                        DWait.TraitmentComplete += Controle.CodesCharges;
                        DWait.BeginExecute(_FenetreVente.GetForm());
                    }
                    // Independent of the code lookup above. When both lists are filled, two
                    // background jobs are started, one after the other.
                    if (listSFam.Length > 0)
                    {
                        listSFam = listSFam.Substring(2);
                        string querie = String.Format("SELECT sf.no_sous_famille FROM sous_famille AS sf WHERE sf.no_sous_famille IN ({0})", listSFam);
                        Filtre.FilterQuery(querie);
                        string Filter = Filtre.SQLFilter;
                        if (Filter != "")
                            querie += " AND " + Filter;

                        // Sous-familles de la carte (ControleCarteSousFamilles), puis _ListeControleCarte.
                        ControleCarteSousFamilles Controle = new ControleCarteSousFamilles
                        {
                            querie = querie,
                            listeCritContexte = new ListeCritContexte { listeCrit = listSFam, oVentes = this }
                        };
                        Traitment DWait = new Traitment();
                        DWait.TraitmentProc += Controle.ChargeSousFamilles;
                        DWait.TraitmentComplete += Controle.SousFamillesChargees;
                        DWait.BeginExecute(_FenetreVente.GetForm());
                    }
                }
                else
                {
                    // Promotions are validated before the card calculation.
                    _Promo.ValidePromo();
                    _CalCulCarte();
                }
            }
            else
                _DebitEncours.AnnuleBonnusCarte();
        }
        #endregion
    }
}
