/*
 * Sets up and drives the sale window for a debit. _Run creates the prepaid-card handler and then,
 * inside the SGBDM.Action callback, builds the StandardVentesNF525 window. It wires the search,
 * cashier, detail-line, payment and closing events, and shows the window owned by the caller; the
 * debit itself is initialized only once the window is shown. Edits to detail lines pass through a
 * chain of handlers: EvColonneEdit and CanEditLine decide whether a cell may be edited, SelectEdit
 * prepares the editor, and ValideEdit writes the value into the line, with some changes gated
 * behind a rights check, then redisplays it. CalculTotalDetail sums the displayed lines into the
 * total row. Most handlers share _MetierDebit, _FenetreVente, _EditBoxQte and _PhaseDeVente, and
 * treat a null _MetierDebit as "no debit in progress".
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Windows.Forms;

using MelnoBex;
using AvControl;
using AvForm;
using AvSaisie;
using AvTextBox;
using Browse;
using Filters;
using GestionBase;
using ImpressionDirect;
using ImpressionDirect.Afficheur;
using ImpressionDirect.Ticket;
using RepCommon;
using IOLicence;
using RepGestionBase;
using NetworkLayer;
using LienSGBDM;
using Listes;
using LoadResources;
using logger;
using quaveZa;
using torbeZo;
using norteRo;
using norroZo;
using evroBex;
using RepMetier;
using RepMetier.MsgLog;
using RepClient;
using RepGestionSQL;
using TemplateObjet;
using GestionVte;

namespace Ventes
{
    public partial class OVentesNF525 : AvSaisie.Lieur.IOVentesNF525
    {
        /// <summary>
        /// Liste is regenerated when the parent window is reactivated; without it, the owner window
        /// is closed instead. No_LigVte and Clone are only passed on to InitNewDebit when the
        /// window is first shown. The prepaid-card handler is created before the window, outside
        /// the Action callback.
        /// </summary>
        private void _Run(Form Form, ListeAvecBouton Liste = null, long? No_LigVte = null, bool Clone = false)
        {
            _CartePrePayee = new CartePrePayeeFE(_MetierJourneeVente);
            // When a card line cannot be inserted, the line is removed from the debit. If the
            // selection now points one past the end, it moves back. For example, with three lines
            // and the last (index 2) selected, removal leaves a count of 2, so the selection
            // becomes 1.
            _CartePrePayee.EvErreurDInsertion += (sender, e) =>
            {
                // Card events that arrive while no debit is open are ignored.
                if (_MetierDebit == null) return;
                e.Detvte.Remove();
                if (_FenetreVente.ListDetvte.Selected == _FenetreVente.ListDetvte.Items.Count)
                    _FenetreVente.ListDetvte.Selected--;
                if (_FenetreVente.ListDetvte.Selected >= 0)
                    _FenetreVente.ListDetvte.SelectReference = _FenetreVente.ListDetvte.ChampDeReference;
                _FenetreVente.ListDetvte.ActiveFocus = false;
                AfficheDebit();
                // Sends Alt+A to the active window after the debit has been redisplayed.
                SendKeys.Send("%a");
            };
            _CartePrePayee.EvValidation += (sender, e) =>
            {
                if (_MetierDebit == null) return;
                // An internal card line carries a zero price. Its value is recorded instead as a
                // negative "rgc" payment attached to the card data. For example, a card worth 50
                // gives the line PV 0 and a payment Rg of -50.
                if (e.Detvte != null && e.Detvte.IsDonneeCarteInterne)
                {
                    e.Detvte.PV = decimal.Zero;
                    e.Detvte.PVT = decimal.Zero;
                    // The payment is created only once and stored on the card data, so a later
                    // validation updates the same payment rather than adding another one.
                    if (e.Detvte.DonneeCartePrePayer.ModReg == null)
                    {
                        MetierDebit.ModReg mr = _MetierDebit.AddModReg("rgc");
                        mr.MetierCPCarte = e.Detvte.DonneeCartePrePayer.MetierCPCarte;
                        e.Detvte.DonneeCartePrePayer.ModReg = mr;
                    }
                    e.Detvte.DonneeCartePrePayer.ModReg.Rg = -e.Detvte.DonneeCartePrePayer.MetierCPCarte.GetCPCarteValeur();
                    // If the card belongs to a member and the debit has no client card yet, the
                    // client is changed; otherwise only the debit display is refreshed.
                    if (e.Detvte.DonneeCartePrePayer.MetierCPCarte.GetCPCarteNoMembre().HasValue && !_MetierDebit.IsCarte())
                        ChangeClient(e.Detvte.DonneeCartePrePayer.MetierCPCarte.GetCPCarteNoMembre());
                    else AfficheDebit();
                }
            };
            // Validating the card password adds the internal-card payment.
            _CartePrePayee.EvValidationPassWord += (sender, e) => _AddReglementCarteInterne(e.CarteInterne);
            // The first callback does nothing; all window construction happens in the second one.
            SGBDM.Action(Form, (c) => { return; }, (p) => {
                StandardVentesNF525 FenetreDebit = new StandardVentesNF525();
                _FenetreVente = FenetreDebit;
                _FenetreVente.SetOVentes(this);
                _FenetreVente.Titre = _MetierJourneeVente.GetTitre();

                #region Init Recherche et Debit
                _FenetreVente.ControlRecherche.PressTabKey += ControlRecherche_PressTabKey;
                _FenetreVente.ControlRecherche.Enter += (sender, e) =>
                {
                    // Entering the search field calls _ControleFT(false) and clears _VerrouFT.
                    _ControleFT(false);
                    _VerrouFT = false;
                };
                _FenetreVente.ControlNDebit.PressTabKey += ControlNDebit_PressTabKey;
                _FenetreVente.ControlNDebit.KeyDown += (sender, e) =>
                {
                    if (e.KeyCode == Keys.F3)
                        RechercherDebit();
                };
                _FenetreVente.RechercheParListeDebit.Click += (sender, e) => RechercherDebit();
                // Once a new debit number has been validated, the number field and the list-search
                // button are disabled, so the number cannot be changed afterwards.
                _FenetreVente.ControlNDebit.Validated += (sender, e) =>
                {
                    if (_ControlNouveauDebit)
                    {
                        _FenetreVente.ControlNDebit.Enabled = false;
                        _FenetreVente.RechercheParListeDebit.Enabled = false;
                    }
                };
                #endregion
                #region AutoVendeur
                _FenetreVente.ControlCaissier.Validated += (sender, e) =>
                {
                    // A non-empty cashier value stores the vendor id and name and starts the sale
                    // with that id. Convert.ToInt64 requires the value to be numeric. An empty
                    // value re-enables the field and keeps focus on it.
                    if (_FenetreVente.ValeurCaissier != "")
                    {
                        _No_Vendeur = _FenetreVente.ValeurCaissier;
                        _VendeurName = _FenetreVente.ControlCaissier.Text;
                        DebutDeLaVente(Convert.ToInt64(_FenetreVente.ValeurCaissier));
                    }
                    else
                    {
                        _FenetreVente.ControlCaissier.Enabled = true;
                        _FenetreVente.ControlCaissier.Focus();
                    }
                };
                _FenetreVente.ControlCaissier.EvFinRecherche += (sender, e) =>
                {
                    // In AutoVendeur mode, the cashier text is selected after a search started
                    // through _PullsRecherche; the flag is cleared after every search, whether or
                    // not it was set.
                    if (ParamVente.OptionVente.AutoVendeur && _PullsRecherche)
                        _FenetreVente.ControlCaissier.SelectAll();
                    _PullsRecherche = false;
                };
                #endregion

                #region Initialisation Detail Vente
                // The totals are reset each time the detail list is regenerated.
                _FenetreVente.ListDetvte.ApresGenerationList += (sender, e) =>
                {
                    TotalDetVte = decimal.Zero;
                    TotalQte = 0;
                };
                _FenetreVente.ListDetvte.ApresConstructionListe += ListDetvte_ApresConstructionListe;

                _FenetreVente.ListDetvte.SelectEdit += ListDetvte_SelectEdit;
                _FenetreVente.ListDetvte.CanEditLine += ListDetvte_CanEditLine;
                _FenetreVente.ListDetvte.ValideEdit += ListDetvte_ValideEdit;
                _FenetreVente.ListDetvte.LostFocus += ListDetvte_LostFocus;
                _FenetreVente.ListDetvte.EvColonneEdit += ListDetvte_EvColonneEdit;
                _FenetreVente.ListDetvte.SelectedIndexChanged += (sender, e) =>
                {
                    // The quantity editor follows the metric system and size of the selected line.
                    // The photo is reloaded even when the selection is not valid.
                    if (_FenetreVente.ListDetvte.SelectValide())
                    {
                        MetierDebit.DetVte detvte = _FenetreVente.ListDetvte.ChampDeReference as MetierDebit.DetVte;
                        _EditBoxQte.SystemeMetrique = detvte.SystemeMetrique;
                        _EditBoxQte.Taille = detvte.TailleEnVente;
                        _EditBoxQte.TailleConvert = detvte.TailleEnVente;
                    }
                    LecturePhoto();
                };
                // "-" is a separator. The client, card and defective items go through ActionKey,
                // the same path as their keyboard shortcuts, while deletion calls
                // SuppressionDetVte directly.
                VMenuItem minmenuItem = new VMenuItem("-");
                _SuppListDetvte = new VMenuItem(LoadPack.Translate("Suppression du détail vente CTRL + S)"));
                _SuppClient1 = new VMenuItem(LoadPack.Translate("Suppression du client du débit (CTRL + C)"));
                _ModificationOptionCarte = new VMenuItem(LoadPack.Translate("Modification de la carte pré-payée (CTRL + P)"));
                _ModificationDefectueux = new VMenuItem(LoadPack.Translate("Motif de l'article défectueux (CTRL + D)"));
                _SuppListDetvte.Click += (sender, e) => SuppressionDetVte();
                _SuppClient1.Click += (sender, e) => ActionKey(Keys.Control | Keys.C);
                _ModificationOptionCarte.Click += (sender, e) => ActionKey(Keys.Control | Keys.P);
                _ModificationDefectueux.Click += (sender, e) => ActionKey(Keys.Control | Keys.D);
                _FenetreVente.ListDetvte.MBrowse.MenuItems.AddRange(new VMenuItem[] { minmenuItem, _SuppListDetvte, _SuppClient1, _ModificationOptionCarte, _ModificationDefectueux });
                _FenetreVente.ListDetvte.MBrowse.Popup += MBrowse_PopupListDetvte;

                // Each column picks its editor from this collection through header.TypeSaisie (see
                // ValideEdit), so adding or reordering editors changes which editor a column
                // receives.
                _FenetreVente.ListDetvte.ControlSaisies.Add(_EditBoxQte);
                _FenetreVente.ListDetvte.ControlSaisies.Add(new EditBoxP100());
                _FenetreVente.ListDetvte.ControlSaisies.Add(new EditBoxReg());
                _FenetreVente.ListDetvte.ControlSaisies.Add(new EditBoxVendeur());
                _FenetreVente.ListDetvte.ControlSaisies.Add(new AvRControlComboBoxEnum(typeof(StatutVte)));
                _FenetreVente.ListDetvte.ControlSaisies.Add(new AvRControlComboBoxEnum(typeof(CarteDefaut)));
                // Each editor's LostFocus goes to the same handler as the list's, so leaving an
                // editor for a control outside the list cancels the edit.
                for (int i = 0; i < _FenetreVente.ListDetvte.ControlSaisies.Count; i++)
                    ((Control)_FenetreVente.ListDetvte.ControlSaisies[i]).LostFocus += ListDetvte_LostFocus;

                _FenetreVente.ListDetvte.SmallImageList = _ImageList;
                _FenetreVente.ListDetvte.StyleCase.Add(_bErr);
                _FenetreVente.ListDetvte.StyleCase.Add(_bOk);
                #endregion
                #region Initialisation Reglement
                // The payment total is reset each time the payment list is regenerated.
                _FenetreVente.ListReglement.ApresGenerationList += (sender, e) => TotalReg = decimal.Zero;
                _FenetreVente.ListReglement.SelectEdit += ListReglement_SelectEdit;
                _FenetreVente.ListReglement.ValideEdit += ListReglement_ValideEdit;
                _FenetreVente.ListReglement.CanEditLine += ListReglement_CanEditLine;
                _FenetreVente.ListReglement.ApresConstructionListe += ListReglement_ApresConstructionListe;

                _FenetreVente.ListReglement.ControlSaisies.Add(new EditBoxReg());
                _FenetreVente.ListReglement.ControlSaisies.Add(new EditBoxDonneeReg());
                minmenuItem = new VMenuItem("-");
                _SuppListReglement = new VMenuItem(LoadPack.Translate("Suppression du mode de règlement sélectionné (CTRL + N)"));
                _SuppClient2 = new VMenuItem(LoadPack.Translate("Suppression du client du débit (CTRL + C)"));
                _SuppListReglement.Click += (sender, e) => SuppressionReglement();
                _SuppClient2.Click += (sender, e) => ActionKey(Keys.Control | Keys.C);
                _FenetreVente.ListReglement.MBrowse.MenuItems.AddRange(new VMenuItem[] { minmenuItem, _SuppListReglement, _SuppClient2 });
                _FenetreVente.ListReglement.MBrowse.Popup += (sender, e) =>
                {
                    // Deleting a payment is allowed only with a valid selection during the Vente
                    // phase; removing the client also requires the debit to have a client card.
                    if (_FenetreVente.ListReglement.SelectValide() && _PhaseDeVente == PhaseDeVente.Vente)
                        _SuppListReglement.Enabled = true;
                    else _SuppListReglement.Enabled = false;
                    if (_MetierDebit != null && _MetierDebit.IsCarte() && _PhaseDeVente == PhaseDeVente.Vente)
                        _SuppClient2.Enabled = true;
                    else _SuppClient2.Enabled = false;
                };
                _FenetreVente.ActivationCarte.CheckedChanged += (sender, e) =>
                {
                };
                #endregion

                #region Autre events
                _FenetreVente.GetForm().ControlFermeture += (sender, e) =>
                {
                    // Closing while a sale phase is active requires cancelling the debit. If
                    // AnnulationDebit(true) fails, the close is cancelled; on success the phase
                    // becomes EnAttente. Nothing is done if another handler has already cancelled
                    // the close.
                    if (_PhaseDeVente != PhaseDeVente.Null && !e.Cancel)
                    {
                        if (!AnnulationDebit(true))
                        {
                            e.Cancel = true;
                            return;
                        }
                        _PhaseDeVente = PhaseDeVente.EnAttente;
                    }
                };
                _FenetreVente.GetForm().FormClosed += (sender, e) =>
                {
                    // After closing, the display leaves sale mode, the on-screen keyboard process
                    // is closed if it is still running, and the handler is unsubscribed from the
                    // ParamVente keyboard event. Any error is logged as a warning and not
                    // rethrown.
                    try
                    {
                        GestionAfficheur.AfficheurEnCours.ModeVente = false;
                        if (_ProcessClaviers != null && !_ProcessClaviers.HasExited)
                            _ProcessClaviers.CloseMainWindow();
                        ParamVente.ChangementDeClavier -= ParamVente_ChangementDeClavier;
                    }
                    catch (Exception E) { ULog.AppLog.Warning(new UEG_Exception(E)); }
                };
                // All command keys go through ActionKey, whose result tells the window whether the
                // key was handled.
                _FenetreVente.EventProcessCmdKey += (sender, e) => e.Traiter = ActionKey(e.Keys);
                _FenetreVente.ControlNote.DataChanged += (sender, e) =>
                {
                    // Edits to the note are copied into the debit's line label while a debit is
                    // open.
                    if (_MetierDebit != null)
                        _MetierDebit.SetLigVteLibelle(_FenetreVente.Note);
                };
                _FenetreVente.ControlNote.PressTabKey += (sender, e) => _FenetreVente.ControlRecherche.Focus();
                if (ParamVente.OptionVente.OpenClavier)
                    OpenClavierTactile();
                ParamVente.ChangementDeClavier += ParamVente_ChangementDeClavier;
                // On first display, the keyboard setting is applied before the debit is
                // initialized, so InitNewDebit runs once the window's controls exist.
                FenetreDebit.Shown += (sender, e) =>
                {
                    ParamVente_ChangementDeClavier(FenetreDebit, EventArgs.Empty);
                    InitNewDebit(null, No_LigVte, Clone);
                };
                #endregion

                FenetreDebit.ApresParentReactive += (sender, e) =>
                {
                    if (Liste != null)
                        Liste.GeneListe();
                    else if (FenetreDebit.Owner != null)
                        FenetreDebit.Owner.Close();
                };
                FenetreDebit.ShowOwned(Form);
            }, null);
        }

        /// <summary>
        /// Acts only when a detail has been modified and the promotion option is on. When focus has
        /// left both the list and its editors, the pending input is cancelled and the list is
        /// regenerated synchronously. The lock serializes this with any other code that locks the
        /// same list object.
        /// </summary>
        private void ListDetvte_LostFocus(object sender, EventArgs e)
        {
            if (_ModifDetail && ParamVente.OptionVente.Promotion)
            {
                if (!_FenetreVente.ListDetvte.ContainsFocus)
                {
                    _FenetreVente.ListDetvte.AnnuleSaisie();
                    lock (_FenetreVente.ListDetvte)
                    {
                        _FenetreVente.ListDetvte.GeneListeNonThread();
                        _ModifDetail = false;
                    }
                }
            }
        }

        /// <summary>
        /// Decides per cell whether editing may start. Statut is editable only for a discounted
        /// line that is not a promotion, meaning |QT_Vte × PV| &gt; |PVT|. For example, with qty 2,
        /// PV 10 and PVT 15, 20 &gt; 15, so the cell is editable; with PVT 20 it is not. When there
        /// is no valid selection, editing is refused.
        /// </summary>
        private void ListDetvte_EvColonneEdit(object sender, EventArgsEdit e)
        {
            BDetailVente detvte = _FenetreVente.ListDetvte;
            if (detvte.SelectValide())
            {
                MetierDebit.DetVte ligvte = detvte.GetChampDeReference(e.Ligne) as MetierDebit.DetVte;
                if (ligvte != null)
                {
                    BColumnHeader header = detvte.Columns[e.Colonne];
                    if (header == _FenetreVente.ListDetvte.Statut)
                    {
                        if (Math.Abs(ligvte.QT_Vte * ligvte.PV) > Math.Abs(ligvte.PVT) && !ligvte.IsPromo)
                            e.Valide = true;
                        else e.Valide = false;
                    }
                    else if (header == _FenetreVente.ListDetvte.Defectueux)
                        e.Valide = true;
                    else e.Valide = true;
                }
            }
            else e.Valide = false;
        }

        /// <summary>
        /// Recomputes the detail totals, then regenerates the payment list without giving it focus
        /// and refreshes the HTML information. Does nothing when no debit is open.
        /// </summary>
        private void _ReCalculTotalDetvte()
        {
            if (_MetierDebit == null) return;
            CalculTotalDetail();
            _FenetreVente.ListReglement.ActiveFocus = false;
            _FenetreVente.ListReglement.GeneListeNonThread();
            InformationHtml();
        }

        /// <summary>
        /// Sums every line currently held by the detail list into the total row. TotalDetVte and
        /// TotalTTC both add up PVT. The PVTT column receives the theoretical prices, and PVTSM
        /// receives the PVSD values.
        /// </summary>
        public void CalculTotalDetail()
        {
            TotalDetVte = decimal.Zero;
            TotalQte = 0;
            decimal TotalTTC = 0, TotalHT = 0, totalvteTTC = 0, totalremise = 0;

            foreach (MetierDebit.DetVte detvte in _FenetreVente.ListDetvte.Liste)
            {
                TotalDetVte += detvte.PVT;
                TotalQte += detvte.QT_Vte;
                TotalTTC += detvte.PVT;
                TotalHT += detvte.PVHS;
                totalvteTTC += detvte.PVTTC_Theo;
                totalremise += detvte.PVSD;
            }
            _FenetreVente.ListDetvte.donneeTotal.data[_FenetreVente.ListDetvte.PVT.Index].Decimal = TotalTTC;
            _FenetreVente.ListDetvte.donneeTotal.data[_FenetreVente.ListDetvte.PVTHS.Index].Decimal = TotalHT;
            _FenetreVente.ListDetvte.donneeTotal.data[_FenetreVente.ListDetvte.PVTT.Index].Decimal = totalvteTTC;
            _FenetreVente.ListDetvte.donneeTotal.data[_FenetreVente.ListDetvte.PVTSM.Index].Decimal = totalremise;

            // The quantity total cell stores both the number and its text form.
            _FenetreVente.ListDetvte.donneeTotal.data[_FenetreVente.ListDetvte.Qte.Index].donnee = new object[] { TotalQte, TotalQte.ToString() };
            _FenetreVente.TotalDebit = StringTotal();
            // The overall discount is 1 − TTC/HT. For example, a TTC total of 90 against an HT
            // total of 100 gives 0.10. When the HT total is zero, the discount is set to zero,
            // which avoids dividing by zero.
            if (TotalHT != decimal.Zero)
                _FenetreVente.ListDetvte.donneeTotal.data[_FenetreVente.ListDetvte.RemSolde.Index].donnee = 1M - TotalTTC / TotalHT;
            else _FenetreVente.ListDetvte.donneeTotal.data[_FenetreVente.ListDetvte.RemSolde.Index].donnee = decimal.Zero;
        }

        /// <summary>
        /// Internal card lines are read-only. For any other line, e.Valide is left as the caller
        /// set it.
        /// </summary>
        private void ListDetvte_CanEditLine(object sender, EventArgsEdit e)
        {
            BDetailVente detvte = _FenetreVente.ListDetvte;
            if (detvte.SelectValide())
            {
                MetierDebit.DetVte ligVte = detvte.GetChampDeReference(e.Ligne) as MetierDebit.DetVte;
                if (ligVte.IsDonneeCarteInterne)
                    e.Valide = false;
            }
        }

        /// <summary>
        /// Before editing starts, the quantity editor is given the line's metric system and size.
        /// With promotions on, the discount cell is prefilled with the article's discount
        /// percentage when the line carries an automatic discount.
        /// </summary>
        private void ListDetvte_SelectEdit(object sender, EventArgsEdit e)
        {
            BDetailVente detvte = _FenetreVente.ListDetvte;
            BColumnHeader header = detvte.Columns[e.Colonne];
            if (detvte.SelectValide())
            {
                MetierDebit.DetVte ligVte = detvte.GetChampDeReference(e.Ligne) as MetierDebit.DetVte;
                _EditBoxQte.SystemeMetrique = ligVte.SystemeMetrique;
                _EditBoxQte.Taille = ligVte.TailleEnVente;
                if (header == _FenetreVente.ListDetvte.RemSolde && ParamVente.OptionVente.Promotion)
                {
                    if (ligVte.RemiseAuto != decimal.Zero)
                        e.ControlSaisie.Donnee = ligVte.PourcentageDeRemiseArticle;
                }
            }
        }

        /// <summary>
        /// Writes an edited cell back into the line. A vendor change is applied directly and
        /// returns without a redisplay. The other handled columns first pass the editor's own
        /// validation; if that fails, the edit is refused.
        /// </summary>
        private void ListDetvte_ValideEdit(object sender, EventArgsEdit e)
        {
            BDetailVente detvte = _FenetreVente.ListDetvte;
            BColumnHeader header = detvte.Columns[e.Colonne];
            if (_FenetreVente.ListDetvte.SelectValide())
            {
                MetierDebit.DetVte ligVte = detvte.GetChampDeReference(e.Ligne) as MetierDebit.DetVte;
                _EditBoxQte.SystemeMetrique = ligVte.SystemeMetrique;
                _EditBoxQte.Taille = ligVte.TailleEnVente;
                if (header == _FenetreVente.ListDetvte.Vendeur)
                {
                    ligVte.SetVendeur(new MetierDebit.Vendeur((object[])detvte.ControlSaisies[header.TypeSaisie].Donnee));
                    return;
                }
                if (header == _FenetreVente.ListDetvte.Qte ||
                    header == _FenetreVente.ListDetvte.RemSolde ||
                    header == _FenetreVente.ListDetvte.PVU ||
                    header == _FenetreVente.ListDetvte.PVT ||
                    header == _FenetreVente.ListDetvte.Statut ||
                    header == _FenetreVente.ListDetvte.Defectueux)
                {
                    if (detvte.ControlSaisies[header.TypeSaisie].OnValidating())
                    {
                        object valeur = detvte.ControlSaisies[header.TypeSaisie].Donnee;
                        #region Ne pas passer
                        // Typing Abandon in a text box, or choosing it as the text part of a combo
                        // value, resets the editor, deletes the line and refuses the edit.
                        if (valeur.ToString().ToUpper() == Abandon || (valeur is object[] && ((object[])valeur).Length > 1 && ((object[])valeur)[1].ToString().ToUpper() == Abandon))// textbox ou combo
                        {
                            (detvte.ControlSaisies[header.TypeSaisie] as iDefaut).Defaut();
                            SuppressionDetVte();
                            e.Valide = false;
                            return;
                        }
                        #endregion
                        // Price and discount columns need a numeric value. Statut, Defectueux and
                        // Qte are accepted as they are, because their editors return arrays.
                        if (TemplateObjet.API.FormatString.IsNumeric(valeur.ToString()) || header == _FenetreVente.ListDetvte.Statut ||
                            header == _FenetreVente.ListDetvte.Defectueux || header == _FenetreVente.ListDetvte.Qte)
                        {
                            decimal remise = ligVte.P100Solde;
                            if (header == _FenetreVente.ListDetvte.Qte)
                            {
                                // The quantity is applied only after the quantity right is
                                // granted. Refusal redisplays the unchanged line. It returns early without
                                // the common redisplay.
                                int qte = Convert.ToInt32(((object[])valeur)[0]);
                                VBVerrouNext.Autorisation(new ContexteFrontEnd(new DesignProgress.Traitment()), CSTRights.Vente.MODIFQTEVTE, CSTRights.Vente.MODIFQTEVTE_2, _FenetreVente.GetForm(), _MetierJourneeVente.GetUMsgLogEntVte(), () =>
                                {
                                    ligVte.QT_Vte = qte;
                                }, () => AfficheDetail(_FenetreVente.ListDetvte, e.Ligne, header));
                                return;
                            }
                            else if (header == _FenetreVente.ListDetvte.RemSolde)
                            {
                                // A discount entry sets the line's sale discount and resets its
                                // status to Normal.
                                remise = Convert.ToDecimal(valeur);
                                ligVte.SetSolde(remise, StatutVte.Normal);
                            }
                            else if (header == _FenetreVente.ListDetvte.PVU)
                            {
                                // The sign of the entered unit price is ignored, and an unchanged
                                // price does nothing. The price is set without a rights check when
                                // the line has no price yet or is IsVteRFS; otherwise the
                                // MODIFPXVTE right is required, and a refusal redisplays the
                                // unchanged cell.
                                decimal pvu = Math.Abs(Convert.ToDecimal(valeur));
                                if (pvu != ligVte.PV)
                                {
                                    if (ligVte.PV == decimal.Zero || ligVte.IsVteRFS)
                                    {
                                        ligVte.PV = pvu;
                                        AfficheDetail(_FenetreVente.ListDetvte, e.Ligne, _FenetreVente.ListDetvte.PVU);
                                    }
                                    else
                                    {
                                        VBVerrouNext.Autorisation(new ContexteFrontEnd(new DesignProgress.Traitment()), CSTRights.Vente.MODIFPXVTE, CSTRights.Vente.MODIFPXVTE_2, _FenetreVente.GetForm(), _MetierJourneeVente.GetUMsgLogEntVte(), () =>
                                        {
                                            ligVte.PV = pvu;
                                            AfficheDetail(_FenetreVente.ListDetvte, e.Ligne, _FenetreVente.ListDetvte.PVU);
                                        }, () => AfficheDetail(_FenetreVente.ListDetvte, e.Ligne, header));
                                    }
                                }
                            }
                            else if (header == _FenetreVente.ListDetvte.PVT)
                            {
                                decimal pvt = Convert.ToDecimal(valeur);
                                // The sign of a total price is kept. A total is applied directly
                                // when the line has no price, is IsVteRFS, or the amount does not
                                // exceed |PV × qty|; only an increase needs the price right. For
                                // example, with PV 10 and qty 3, a total of 25 is applied
                                // directly, while 35 asks for authorization.
                                if (ligVte.PV == decimal.Zero || ligVte.IsVteRFS || Math.Abs(pvt) <= Math.Abs(ligVte.PV * ligVte.QT_Vte))
                                {
                                    ligVte.PVT = pvt;
                                    AfficheDetail(_FenetreVente.ListDetvte, e.Ligne, _FenetreVente.ListDetvte.PVT);
                                }
                                else
                                {
                                    VBVerrouNext.Autorisation(new ContexteFrontEnd(new DesignProgress.Traitment()), CSTRights.Vente.MODIFPXVTE, CSTRights.Vente.MODIFPXVTE_2, _FenetreVente.GetForm(), _MetierJourneeVente.GetUMsgLogEntVte(), () =>
                                    {
                                        ligVte.PVT = pvt;
                                        AfficheDetail(_FenetreVente.ListDetvte, e.Ligne, _FenetreVente.ListDetvte.PVT);
                                    }, () => AfficheDetail(_FenetreVente.ListDetvte, e.Ligne, header));
                                }
                            }
                            else if (header == _FenetreVente.ListDetvte.Statut)
                            {
                                // The status is taken from the first element of the combo value.
                                ligVte.Statut = (StatutVte)((object[])valeur)[0];
                            }
                            else if (header == _FenetreVente.ListDetvte.Defectueux)
                            {
                                // The defective flag comes from the combo choice. If the line has
                                // no defect message yet, the message dialog opens so one can be
                                // entered.
                                ligVte.Defectueux = (CarteDefaut)((object[])valeur)[0] == CarteDefaut.Oui ? true : false;
                                if (ligVte.MessageDefectueux == "")
                                    Ventes.GestionVente.MessageDefectueux.Appel(ligVte, _FenetreVente.GetForm());
                            }
                            // Common redisplay of the edited cell for the discount, price, status
                            // and defective columns.
                            AfficheDetail(detvte, e.Ligne, header);
                        }
                    }
                    else e.Valide = false;
                }
            }
        }
    }
}
