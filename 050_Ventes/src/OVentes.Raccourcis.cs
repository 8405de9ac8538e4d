/*
 * Maps the sales screen's keyboard shortcuts to actions on the current sale, its customer and its
 * till. ActionKey is the entry point: each shortcut first checks the sale phase (_PhaseDeVente),
 * and some also check _ModificationClient or EnModif, before acting. Many shortcuts open an owned
 * window with ShowOwned and return at once. The result is handled later in that window's
 * ApresParentReactive handler, which writes back into InfoVente, _DebitEncours, the payment list
 * or the search field. The gift and points handlers also create, update or remove the debit's
 * gift-cheque payment line so that it matches the chosen gifts.
 */
using System;
using System.Collections.Generic;

using AvSaisie.Lieur;
using AvForm;
using System.Windows.Forms;

using DesignProgress;
using Listes;
using Ventes.GestionVente;
using GestionVteBis;
using GestionVteBis.Cartepaiement;
using GestionVteBis.Reservation;
using GestionBase.ClassWrite;
using torbeZo;
using RepCommon;
using LoadResources;

namespace Ventes
{
    public partial class OVentes : IOVentes
    {
        #region IFonctionActionKey Membres

        /// <summary>
        /// Returns true only when the key was consumed. A matching key whose guard fails breaks out
        /// of the switch and ends at return false, as does any key not listed. Each case label
        /// matches one exact modifier combination, because Keys values are OR-ed flags, so each
        /// Shift variant is listed separately to behave the same as the plain key.
        /// </summary>
        public bool ActionKey(Keys Key)
        {
            switch (Key)
            {
                #region Alt+A : Aller au code barre
                case Keys.A | Keys.Alt:
                case Keys.A | Keys.Shift | Keys.Alt:
                    // Focusing the barcode search is only meaningful while a sale is being
                    // entered; in any other phase the key is not consumed.
                    if (_PhaseDeVente == PhaseDeVente.Vente)
                    {
                        _FenetreVente.ControlRecherche.Focus();
                        return true;
                    }
                    break;
                #endregion
                #region Ctrl+C : Nouvelle carte
                case Keys.C | Keys.Control:
                case Keys.C | Keys.Shift | Keys.Control:
                    if (_PhaseDeVente == PhaseDeVente.Vente)
                    {
                        // The new-card call runs first, and only then are the member, card,
                        // accounts and vouchers cleared, so the sale carries no customer context.
                        // InformationHtml then redraws the information panel from the cleared
                        // state.
                        ActionModification = true;
                        _NouvelleCarte(null);
                        InfoVente.Membre = null;
                        InfoVente.Carte = null;
                        InfoVente.OComptes = null;
                        InfoVente.OBons = null;

                        InformationHtml();

                        return true;
                    }
                    break;
                #endregion
                #region Ctrl+D : Décision message defectueux
                case Keys.D | Keys.Control:
                case Keys.D | Keys.Control | Keys.Shift:
                    if (_PhaseDeVente == PhaseDeVente.Vente)
                    {
                        // Opens the defect message only for a valid selected line. The key is
                        // still consumed when nothing is selected, so it never reaches other
                        // handlers during a sale.
                        if (_FenetreVente.ListDetvte.SelectValide())
                            MessageDefectueux.Appel((TDetVte)_FenetreVente.ListDetvte.GetChampDeReference(_FenetreVente.ListDetvte.Selected), _FenetreVente.GetForm());
                        return true;
                    }
                    break;
                #endregion
                #region Ctrl+N : Supression reglement
                case Keys.N | Keys.Control:
                case Keys.N | Keys.Shift | Keys.Control:
                    if (_PhaseDeVente == PhaseDeVente.Vente)
                    {
                        SuppressionReglement();
                        return true;
                    }
                    break;
                #endregion
                #region Ctrl+P :
                case Keys.P | Keys.Control:
                case Keys.P | Keys.Shift | Keys.Control:
                    if (_PhaseDeVente == PhaseDeVente.Vente)
                    {
                        if (_FenetreVente.ListDetvte.SelectValide())
                        {
                            // Only a detail line that carries internal card data
                            // (DonneeCarteInterne) can be edited; other lines consume the key and
                            // do nothing.
                            TDetVte detvte; detvte = (TDetVte)_FenetreVente.ListDetvte.GetChampDeReference(_FenetreVente.ListDetvte.Selected);
                            if (detvte.DonneeCarteInterne != null)
                            {
                                VForm Fen = new AddInfoCarte(detvte.DonneeCarteInterne.Option, detvte.DonneeCarteInterne, InfoVente.Date_Vte);
                                // The anonymous handler captures detvte, so the line that gets
                                // updated is the one selected when the key was pressed, even if
                                // the selection changes while the window is open. Only an OK
                                // result replaces the card data and reruns the prepaid-card
                                // validation.
                                Fen.ApresParentReactive += delegate(object sender, EventArgs e)
                                {
                                    AddInfoCarte Drp = (AddInfoCarte)sender; if (Drp.DialogResult == System.Windows.Forms.DialogResult.OK)
                                    {
                                        detvte.DonneeCarteInterne = Drp.Ret;
                                        _CartePrePayee.OnEvValidation(detvte);
                                    }
                                };
                                Fen.ShowOwned(_FenetreVente.GetForm());
                            }
                        }
                        // Returns true whether or not a window was opened, as long as the phase is
                        // Vente.
                        return true;
                    }
                    break;
                #endregion
                #region Alt+R : Aller au reglement
                case Keys.R | Keys.Alt:
                case Keys.R | Keys.Shift | Keys.Alt:
                    if (_PhaseDeVente == PhaseDeVente.Vente)
                    {
                        _FenetreVente.ListReglement.Focus();
                        return true;
                    }
                    break;
                #endregion
                #region Ctrl+S : Supression Det vente
                case Keys.S | Keys.Control:
                case Keys.S | Keys.Shift | Keys.Control:
                    if (_PhaseDeVente == PhaseDeVente.Vente)
                    {
                        SuppressionDetVte();
                        return true;
                    }
                    break;
                #endregion
                #region F10 : Recherche carte fidélité
                case Keys.F10:
                    // F10 is accepted during a sale and also while the customer is being modified.
                    if (_PhaseDeVente == PhaseDeVente.Vente || _ModificationClient)
                    {
                        // During customer modification, the change is refused when _CloneDebit
                        // already holds a card whose ReadOk() is true. The message box is the only
                        // effect, and the key is then not consumed.
                        if (_ModificationClient && _DebitEncours != null && _CloneDebit != null && _CloneDebit.Carte != null && _CloneDebit.Carte.ReadOk())
                        {
                            MessageBox.Show(LoadPack.Translate("Vous n'avez pas l'autorisation de modifier un client ou une carte dans un débit"));
                        }
                        else
                        {
                            // With no card on the sale, or a card type not handled below, nothing
                            // opens but the key is still consumed by the return after the switch.
                            if (InfoVente.Carte != null)
                            {
                                switch (InfoVente.Carte.TypeCarte.OptionCarte.ActionCarte)
                                {
                                    #region Avantage
                                    // Loyalty cards open the gift manager, which is seeded with
                                    // the debit's points, its current gift list and the card's
                                    // cheque setting. Its result is applied in
                                    // GestionCadeaux_ApresParentReactive.
                                    case torbeZo.TypeCarte.Fidelite:
                                        GestionCadeaux Fen = new GestionCadeaux();
                                        Fen.Carte = InfoVente.Carte;
                                        Fen.FPoint = _DebitEncours.FPoint;
                                        Fen.No_Magasin = InfoVente.No_Magasin;
                                        Fen.Avant = _DebitEncours.ListCadeaux;
                                        Fen.EnChequeCadeaux = ((TFidelite)InfoVente.Carte.TypeCarte.OptionCarte).Cheque;
                                        Fen.Symbole = InfoVente.SymboleMonetaire;
                                        Fen.Cadeaux = _DebitEncours.Cadeaux;
                                        // For the Gratuité and Remise advantages the window is
                                        // restricted to gifts only (SeulementCadeaux). Every other
                                        // advantage leaves that property at its default.
                                        switch (((TFidelite)InfoVente.Carte.TypeCarte.OptionCarte).Avantage)
                                        {
                                            case Avantage.Gratuité:
                                            case Avantage.Remise:
                                                Fen.SeulementCadeaux = true;
                                                break;
                                        }
                                        Fen.ApresParentReactive += new EventHandler(GestionCadeaux_ApresParentReactive);
                                        Fen.ShowOwned(_FenetreVente.GetForm());
                                        break;
                                    #endregion
                                    #region Point
                                    case torbeZo.TypeCarte.Point:
                                        Decimal TotalDebit;
                                        Int32 NombreDeLigne = 0;
                                        // The card computation on the debit runs before the total.
                                        // TotalDebit and NombreDeLigne start at zero and are
                                        // filled through ref by CalculTotalCarte; the resulting
                                        // total is what the points window is built with.
                                        _DebitEncours.CalCulCarte(InfoVente.Carte, InfoVente.No_Magasin, InfoVente.Date_Vte, InfoVente.ReglementRF, Parametre.CurrentUser.Params.Comportement.TailleDecimal);
                                        TotalDebit = 0;
                                        _DebitEncours.CalculTotalCarte(ref TotalDebit, ref NombreDeLigne, InfoVente.Carte.TypeCarte, InfoVente.Carte, Parametre.CurrentUser.Params.Comportement.TailleDecimal);
                                        GestionPoint Fenetre = new GestionPoint(TotalDebit, InfoVente.Date_Vte, _DebitEncours);
                                        Fenetre.Carte = InfoVente.Carte;
                                        Fenetre.N_Point = _DebitEncours.N_Point;

                                        Fenetre.No_Magasin = InfoVente.No_Magasin;
                                        Fenetre.Avant = _DebitEncours.ListCadeaux;
                                        Fenetre.EnChequeCadeaux = ((TPoint)InfoVente.Carte.TypeCarte.OptionCarte).Cheque;
                                        // The points window's result is applied in
                                        // GestionPoint_ApresParentReactive, which rebuilds the
                                        // gift-cheque payment from the chosen gifts.
                                        Fenetre.ApresParentReactive += new EventHandler(GestionPoint_ApresParentReactive);
                                        Fenetre.ShowOwned(_FenetreVente.GetForm());
                                        break;
                                    #endregion
                                }
                            }

                            return true;
                        }
                    }
                    break;
                #endregion
                #region Alt+M : Aller aux details vente
                case Keys.M | Keys.Alt:
                case Keys.M | Keys.Alt | Keys.Shift:
                    if (_PhaseDeVente == PhaseDeVente.Vente)
                    {
                        _FenetreVente.ListDetvte.Focus();
                        return true;
                    }
                    break;
                #endregion
                #region Alt+V : Selection vendeur
                case Keys.V | Keys.Alt:
                case Keys.V | Keys.Alt | Keys.Shift:
                    if (_PhaseDeVente == PhaseDeVente.Vente)
                    {
                        // Alt+V opens the seller cell of the selected line. If no line is validly
                        // selected but the list has items, Selected is set to 1 first. With an
                        // empty list the key is not consumed.
                        if (_FenetreVente.ListDetvte.SelectValide())
                        {
                            _SelectVendeur();
                            return true;
                        }
                        else if (_FenetreVente.ListDetvte.Items.Count > 0)
                        {
                            _FenetreVente.ListDetvte.Selected = 1;
                            _SelectVendeur();
                            return true;
                        }
                    }
                    break;
                #endregion
                #region F2 : Aide sur reglement
                case Keys.F2:
                    if (_PhaseDeVente == PhaseDeVente.Vente)
                    {
                        // The payment help window's choice is written into the search field by
                        // aideReglement_ApresParentReactive.
                        AideReglement Fen = new AideReglement();
                        Fen.ApresParentReactive += new EventHandler(aideReglement_ApresParentReactive);
                        Fen.ShowOwned(_FenetreVente.GetForm());
                        return true;
                    }
                    break;
                #endregion
                #region F3 : Creation
                case Keys.F3:
                    // Same rule as F10: creation is allowed during a sale or a customer
                    // modification, but not when the cloned debit already holds a readable card.
                    if (_PhaseDeVente == PhaseDeVente.Vente || _ModificationClient)
                    {
                        if (_ModificationClient && _DebitEncours != null && _CloneDebit != null && _CloneDebit.Carte != null && _CloneDebit.Carte.ReadOk())
                        {
                            MessageBox.Show("Vous n'avez pas l'autorisation de modifier un client ou une carte dans un débit");
                        }
                        else
                        {
                            // With a readable member on the sale, the user chooses Yes to add a
                            // member to that member's family (SetBrowseContext with
                            // No_FamilleClient) or No to create a new client. Without such a
                            // member a new client is created directly. Every branch reports to
                            // Window_ApresParentReactive_Membre.
                            if (InfoVente.Membre != null && InfoVente.Membre.ReadOk())
                            {
                                if (MessageBox.Show(_FenetreVente.GetForm(), LoadPack.Translate("Voulez-vous créer un nouveau membre au client déjà sélectionné [Oui] ou créer un nouveau client [Non]?"), LoadPack.Translate("Que voulez-vous créer?"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
                                {
                                    Clients.MembreModif Fenetre = new Clients.MembreModif();
                                    AvForm.VForm VFenetre = Fenetre.CreateRecordWindow(_FenetreVente.GetForm());
                                    // The record window is owned by the sales form, so that the
                                    // ApresParentReactive callback fires when control returns to
                                    // it.
                                    VFenetre.Owner = (Form)_FenetreVente.GetForm();
                                    VFenetre.ApresParentReactive += new EventHandler(Window_ApresParentReactive_Membre);
                                    Fenetre.SetBrowseContext(InfoVente.Membre.No_FamilleClient);
                                    Fenetre.LoadData("", false);
                                }
                                else
                                {
                                    Clients.ClientsModif Fenetre = new Clients.ClientsModif();
                                    AvForm.VForm VFenetre = Fenetre.CreateRecordWindow(_FenetreVente.GetForm());
                                    VFenetre.Owner = (Form)_FenetreVente.GetForm();
                                    VFenetre.ApresParentReactive += new EventHandler(Window_ApresParentReactive_Membre);
                                    Fenetre.LoadData("", false);
                                }
                            }
                            else
                            {
                                Clients.ClientsModif Fenetre = new Clients.ClientsModif();
                                AvForm.VForm VFenetre = Fenetre.CreateRecordWindow(_FenetreVente.GetForm());
                                VFenetre.Owner = (Form)_FenetreVente.GetForm();
                                VFenetre.ApresParentReactive += new EventHandler(Window_ApresParentReactive_Membre);
                                Fenetre.LoadData("", false);
                            }
                            return true;
                        }
                    }
                    break;
                #endregion
                #region F4 : Modification
                case Keys.F4:
                    if (_PhaseDeVente == PhaseDeVente.Vente || _ModificationClient)
                    {
                        // F4 edits only a member whose No_Interne is neither empty nor the literal
                        // %nil%. Otherwise the key is not consumed.
                        if (InfoVente.Membre != null && InfoVente.Membre.No_Interne != "" && InfoVente.Membre.No_Interne != "%nil%")
                        {
                            Clients.ClientsModif Fenetre = new Clients.ClientsModif();
                            AvForm.VForm VFenetre = Fenetre.CreateRecordWindow(_FenetreVente.GetForm());
                            VFenetre.Owner = (Form)_FenetreVente.GetForm();
                            // The handler calls ChangeClient with the window's active reference
                            // whenever the window closes; it does not check GetIfRecordValidated
                            // first.
                            VFenetre.ApresParentReactive += delegate(object sender, EventArgs e)
                            {
                                Listes.IBrowseRecordFormTemplate l = ((Listes.IBrowseRecordFormTemplateContainer)sender).GetContain();
                                ChangeClient((String)l.GetActiveReference());
                            };
                            Fenetre.LoadData(InfoVente.Membre.No_Membre, false);
                            return true;
                        }
                    }
                    break;
                #endregion
                #region F5 : Reservation
                case Keys.F5:
                    {
                        ListeReservation lr;
                        String No_Membre = "";
                        // F5 has no phase guard, so it is always consumed. The member number
                        // passed to the reservation list stays empty unless the sale has a
                        // readable member.
                        if (InfoVente.Membre != null && InfoVente.Membre.ReadOk())
                        {
                            No_Membre = InfoVente.Membre.No_Membre;
                        }

                        lr = new ListeReservation(InfoVente.No_Magasin, No_Membre, InfoVente.Date_Vte);
                        // Le retour de la liste est traité par ChoixReservation (commande ou réservation ajoutée
                        // au débit avec son acompte, devis imprimé) ; la reprise par les tables d'un autre
                        // produit (TReservation, VirRequete, WaitForm) n'existe pas ici.
                        lr.ApresParentReactive += new ChoixReservation { lr = lr, OwnObj = this }.ApresListeReservation;

                        lr.ShowOwned(_FenetreVente.GetForm());
                        return true;
                    }
                #endregion
                #region F6 : Client
                case Keys.F6:
                    // F6 is the only customer action also available in the Attente phase. The
                    // phase is passed to AideClient, and aideClient_ApresParentReactive applies a
                    // choice only during a sale or a customer modification.
                    if (_PhaseDeVente == PhaseDeVente.Attente || _PhaseDeVente == PhaseDeVente.Vente || _ModificationClient)
                    {
                        if (_ModificationClient && _DebitEncours != null && _CloneDebit != null && _CloneDebit.Carte != null && _CloneDebit.Carte.ReadOk())
                        {
                            MessageBox.Show(LoadPack.Translate("Vous n'avez pas l'autorisation de modifier un client ou une carte dans un débit"));
                        }
                        else
                        {
                            AideClient Fenetre = new AideClient(InfoVente, _PhaseDeVente);
                            Fenetre.ApresParentReactive += new EventHandler(aideClient_ApresParentReactive);
                            Fenetre.ShowOwned(_FenetreVente.GetForm());
                            return true;
                        }
                    }
                    break;
                #endregion
                #region F7 : Article
                case Keys.F7:
                    // The article help can be opened while waiting, but its handler appends the
                    // result to the search field only when the phase is Vente.
                    if (_PhaseDeVente == PhaseDeVente.Attente || _PhaseDeVente == PhaseDeVente.Vente)
                    {
                        AvForm.VForm Drp = (AvForm.VForm)new AideArticle(InfoVente.OptionsVente.ListeDesMagasin, InfoVente.OptionsVente.LigneCommande, InfoVente.OptionsVente.LigneDateCommande, quaveZa.ParamVente.OptionVente.LigneVente, InfoVente.Date_Vte, InfoVente.No_Monnaies, InfoVente.No_Magasin);
                        Drp.ApresParentReactive += new EventHandler(aideArticle_ApresParentReactive);
                        Drp.ShowOwned(_FenetreVente.GetForm());
                        return true;
                    }
                    break;
                #endregion
                #region F8 : Historique
                case Keys.F8:
                    // The till history utility is available only between sales and when EnModif is
                    // false.
                    if (_PhaseDeVente == PhaseDeVente.Attente && !EnModif)
                    {
                        UtilitaireCaisse Drp = new UtilitaireCaisse(); Drp.InfoVente = InfoVente;
                        Drp.ShowOwned(_FenetreVente.GetForm());
                        return true;
                    }
                    break;

                // Ctrl+F8 has no guard: the statistics window always opens for the sale date, shop
                // and till, and the key is always consumed.
                case Keys.F8 | Keys.Control:
                    Statistiques.Utilitaires Stat = new Ventes.Statistiques.Utilitaires();
                    Stat.DataContextChange(InfoVente.Date_Vte, InfoVente.No_Magasin, InfoVente.Caisse);
                    Stat.ShowOwned(_FenetreVente.GetForm());
                    return true;

                #endregion
                #region F9 : Debit en attente
                //Debit en attente
                case Keys.F9:
                    if (_PhaseDeVente == PhaseDeVente.Vente)
                    {
                        DebitEnAttente();
                        return true;
                    }
                    break;
                #endregion
                #region F9 + CTRL : Choix de la couleur d'un debit en attente
                case Keys.F9 | Keys.Control:
                    if (_PhaseDeVente == PhaseDeVente.Vente)
                    {
                        // Ctrl+F9 is handled on the current debit by AddGroupeEdit; it needs
                        // _DebitEncours to be present during the sale.
                        _DebitEncours.AddGroupeEdit();
                        return true;
                    }
                    break;
                #endregion
                #region F11 : Annulation
                //Menu Annulation
                case Keys.F11:
                    if (_PhaseDeVente == PhaseDeVente.Vente)
                    {
                        AnnulationDebit(false);
                        return true;
                    }
                    break;
                #endregion
                #region F12 : Fin de journée
                //F12 = parametrage de fin de journée'
                case Keys.F12:
                    // End of day is allowed only between sales and outside modification. The
                    // parameters cover one day (start and end are both Date_Vte), the current shop
                    // only and one till (CaisseDeb equals CaisseFin, AllCaisse false).
                    if (_PhaseDeVente == PhaseDeVente.Attente && !EnModif)
                    {
                        ParameCaisse Para = new ParameCaisse();
                        Para.DateDeb = InfoVente.Date_Vte;
                        Para.DateFin = InfoVente.Date_Vte;
                        List<String> ListeMagasins = new List<string>();
                        ListeMagasins.Add(InfoVente.No_Magasin);
                        Para.ListMagasin = ListeMagasins;
                        Para.CaisseDeb = InfoVente.Caisse;
                        Para.CaisseFin = InfoVente.Caisse;
                        Para.AllCaisse = false;
                        // VerifieEtCloture runs the checks and calls FinJournee_TraitmentComplete
                        // when it finishes; the end-of-day screen opens only from there.
                        VerifieEtCloture(_FenetreVente.GetForm(), Para, FinJournee_TraitmentComplete);
                        return true;
                    }
                    break;

                // Ctrl+F12 builds exactly the same single-day, single-shop, single-till parameters
                // as F12, but runs the bank deposit through RemiseBanque and
                // RemiseEnBanque_TraitmentComplete.
                case Keys.F12 | Keys.Control:
                    if (_PhaseDeVente == PhaseDeVente.Attente && !EnModif)
                    {
                        ParameCaisse Para = new ParameCaisse();
                        Para.DateDeb = InfoVente.Date_Vte;
                        Para.DateFin = InfoVente.Date_Vte;
                        List<String> ListeMagasins = new List<string>();
                        ListeMagasins.Add(InfoVente.No_Magasin);
                        Para.ListMagasin = ListeMagasins;
                        Para.CaisseDeb = InfoVente.Caisse;
                        Para.CaisseFin = InfoVente.Caisse;
                        Para.AllCaisse = false;
                        RemiseBanque(_FenetreVente.GetForm(), Para, RemiseEnBanque_TraitmentComplete);
                        return true;
                    }
                    break;
                    #endregion
            }

            // Reached by unlisted keys and by every guard that fails, so the caller can still
            // process the key.
            return false;
        }

        /// <summary>
        /// Gives the detail list focus and opens the in-place editor on the selected row at the
        /// seller column (Vendeur.PosIndex). Callers must ensure Selected points to a row.
        /// </summary>
        private void _SelectVendeur()
        {
            _FenetreVente.ListDetvte.Focus();
            _FenetreVente.ListDetvte.EditCase(_FenetreVente.ListDetvte.Selected, _FenetreVente.Vendeur.PosIndex);
        }

        /// <summary>
        /// Continues to the end-of-day screen only when the processing finished without error. On
        /// error nothing happens here and ExceptionHandled is left unchanged.
        /// </summary>
        void FinJournee_TraitmentComplete(Traitment Source, Exception Error, ref bool ExceptionHandled)
        {
            if (Error == null)
            {
                FinJournee Fen = new FinJournee();
                Fen.Run(_FenetreVente.GetForm(), InfoVente);
            }
        }

        /// <summary>
        /// Same pattern as the end-of-day callback: the bank deposit screen opens only when Error
        /// is null.
        /// </summary>
        void RemiseEnBanque_TraitmentComplete(Traitment Source, Exception Error, ref bool ExceptionHandled)
        {
            if (Error == null)
            {
                FinJournee Fen = new FinJournee();
                Fen.RemiseEnBanque(_FenetreVente.GetForm(), InfoVente);
            }
        }

        /// <summary>
        /// Applies the gift manager's result when it closes with OK. The card's cheque flag, the
        /// Cadeaux flag and the gift list are copied back onto the card and debit, and then the
        /// gift-cheque payment line is brought into line with the amount.
        /// </summary>
        void GestionCadeaux_ApresParentReactive(Object sender, EventArgs e)
        {
            GestionCadeaux Fen = (GestionCadeaux)sender;
            if (Fen.DialogResult == DialogResult.OK)
            {
                TFidelite Fid = ((TFidelite)InfoVente.Carte.TypeCarte.OptionCarte);
                Fid.Cheque = Fen.EnChequeCadeaux;
                _DebitEncours.Cadeaux = Fen.Cadeaux;
                _DebitEncours.ListCadeaux = Fen.Apres;

                decimal MonantTotalChequeCadeaux = 0;
                // Gift cheques are paid as a payment line only when neither cheque mode nor
                // Cadeaux is set. Only entries with a non-zero amount and no article count. For
                // example, entries of 2 × 3 and 5 × 1 give a total of 11.
                if (Fid.Cheque == false && _DebitEncours.Cadeaux == false)
                {
                    foreach (TLigVte.TInfoCadeaux info in _DebitEncours.ListCadeaux.Values)
                    {
                        if (info.Montant != 0 && info.No_Article == "")//Quand on donne 2€ en cartes cadeaux, il n'y a pas d'article
                            MonantTotalChequeCadeaux += info.Montant * info.Qte;
                    }
                }

                TModReg Reglement;
                Reglement = _DebitEncours.ModRegs.RechercherRemise(ComportementReglement.ChequeCadeaux);
                // A zero total, or Cadeaux mode, removes an existing gift-cheque line unless it is
                // in the Rejoue state.
                if (MonantTotalChequeCadeaux == 0 || _DebitEncours.Cadeaux)
                {
                    if (Reglement != null && Reglement.Quarantaine != TypeQuarantaine.Rejoue)
                        _DebitEncours.SuppressionReglement(Reglement);
                }
                else
                {
                    if (Reglement == null)
                    {
                        // A missing line is created from a clone of ReglementRF, so the shared
                        // reference payment is not modified, and it is linked to the debit through
                        // No_LigVte before it is added to the list.
                        Reglement = new TModReg();
                        Reglement.SetReglement((TReglement)InfoVente.ReglementRF.Clone());
                        Reglement.No_LigVte = _DebitEncours.No_Interne;
                        _FenetreVente.ListReglement.AddLigne(Reglement, false, 0);
                    }
                    // The line is rewritten when the amount changed, or when it is in Rejoue state
                    // even with the same amount.
                    if (MonantTotalChequeCadeaux != Reglement.Rg || Reglement.Quarantaine == TypeQuarantaine.Rejoue)
                    {
                        Reglement.Rg = MonantTotalChequeCadeaux;
                        lock (_FenetreVente.ListReglement)
                        {
                            // If the line is already in ModRegs and EnAttente, only its amount
                            // cell (column 2) is patched and the payment totals are recomputed.
                            // Otherwise the line is set to EnAttente and the whole list is
                            // regenerated. Both paths run under a lock on the list.
                            int Index = _DebitEncours.ModRegs.IndexOf(Reglement);
                            if (Index >= 0 && Reglement.Quarantaine == TypeQuarantaine.EnAttente)
                            {
                                _FenetreVente.ListReglement.Items[Index].data[2].Decimal = MonantTotalChequeCadeaux;
                                _FenetreVente.ListReglement.Invalidate();
                                _ReCalculTotalReg(true);
                            }
                            else
                            {
                                Reglement.Quarantaine = TypeQuarantaine.EnAttente;
                                _FenetreVente.ListReglement.GeneListeNonThread();
                            }
                        }
                    }
                }

                InformationHtml();
            }

            // Focus goes back to the barcode search field whether the window was validated or
            // cancelled.
            _FenetreVente.ControlRecherche.Focus();
        }

        /// <summary>
        /// Point-card counterpart of the gift handler. There is no Cadeaux flag, so only cheque
        /// mode suppresses the total.
        /// </summary>
        void GestionPoint_ApresParentReactive(Object sender, EventArgs e)
        {
            GestionPoint Fen = (GestionPoint)sender;
            if (Fen.DialogResult == DialogResult.OK)
            {
                TPoint Pt = (TPoint)InfoVente.Carte.TypeCarte.OptionCarte;
                Pt.Cheque = Fen.EnChequeCadeaux;
                _DebitEncours.ListCadeaux = Fen.Apres;

                decimal MonantTotalChequeCadeaux = 0;
                if (Pt.Cheque == false)
                {
                    foreach (TLigVte.TInfoCadeaux info in _DebitEncours.ListCadeaux.Values)
                    {
                        if (info.Montant != 0 && info.No_Article == "")//Quand on donne 2€ en cartes cadeaux, il n'y a pas d'article
                            MonantTotalChequeCadeaux += info.Montant * info.Qte;
                    }
                }

                TModReg Reglement;
                Reglement = _DebitEncours.ModRegs.RechercherRemise(ComportementReglement.ChequeCadeaux);
                // Unlike the gift handler, an existing line is removed here only when it is
                // EnAttente. The update path always resets the line to EnAttente and regenerates
                // the list, without patching a single cell.
                if (MonantTotalChequeCadeaux == 0)
                {
                    if (Reglement != null && Reglement.Quarantaine == TypeQuarantaine.EnAttente)
                        _DebitEncours.SuppressionReglement(Reglement);
                }
                else
                {
                    if (Reglement == null)
                    {
                        Reglement = new TModReg();
                        Reglement.SetReglement((TReglement)InfoVente.ReglementRF.Clone());
                        Reglement.No_LigVte = _DebitEncours.No_Interne;
                        _FenetreVente.ListReglement.AddLigne(Reglement, false, 0);
                    }
                    if (MonantTotalChequeCadeaux != Reglement.Rg || Reglement.Quarantaine == TypeQuarantaine.Rejoue)
                    {
                        Reglement.Rg = MonantTotalChequeCadeaux;
                        lock (_FenetreVente.ListReglement)
                        {
                            Reglement.Quarantaine = TypeQuarantaine.EnAttente;
                            _FenetreVente.ListReglement.GeneListeNonThread();
                        }
                    }
                }

                InformationHtml();
            }

            _FenetreVente.ControlRecherche.Focus();
        }

        /// <summary>
        /// Shared by the F3 creation windows: the sale switches customer only when the record was
        /// validated, using the window's active reference.
        /// </summary>
        void Window_ApresParentReactive_Membre(object sender, EventArgs e)
        {
            Listes.IBrowseRecordFormTemplate l = ((Listes.IBrowseRecordFormTemplateContainer)sender).GetContain();
            if (l.GetIfRecordValidated())
            {
                ChangeClient((String)l.GetActiveReference());
            }
        }

        void aideReglement_ApresParentReactive(object sender, EventArgs e)
        {
            // The handler ignores the result if the phase left Vente while the window was open.
            // Unlike the article help, it replaces the search text with the trimmed choice rather
            // than appending to it.
            if (((AideReglement)sender).DialogResult == DialogResult.OK && _PhaseDeVente == PhaseDeVente.Vente)
            {
                _FenetreVente.ValeurRecherche = ((AideReglement)sender).Ret.Trim();
                _FenetreVente.SelectAllRecherche();
            }
        }

        void aideArticle_ApresParentReactive(object sender, EventArgs e)
        {
            if (((AideArticle)sender).DialogResult == DialogResult.OK && _PhaseDeVente == PhaseDeVente.Vente)
            {
                // Appends the trimmed article code to whatever is already in the search field,
                // then selects the whole text.
                _FenetreVente.ValeurRecherche += ((AideArticle)sender).Ret.Trim();
                _FenetreVente.SelectAllRecherche();
            }
        }

        private void aideClient_ApresParentReactive(object sender, EventArgs e)
        {
            // A client is applied only on OK with a non-empty return. Focus moves to the search
            // field before ChangeClient runs.
            if ((((AideClient)sender).DialogResult == DialogResult.OK) && (((AideClient)sender).Ret != ""))
            {
                if (_PhaseDeVente == PhaseDeVente.Vente || _ModificationClient)
                {
                    _FenetreVente.ControlRecherche.Focus();
                    ChangeClient(((AideClient)sender).Ret);
                }
            }
        }
        #endregion
    }
}
