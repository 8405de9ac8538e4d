/*
 * Turns a chosen payment method into a settlement line on the current sale debit, and runs the
 * rights checks around payments, refund-to-refund balances, unit-price edits and gift vouchers.
 * _AutoriseReglement maps the method's behaviour flags to a pair of rights through _DroitReglement
 * and asks VBVerrou.Autorisation; its validate callback calls _TraitementReglement again with the
 * approving profile. _TraitementReglement either performs an action that is not a payment (end of
 * debit, F11, F9) or finds or creates a TModReg in _DebitEncours.ModRegs. It then sets that line's
 * amount from a forced amount, a percentage of TotalDetVte or _TotalDebit, according to the flags.
 * Closing goes through _ControleSoldeFT and _ControleRemboursement, which may ask for approval
 * before starting the supplied Traitment. Callbacks receive their data as an object array, and
 * each validate method relies on the index order of that array.
 */
using System;
using System.Windows.Forms;
using GestionBase;
using RepMetier;
using AvForm;
using Listes;
using RepCommon;
using AvControl;
using IOLicence;
using ExtractionWindow;
using DesignProgress;
using logger;
using TemplateObjet;

using Parametre;
using ImpressionDirect;
using GestionBase.ClassWrite;
using quaveZa;
using LectureCodeBarres;
using RepGestionBase.Utilitaire.MessageLog;
using AvSaisie.Lieur;
using GestionBase.ClassWrite.StuctureTable;
using norroZo;
using AvSaisie;

namespace Ventes
{
    /// <summary>
    /// toutes les méthodes public qui prépare les caches
    /// les méthodes qui commance par _ sont les methode de travail
    /// les methode qui commance par Form sont les interface de comuniocation avec la fenêtre hote
    /// </summary>
    public partial class OVentes : IOVentes
    {
        #region Methode prive
        #region Message FC
        /// <summary>
        /// Checks whether a cash float line may stand on this debit. Live lines (Quarantaine Aucun)
        /// are counted, and the first two are kept as regplus and regMoins. A lone live float, or a
        /// float followed by a refund-to-refund, is accepted unless _ErreurFC objects. Any other
        /// mix, including a list whose lines are all quarantined, shows message 150994968, sends
        /// Alt+A and returns true. An empty list returns false.
        /// </summary>
        private bool _MessageFc()
        {
            if (_DebitEncours.ModRegs.Count != 0)
            {
                int Nb = 0;
                TModReg regplus = null;
                TModReg regMoins = null;
                // Nb keeps growing past two, so a third live line sends the check to the rejecting
                // branch.
                foreach (TModReg rg in _DebitEncours.ModRegs)
                {
                    if (rg.Quarantaine == TypeQuarantaine.Aucun)
                    {
                        switch (Nb)
                        {
                            case 0:
                                Nb++;
                                regplus = rg;
                                break;
                            case 1:
                                Nb++;
                                regMoins = rg;
                                break;
                            default:
                                Nb++;
                                break;
                        }
                    }
                }
                // Order in ModRegs matters. Live lines [float] pass here and [float,
                // refund-to-refund] pass the next test. [refund-to-refund, float] or [float, cash]
                // fall to the rejecting branch.
                if (Nb == 1 && (regplus.Reglement.ComportementReglement & ComportementReglement.EspecePlus) == ComportementReglement.FondDeCaisse)
                {
                    if (_ErreurFC())
                    {
                        // An accepted shape still returns true when _ErreurFC objects; otherwise
                        // execution falls through to return false.
                        return true;
                    }
                }
                else if (Nb == 2 && (regplus.Reglement.ComportementReglement & ComportementReglement.EspecePlus) == ComportementReglement.FondDeCaisse
                    && (regMoins.Reglement.ComportementReglement & ComportementReglement.EspecePlus) == ComportementReglement.AvoirAAvoir)
                {
                    if (_ErreurFC())
                    {
                        return true;
                    }
                }
                else
                {
                    new VCtrlHotSpot(_FenetreVente.ControlRecherche, 150994968);
                    // SendKeys sends Alt+A to the window that has focus, right after the message
                    // hotspot is placed on the search box.
                    System.Windows.Forms.SendKeys.Send("%a");
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Rejects a float once the debit already holds article lines or a readable customer card.
        /// It shows the same message and Alt+A as _MessageFc. Otherwise it returns false so the
        /// float is kept.
        /// </summary>
        private bool _ErreurFC()
        {
            if (_DebitEncours.DetVtes.Count != 0 || (this.InfoVente.Carte != null && this.InfoVente.Carte.ReadOk()))
            {
                new VCtrlHotSpot(_FenetreVente.ControlRecherche, 150994968);
                System.Windows.Forms.SendKeys.Send("%a");
                return true;
            }
            return false;
        }
        #endregion
        #region Reglement
        /// <summary>
        /// Applies one payment method to _DebitEncours. A nonzero Montant wins over a nonzero
        /// Pourcentage, and both win over the computed default amount. The method's flags decide
        /// whether an existing line is reused, which amount is proposed and which settlement column
        /// gets the cursor. The computed paths finish by sending Alt+R and opening the first cell
        /// for entry.
        /// </summary>
        private void _TraitementReglement(TReglement Reglement, string No_Profil, decimal Montant, decimal Pourcentage)
        {
            TModReg Rg = null;
            #region Autre activité que le règlement
            // Only FinDechangement, ImpSuspendu and Encaissement leave early here. Any other value
            // under the ForceAll mask falls through to normal line handling.
            switch (Reglement.ComportementReglement & ComportementReglement.ForceAll)
            {

                case ComportementReglement.FinDechangement:
                    // Ending is skipped when there is no current debit or the sale is being
                    // modified. Either way, the search box is cleared and refocused afterwards.
                    if (_DebitEncours != null && !this.EnModif)
                    {
                        // When the member's family address has no postal code, one is asked for
                        // only if localisation is enabled and the debit has no cash float line.
                        // Otherwise the debit is closed without a postal code being set here.
                        if (this.InfoVente.Membre == null || this.InfoVente.Membre.FamilleClient == null
                            || this.InfoVente.Membre.FamilleClient.Adresses == null
                            || this.InfoVente.Membre.FamilleClient.Adresses.Code_Postal == "")
                        {
                            if (quaveZa.ParamVente.OptionVente.Localisation && _DebitEncours.ModRegs.RechercherReg(ComportementReglement.FondDeCaisse) == null)
                            {
                                SaisieCodePostal nsc = new SaisieCodePostal();
                                if (quaveZa.ParamVente.OptionVente.ForceSaisieLocalisation)
                                { 
                                    nsc.activeSaisieForcee();
                                }
                                // The dialog is owned, and its result arrives through this
                                // handler. FinDeDebit therefore runs later and only on OK, while
                                // this method goes straight on to clear the search box.
                                nsc.ApresParentReactive += delegate(Object sender, EventArgs e)
                                {
                                    if (((Form)sender).DialogResult == System.Windows.Forms.DialogResult.OK)
                                    {
                                            _DebitEncours.CodePostal = ((SaisieCodePostal)sender).CP;
                                            FinDeDebit();
                                        
                                    }
                                };
                                nsc.ShowOwned(_FenetreVente.GetForm());
                            }
                            else
                            {
                                // A true result from FinDeDebit returns without touching the
                                // search box. False falls through to clear and refocus it.
                                if (FinDeDebit())
                                { 
                                    return; 
                                }
                            }

                        }
                        else
                        {
                            // A member postal code is copied onto the debit before closing, so no
                            // dialog is shown in this case.
                            _DebitEncours.CodePostal = this.InfoVente.Membre.FamilleClient.Adresses.Code_Postal;
                            if (FinDeDebit())
                            { 
                                return; 
                            }
                        }
                    }
                    _FenetreVente.ControlRecherche.Text = "";
                    _FenetreVente.ControlRecherche.Focus();
                    return;
                case ComportementReglement.ImpSuspendu:
                    ActionKey(Keys.F11);
                    return;
                case ComportementReglement.Encaissement:
                    ActionKey(Keys.F9);
                    return;                
            }
            #endregion
            #region Ajout règlement
            // With every MonnaieRendue bit set, a line of the same Type_Reg already on the debit
            // is reused instead of adding a second one.
            if ((Reglement.ComportementReglement & ComportementReglement.MonnaieRendue) == ComportementReglement.MonnaieRendue)
            {
                Rg = _DebitEncours.ModRegs.RechercherReg(Reglement.Type_Reg);
            }
            else if ((Reglement.ComportementReglement & ComportementReglement.EspecePlus) == ComportementReglement.AvoirAAvoir)
            {
                // An existing refund-to-refund line is reused. If it is live, a nonzero Montant
                // replaces its amount and the line's amount is added to _TotalDebit. A quarantined
                // one is revived below without that addition.
                Rg = _DebitEncours.ModRegs.RechercherReg(ComportementReglement.AvoirAAvoir);
                if (Rg != null && Rg.Quarantaine == TypeQuarantaine.Aucun )
                {
                    if (Montant != decimal.Zero)
                    {
                        Rg.Rg = Montant;
                    }
                    _TotalDebit += Rg.Rg;
                } 
            }
            if (Rg == null)
            {
                // Methods that need an entered currency stop with error 150994956 when
                // InfoVente.SDMonnaie is not set. The settlement list is focused and the debit
                // redrawn before the throw. This test runs only when a new line is about to be
                // created.
                if ((Reglement.ComportementReglement & ComportementReglement.SaisieDevise) != 0 && this.InfoVente.SDMonnaie == null)
                {
                    _FenetreVente.ListReglement.ActiveFocus = true;
                    AfficheDebit(_DebitEncours);
                    throw new UEG_Exception(150994956);
                }
                // A new line is tied to the debit through No_LigVte and appended to ModRegs.
                Rg = new TModReg();
                Rg.SetReglement(Reglement);
                Rg.No_LigVte = _DebitEncours.No_Interne;
                _DebitEncours.ModRegs.Add(Rg);
            }
            else
            { 
                // Reusing a line clears any quarantine, so a line marked for removal becomes live
                // again.
                Rg.Quarantaine = TypeQuarantaine.Aucun;
            }
            #endregion
            // The profile is recorded on the line whether it is new or reused. It is either the
            // caller's profile or the approving one passed by _ValideAutoriseReglement.
            Rg.No_Profil = No_Profil;
            #region recherche de la gestion du tpe
            // _VerrouFT stays false on the forced-amount paths below and is set true only before
            // the computed amount.
            _VerrouFT = false;
            #endregion
            #region Gestion montant forcé
            //Permet de connaître la dernière programmation dans la liste des règlements
            _FenetreVente.ListReglement.ActiveFocus = false;
            _FenetreVente.ListReglement.SelectReference = Rg;
            #region Montant forcé
            // A forced amount is taken as given and ends processing without Alt+R and without
            // opening a cell.
            if (Montant != decimal.Zero)
            {
                Rg.Rg = Montant;
                AfficheDebit(_DebitEncours);
                _FenetreVente.ControlRecherche.Text = "";
                _FenetreVente.ControlRecherche.Focus();
                return;
            }
            if (Pourcentage != decimal.Zero)
            {
                // The article total is multiplied by the percentage and rounded with Math.Round's
                // default to-even rule before dividing by 100. Example: TotalDetVte 123.45 and
                // Pourcentage 10 give 1234.5, which rounds to 1234, so the amount is 12.34.
                Rg.Rg = Math.Round(TotalDetVte * Pourcentage) / 100;
                AfficheDebit(_DebitEncours);
                _FenetreVente.ControlRecherche.Text = "";
                _FenetreVente.ControlRecherche.Focus();
                return;
            }
            #endregion
            #region montant de base
            _VerrouFT = true;
            // The computed amount is chosen by behaviour family under the EspecePlus mask.
            switch (Reglement.ComportementReglement & ComportementReglement.EspecePlus)
            {
                // Credit-note use keeps the line's current amount and returns without Alt+R and
                // without opening a cell.
                case ComportementReglement.UtilisationAvoir:
                    #region Utilisation des avoirs
					_FenetreVente.ControlRecherche.Focus();
                    _FenetreVente.ListReglement.SelectReference = Rg;
                    _FenetreVente.ListReglement.ActiveFocus = false;
                    AfficheDebit(_DebitEncours);
                    #endregion
                    return;
                case ComportementReglement.FondDeCaisse:
                    #region  attente FC
                    _FenetreVente.ListReglement.ColSelect = _FenetreVente.DonneeReg.PosIndex;
                    // The float line is already in ModRegs when _MessageFc runs. If the check
                    // objects, the line is removed again and the method returns before the common
                    // redraw.
                    if (_MessageFc())
                    {
						_DebitEncours.SuppressionReglement(Rg);
						return;
					}
						break;
                    #endregion
                default:
					// Forced credit sets no amount. With ForceCreditMax also present the cursor
					// goes back to the search box; otherwise it goes to the position column.
					switch (Reglement.ComportementReglement & ComportementReglement.ForceCreditMin)
					{
						case ComportementReglement.ForceCreditMin:
						{
							#region Credit forcé
							if ((Reglement.ComportementReglement & ComportementReglement.ForceCreditMax) == ComportementReglement.ForceCreditMax)
							{
								_FenetreVente.ControlRecherche.Focus();
							}
							else
							{
								_FenetreVente.ListReglement.ColSelect = _FenetreVente.DonneeReg.PosIndex;
							}
							break;
							#endregion
						}
						default:
						{
							// The remaining flags are tested in this order, and the first match
							// wins.
							if ((Reglement.ComportementReglement & ComportementReglement.Devise) == ComportementReglement.Devise)
							{
								#region Devise
								// For a currency method, the line amount is the whole _TotalDebit.
								// ValeurDevise is that total converted from the sale's currency,
								// using the user's decimal size. When DeviseSup is set, the
								// converted value is then passed through _DeviceSup.
								Rg.ValeurDevise = Rg.Reglement.Monnaies.ToConvert(_TotalDebit, this.InfoVente.Monnaie, Parametre.CurrentUser.Params.Comportement.TailleDecimal);
								Rg.Rg = _TotalDebit;
								if (quaveZa.ParamVente.OptionVente.DeviseSup)
								{
									Rg.ValeurDevise = _DeviceSup(Rg.ValeurDevise);
								}
								_FenetreVente.ListReglement.ColSelect = _FenetreVente.DonneeReg.PosIndex;
								#endregion
							}
							else if ((Reglement.ComportementReglement & ComportementReglement.SaisieDevise) == ComportementReglement.SaisieDevise)
							{
								#region Devise forcé
								// For an entered currency, only ValeurDevise is set, converted
								// through InfoVente.SDMonnaie. The line amount Rg is not assigned
								// on this path.
								Rg.ValeurDevise = this.InfoVente.SDMonnaie.ToConvert(_TotalDebit, this.InfoVente.Monnaie, Parametre.CurrentUser.Params.Comportement.TailleDecimal);

								_FenetreVente.ListReglement.ColSelect = _FenetreVente.DonneeReg.PosIndex; 
								#endregion
							}
							else if ((Reglement.ComportementReglement & ComportementReglement.CaisseCreditHT) == ComportementReglement.CaisseCreditHT)
							{
								#region  Crédit forcé à HT
								Rg.Rg = _TotalDebit;
								_FenetreVente.ListReglement.ColSelect = _FenetreVente.DonneeReg.PosIndex;
								#endregion
							}
							else if ((Reglement.ComportementReglement & ComportementReglement.EspecePlus) == ComportementReglement.FinDechange)
							{
								#region Création d'un avoir entreprise
								// A new company credit note starts at zero.
								Rg.Rg = decimal.Zero;
								_FenetreVente.ListReglement.ColSelect = _FenetreVente.DonneeReg.PosIndex;
								#endregion
							}
							else if ((Reglement.ComportementReglement & ComportementReglement.CaisseDebitMin) == ComportementReglement.CaisseDebitMin)
							{
								#region Débit forcé à 0
								// The debit is clamped at zero from below. A total of 35 gives 35,
								// and a total of -20 gives 0.
								if (_TotalDebit >= decimal.Zero)
								{
									Rg.Rg = _TotalDebit;
								}
								else
								{
									Rg.Rg = decimal.Zero;
								}
								_FenetreVente.ListReglement.ColSelect = _FenetreVente.Montant.PosIndex; 
								#endregion
							}
							else if ((Reglement.ComportementReglement & ComportementReglement.CaisseDebitMax) == ComportementReglement.CaisseDebitMax)
							{
								#region Crédit forcé à 0
								// The credit is clamped at zero from above. A total of -20 gives
								// -20, and a total of 35 gives 0.
								if (_TotalDebit <= decimal.Zero)
								{
									Rg.Rg = _TotalDebit;
								}
								else
								{
									Rg.Rg = decimal.Zero;
								}
								_FenetreVente.ListReglement.ColSelect = _FenetreVente.Montant.PosIndex; 
								#endregion
							}
							else
							{
								#region montant par default
								// With no special flag, the line proposes the whole remaining
								// _TotalDebit.
								Rg.Rg = _TotalDebit;
								_FenetreVente.ListReglement.ColSelect = _FenetreVente.Montant.PosIndex; 
								#endregion
							}
							break;
						}
					}
                    break;
            }
            // Common ending: redraw the debit, send Alt+R, then open the first cell of the
            // settlement list for entry.
            AfficheDebit(_DebitEncours);
            SendKeys.Send("%r");
            _FenetreVente.ListReglement.EditPremiereCase();

            #endregion
            #endregion
        }
        #endregion
        #region Controle Solde FT
        /// <summary>
        /// When ControleSolde is set, approval under the refund-to-refund control rights is
        /// requested before going on; otherwise the refund check runs at once. The trailing
        /// arguments TraitmentFt, login and LigVte become indexes 0, 1 and 2 for
        /// _ValideControleSoldeFT. _CancelVente handles the cancel path.
        /// </summary>
        private void _ControleSoldeFT(bool ControleSolde, DesignProgress.Traitment TraitmentFt, TLigVte LigVte)
        {
            if (ControleSolde)
            {
                //Verification des droits AvoirAAvoir
                MsgLogin login = new MsgLogin();
                login.Caisse = this.InfoVente.Caisse;
                login.CodeMagasin = this.InfoVente.Code_Magasin;
                login.Date = this.InfoVente.Date_Vte;
                login.Nofication = true;
                IOLicence.CSTRights DroitRc = CSTRights.WVente_AvoirAAvoir_Controle;
                IOLicence.CSTRights QuestionRc = CSTRights.WVente_AvoirAAvoir_Question;

                if (!AvControl.VBVerrou.Autorisation(DroitRc,
                    QuestionRc,
                    _FenetreVente.GetForm(), login,
                    new TemplateDelegateP<object>(_ValideControleSoldeFT), new TemplateDelegateP<object>(_CancelVente), TraitmentFt, login, LigVte))
                {
                    // A false result from Autorisation shows message 150994974 on the search box.
                    new VCtrlHotSpot(_FenetreVente.ControlRecherche, 150994974);
                }

            }
            else
            {
                _ControleRemboursement(LigVte, TraitmentFt);
            }
        }
        /// <summary>
        /// After approval, every detail line of the sale is stamped with the approving profile. The
        /// refund check then continues with the same Traitment.
        /// </summary>
        private void _ValideControleSoldeFT(params Object[] Parametre)
        {
            TLigVte LigVte = (TLigVte)Parametre[2];
            MsgLogin login = (MsgLogin)Parametre[1];
            foreach (TDetVte detvte in LigVte.DetVtes)
            {
                detvte.No_Profil = login.No_Profil;
            }
            _ControleRemboursement(LigVte, (Traitment)Parametre[0]);
        }
        #endregion
        #region Gestion Verrou de saisie
        /// <summary>
        /// Locks or unlocks the search box, the note box and both lists together, and records the
        /// state in _Verrou. _CancelVente calls this with false.
        /// </summary>
        private void _VerrouSaisie( bool Actif )
        {
            _FenetreVente.ControlRecherche.Enabled = !Actif;
            _FenetreVente.ControlNote.Enabled = !Actif;
            _FenetreVente.ListDetvte.Enabled = !Actif;
            _FenetreVente.ListReglement.Enabled = !Actif;
            _Verrou = Actif;
        }

        #endregion
        #region Remboursement
        /// <summary>
        /// Decides whether the outgoing refund-to-refund needs approval, using the rule in the
        /// comment below. It then either asks for approval with the negative-balance rights, or
        /// recalculates totals and starts TraitmentFt directly.
        /// </summary>
        private void _ControleRemboursement(TLigVte LigVte, Traitment TraitmentFt)
        {
            bool Controle = false;
            // Approval is needed when a live outgoing refund-to-refund is not exactly offset by a
            // live cash float, or exceeds the incoming refund-to-refund, or has no incoming one.
            // Example: out -50 with float 50 passes; out -50 with float 40 asks.
            TModReg AvoirAAvoir = LigVte.ModRegs.RechercherRegMoins(ComportementReglement.AvoirAAvoir);
            if (AvoirAAvoir != null && AvoirAAvoir.Quarantaine == TypeQuarantaine.Aucun)
            {
                TModReg Reg = LigVte.ModRegs.RechercherReg(ComportementReglement.FondDeCaisse);
                if (Reg != null && Reg.Quarantaine == TypeQuarantaine.Aucun )
                {
                    if (AvoirAAvoir.Rg != -Reg.Rg)
                    {
                        Controle = true;
                    }
                }
                else
                {
                    TModReg RegPlus = LigVte.ModRegs.RechercherRegPlus(ComportementReglement.AvoirAAvoir);
                    if (RegPlus != null && RegPlus.Quarantaine == TypeQuarantaine.Aucun )
                    {
                        // Without a live float, an incoming 30 against an outgoing -50 asks for
                        // approval because 30 < 50. An incoming 60 passes.
                        if (RegPlus.Rg < -AvoirAAvoir.Rg)
                        {
                            Controle = true;
                        }
                    }
                    else
                    {
                        Controle = true;
                    }
                }
            }

            if (Controle)
            {
                //Verification des droits AvoirAAvoir
                MsgLogin login = new MsgLogin();
                login.Caisse = this.InfoVente.Caisse;
                login.CodeMagasin = this.InfoVente.Code_Magasin;
                login.Date = this.InfoVente.Date_Vte;
                login.Nofication = true;
                IOLicence.CSTRights DroitRc = CSTRights.WVente_AvoirAAvoir_NegatifControle;
                IOLicence.CSTRights QuestionRc = CSTRights.WVente_AvoirAAvoir_NegatifQuestion;
                // The data order TraitmentFt, login, AvoirAAvoir matches the indexes read in
                // _ValideRemboursement. A false result shows message 150995020.
                if (!AvControl.VBVerrou.Autorisation(DroitRc,
                    QuestionRc,
                    _FenetreVente.GetForm(),
                    login,
                    new TemplateDelegateP<object>(_ValideRemboursement), new TemplateDelegateP<object>(_CancelVente),
                    new object[] { TraitmentFt, login, AvoirAAvoir }))
                {
                    new VCtrlHotSpot(_FenetreVente.ControlRecherche, 150995020);
                }

            }
            else
            {
                // When no approval is needed, totals are recalculated and a nonzero _TotalDebit
                // shows message 150994987. The message does not stop processing: TraitmentFt is
                // started with the sale form either way.
                _ReCalculTotalReg(false);
                _ReCalculTotalDetvte();
                if (_TotalDebit != decimal.Zero)
                {
                    new VCtrlHotSpot(_FenetreVente.ControlRecherche, 150994987);
                }
                TraitmentFt.BeginExecute(_FenetreVente.GetForm());
            }
        }

        /// <summary>
        /// Cancel path shared by the approval requests: it unlocks input, clears the search box and
        /// resets _Validation.
        /// </summary>
        private void _CancelVente(params Object[] Parametre)
        {
            _VerrouSaisie(false);
            // Setting a space first makes the empty assignment an actual change of value, even
            // when the box was already empty.
            _FenetreVente.ControlRecherche.Text = " ";
            _FenetreVente.ControlRecherche.Text = "";
            _FenetreVente.ControlRecherche.Focus();
            _Validation = false;
        }

        /// <summary>
        /// Approved path of _ControleRemboursement. It does the same total recalculation and
        /// message as the direct path, then writes the approving profile on the outgoing
        /// refund-to-refund line before TraitmentFt starts.
        /// </summary>
        private void _ValideRemboursement(params Object[] Parametre)
        {
            _ReCalculTotalReg(false);
            _ReCalculTotalDetvte();
            if (_TotalDebit != decimal.Zero)
            {
                new VCtrlHotSpot(_FenetreVente.ControlRecherche, 150994987);
            }
            MsgLogin login = (MsgLogin)Parametre[1];
            ((TModReg)Parametre[2]).No_Profil = login.No_Profil;
            ((Traitment)Parametre[0]).BeginExecute(_FenetreVente.GetForm());
        }
        #endregion

        #region Autorisation
        /// <summary>
        /// Any ForceAll bit skips the rights check and returns true. Otherwise approval is
        /// requested with the rights chosen by _DroitReglement, and false is returned whatever the
        /// outcome, leaving the payment to _ValideAutoriseReglement. When Autorisation returns
        /// true, No_Profil is also updated through the ref parameter from the login.
        /// </summary>
        private bool _AutoriseReglement(TReglement Reglement, ref string No_Profil, decimal Montant, decimal Pourcentage)
        {
            if ((Reglement.ComportementReglement & ComportementReglement.ForceAll) != ComportementReglement.Aucun)
            {
                return true;
            }
            MsgLogin login = new MsgLogin();
            login.Caisse = this.InfoVente.Caisse;
            login.CodeMagasin = this.InfoVente.Code_Magasin;
            login.Date = this.InfoVente.Date_Vte;
            login.Nofication = true;
            IOLicence.CSTRights DroitRc;
            IOLicence.CSTRights QuestionRc;
            _DroitReglement(Reglement.ComportementReglement, out DroitRc, out QuestionRc);
            if (AvControl.VBVerrou.Autorisation(DroitRc,
                QuestionRc,
                _FenetreVente.GetForm(),
                login,
                new TemplateDelegateP<object>(_ValideAutoriseReglement),
                new object[] { Reglement, login, No_Profil, Montant, Pourcentage }))
            {
                No_Profil = login.No_Profil;
            }
            return false;
        }

        /// <summary>
        /// Reads the method at index 0, the amount and percentage at indexes 3 and 4, and the
        /// profile from the login at index 1, all from the array built in _AutoriseReglement. It
        /// then applies the payment.
        /// </summary>
        private void _ValideAutoriseReglement(params Object[] Parametre)
        {
            MsgLogin login = (MsgLogin)Parametre[1];
            decimal montant = (decimal)Parametre[3];
            decimal pourcentage = (decimal)Parametre[4];
            _TraitementReglement((TReglement)Parametre[0], login.No_Profil, montant, pourcentage);
        }

        /// <summary>
        /// A line with PV zero or an unreadable Critmod may change price freely, so the method
        /// returns true. Otherwise approval with the amount-entry rights is requested and false is
        /// returned, so the new price is applied only by _ValidePVU.
        /// </summary>
        private bool _AutoriseModifPVU(TDetVte Detvte, decimal PVU)
        {
            if (Detvte.PV == decimal.Zero || !Detvte.Critmod.ReadOk())
            {
                return true;
            }

            MsgLogin login = new MsgLogin();
            login.Caisse = this.InfoVente.Caisse;
            login.CodeMagasin = this.InfoVente.Code_Magasin;
            login.Date = this.InfoVente.Date_Vte;
            login.Nofication = true;
            IOLicence.CSTRights DroitRc = CSTRights.WVente_SaisieMontant_Controle;
            IOLicence.CSTRights QuestionRc = CSTRights.WVente_SaisieMontant_Question;

            AvControl.VBVerrou.Autorisation(DroitRc,
                QuestionRc,
                _FenetreVente.GetForm(),
                login,
                new TemplateDelegateP<object>(_ValidePVU), new TemplateDelegateP<object>(_CancelPVU),
                new object[] { Detvte, PVU, login });
            return false;
        }

        private void _ValidePVU(params Object[] Parametre)
        {
            TDetVte detvte = (TDetVte)Parametre[0];
            // The entered price is taken as an absolute value. Example: -12.50 becomes 12.50, and
            // with QT_Vte 3 the PVTHS cell shows 37.50.
            decimal pvu = Math.Abs((decimal)Parametre[1]);
            detvte.PV = pvu;
            ChangePVT(detvte, detvte.PV * detvte.QT_Vte);
            // The values are written into the row currently selected in ListDetvte. The selection
            // must therefore still be on the edited line when approval completes.
            _FenetreVente.ListDetvte.Items[_FenetreVente.ListDetvte.Selected].data[_FenetreVente.PVU.Index].donnee = pvu;
            _FenetreVente.ListDetvte.Items[_FenetreVente.ListDetvte.Selected].data[_FenetreVente.PVT.Index].donnee = detvte.PVT;
            _FenetreVente.ListDetvte.Items[_FenetreVente.ListDetvte.Selected].data[_FenetreVente.PVTHS.Index].donnee = pvu * detvte.QT_Vte;
            _FenetreVente.ListDetvte.Items[_FenetreVente.ListDetvte.Selected].data[10].donnee = detvte.PVTTC_Theo;
            // Totals are recomputed after the line changes, and the list is repainted afterwards.
            _ReCalculTotalDetvte();
            _FenetreVente.ListDetvte.Invalidate();
        }

        /// <summary>
        /// Cancel leaves the line's PV as it was and only repaints the list.
        /// </summary>
        private void _CancelPVU(params Object[] Parametre)
        {
            _FenetreVente.ListDetvte.Invalidate();
        }
        #endregion

        #region Elément de chargement
        /// <summary>
        /// Maps payment behaviour flags to a control right and a question right, both starting as
        /// Aucun. Vault methods (all Coffre bits set) are matched on the whole value, so any extra
        /// flag sends them to the combined debit/credit rights. Other methods switch on the
        /// EspecePlus family, and several pick a debit variant when CaisseDebitMin is fully set.
        /// </summary>
        private void _DroitReglement(ComportementReglement ComportementReglement, out IOLicence.CSTRights DroitRc, out IOLicence.CSTRights QuestionRc)
        {
            DroitRc = CSTRights.Aucun;
            QuestionRc = CSTRights.Aucun;
            if ((ComportementReglement & ComportementReglement.Coffre) == ComportementReglement.Coffre)
            {
                switch (ComportementReglement)
                {
                    case ComportementReglement.CoffreEspece_Debit:
                        DroitRc = CSTRights.WVente_Coffre_Debit_Controle;
                        QuestionRc = CSTRights.WVente_Coffre_Debit_Question;
                        break;
                    case ComportementReglement.CoffreEspece_Credit:
                        if ((ComportementReglement & ComportementReglement.CaisseCreditHT) == ComportementReglement.CaisseCreditHT)
                        {
                            DroitRc = CSTRights.WVente_Coffre_Credit_Force_Controle;
                            QuestionRc = CSTRights.WVente_Coffre_Credit_Force_Question;
                        }
                        else
                        {
                            DroitRc = CSTRights.WVente_Coffre_Credit_Controle;
                            QuestionRc = CSTRights.WVente_Coffre_Credit_Question;
                        }
                        break;
                    default:
                        DroitRc = CSTRights.WVente_Coffre_DebitCredit_Controle;
                        QuestionRc = CSTRights.WVente_Coffre_DebitCredit_Question;
                        break;
                }
                return;
            }
            // This switch is reached only when not all Coffre bits are set.
            switch (ComportementReglement & ComportementReglement.EspecePlus)
            {
                case ComportementReglement.SurPlusMince:
                    DroitRc = CSTRights.WVente_SurPlusMince;
                    QuestionRc = CSTRights.WVente_SurPlusMince_Question;
                    return;
                case ComportementReglement.SurPlus:
                    if ((ComportementReglement & ComportementReglement.CaisseDebitMin) == ComportementReglement.CaisseDebitMin)
                    {
                        DroitRc = CSTRights.WVente_SurPlus_Debit;
                        QuestionRc = CSTRights.WVente_SurPlus_Debit_Question;
                        return;
                    }
                    DroitRc = CSTRights.WVente_SurPlus;
                    QuestionRc = CSTRights.WVente_SurPlus_Question;
                    return;
                case ComportementReglement.AvoirAAvoir:
                    DroitRc = CSTRights.WVente_AvoirAAvoir_Reglement_Controle;
                    QuestionRc = CSTRights.WVente_AvoirAAvoir_Reglement_Question;
                    return;
                case ComportementReglement.Encaissement:
                    DroitRc = CSTRights.WVente_Encaissement_Controle;
                    QuestionRc = CSTRights.WVente_Encaissement_Question;
                    return;
                case ComportementReglement.BonCadeau:
                    if ((ComportementReglement & ComportementReglement.CaisseDebitMin) == ComportementReglement.CaisseDebitMin)
                    {
                        DroitRc = CSTRights.WVente_BonCadeau_Debit_Controle;
                        QuestionRc = CSTRights.WVente_BonCadeau_Debit_Question;
                        return;
                    }
                    DroitRc = CSTRights.WVente_BonCadeau_Controle;
                    QuestionRc = CSTRights.WVente_BonCadeau_Question;
                    return;
                case ComportementReglement.Avance:
                    if ((ComportementReglement & ComportementReglement.CaisseDebitMin) == ComportementReglement.CaisseDebitMin)
                    {
                        DroitRc = CSTRights.WVente_Avance_Debit_Controle;
                        QuestionRc = CSTRights.WVente_Avance_Debit_Question;
                        return;
                    }
                    DroitRc = CSTRights.WVente_Avance_Controle;
                    QuestionRc = CSTRights.WVente_Avance_Question;
                    return;
                case ComportementReglement.ValeurEscompte:
                    if ((ComportementReglement & ComportementReglement.CaisseDebitMin) == ComportementReglement.CaisseDebitMin)
                    {
                        DroitRc = CSTRights.WVente_ValeurEscompte_Debit_Controle;
                        QuestionRc = CSTRights.WVente_ValeurEscompte_Debit_Question;
                        return;
                    }
                    DroitRc = CSTRights.WVente_ValeurEscompte_Controle;
                    QuestionRc = CSTRights.WVente_ValeurEscompte_Question;
                    return;
                case ComportementReglement.Retenue:
                    if ((ComportementReglement & ComportementReglement.CaisseDebitMin) == ComportementReglement.CaisseDebitMin)
                    {
                        DroitRc = CSTRights.WVente_Retenue_Debit;
                        QuestionRc = CSTRights.WVente_Retenue_Debit_Question;
                        return;
                    }
                    DroitRc = CSTRights.WVente_Retenue;
                    QuestionRc = CSTRights.WVente_Retenue_Question;
                    return;
                case ComportementReglement.FinDechange:
                    DroitRc = CSTRights.WVente_FinDeChange;
                    QuestionRc = CSTRights.WVente_FinDeChange_Question;
                    return;
                case ComportementReglement.ImpSuspendu:
                    DroitRc = CSTRights.WVente_ImpSuspendu_Controle;
                    QuestionRc = CSTRights.WVente_ImpSuspendu_Question;
                    return;
                case ComportementReglement.FondDeCaisse:
                    DroitRc = CSTRights.WVente_FondDeCaisse;
                    QuestionRc = CSTRights.WVente_FondDeCaisse_Question;
                    return;
                case ComportementReglement.Espece:
                    if ((ComportementReglement & ComportementReglement.CaisseDebitMin) == ComportementReglement.CaisseDebitMin)
                    {
                        DroitRc = CSTRights.WVente_Espece_Debit_Controle;
                        QuestionRc = CSTRights.WVente_Espece_Debit_Question;
                        return;
                    }
                    DroitRc = CSTRights.WVente_Espece_Controle;
                    QuestionRc = CSTRights.WVente_Espece_Question;
                    return;
                case ComportementReglement.CoffreEspece_Debit:
                    DroitRc = CSTRights.WVente_CoffreEspece_Debit_Controle;
                    QuestionRc = CSTRights.WVente_CoffreEspece_Debit_Question;
                    return;
                case ComportementReglement.UtilisationAvoir:
                    if ((ComportementReglement & ComportementReglement.CaisseDebitMin) == ComportementReglement.CaisseDebitMin)
                    {
                        DroitRc = CSTRights.WVente_UtilisationAvoir_Debit_Controle;
                        QuestionRc = CSTRights.WVente_UtilisationAvoir_Debit_Question;
                        return;
                    }
                    DroitRc = CSTRights.WVente_UtilisationAvoir_Controle;
                    QuestionRc = CSTRights.WVente_UtilisationAvoir_Question;
                    return;
                case ComportementReglement.CoffreEspece_Credit:
                    if ((ComportementReglement & ComportementReglement.CaisseCreditHT) == ComportementReglement.CaisseCreditHT)
                    {
                        DroitRc = CSTRights.WVente_CoffreEspece_Credit_Force_Controle;
                        QuestionRc = CSTRights.WVente_CoffreEspece_Credit_Force_Question;
                        return;
                    }
                    DroitRc = CSTRights.WVente_CoffreEspece_Credit_Controle;
                    QuestionRc = CSTRights.WVente_CoffreEspece_Credit_Question;
                    return;
                // Outside the listed families, forced credit without ForceCreditMax gets its own
                // rights, and with both bits it gets Interdit. Devise is tested next, and the
                // generic payment rights cover the rest.
                default:
                    if ((ComportementReglement & ComportementReglement.ForceCreditMin) == ComportementReglement.ForceCreditMin)
                    {
                        if ((ComportementReglement & ComportementReglement.ForceCreditMax) != ComportementReglement.ForceCreditMax)
                        {
                            DroitRc = CSTRights.WVente_CreditForce_Controle;
                            QuestionRc = CSTRights.WVente_CreditForce_Question;
                            return;
                        }
                        DroitRc = CSTRights.Interdit;
                        QuestionRc = CSTRights.Interdit;
                        return;
                    }
                    if ((ComportementReglement & ComportementReglement.Devise) == ComportementReglement.Devise)
                    {
                        DroitRc = CSTRights.WVente_Devise_Controle;
                        QuestionRc = CSTRights.WVente_Devise_Question;
                        return;
                    }
                    DroitRc = CSTRights.WVente_Reglement_Controle;
                    QuestionRc = CSTRights.WVente_Reglement_Question;
                    return;
            }
        }
        #endregion

        #region Creation bon cadeau
        /// <summary>
        /// Loads voucher No_Bon as of the sale date and builds a matching payment method, handing
        /// both to ValidationChequeComplete. The row handler reads the code at index 0 and the date
        /// at index 1 of the context array, the same order as the BeginExecute arguments.
        /// </summary>
        public void AddBon(string No_Bon)
        {
            Traitment Trait = new Traitment();
            Trait.TraitmentProc += delegate(Traitment Source, ProgressStats Stats)
            {

                global::RepGestionSQL.SQLDirectReader Reader = new global::RepGestionSQL.SQLDirectReader(LienSGBDM.SGBDM.ListeConnexions);
                Reader.ContextData = Source.ContextData;
                Reader.RawTraitement += delegate(RepGestionSQL.SQLDirectReader Reader2)
                {
                    TBon Bon = TBon.CreateOnBon((string)((object[])Reader2.ContextDatas)[0], Reader2);
                    // Voucher types not listed here leave ComReg at 0.
                    ComportementReglement ComReg = 0;
                    switch (Bon.Type_Bon)
                    {
                        case TType_Bon.Avance:
                            ComReg = ComportementReglement.Avance;
                            break;
                        case TType_Bon.BonCadeau:
                            ComReg = ComportementReglement.BonCadeau;
                            break;
                        case TType_Bon.Retenue:
                            ComReg = ComportementReglement.Retenue;
                            break;
                        case TType_Bon.SurPlus:
                            ComReg = ComportementReglement.SurPlus;
                            break;
                        case TType_Bon.Valeur_escompte:
                            ComReg = ComportementReglement.ValeurEscompte;
                            break;
                    }
                    TReglement Reg = TReglement.CreateOnCR( ComReg, ComportementReglement.ModeReg, (System.DateTime)((object[])Reader2.ContextDatas)[1], Reader2 );
                    // The pair Bon, Reg is returned through ContextReturnData, then copied to the
                    // Traitment for the completion handler.
                    Reader2.ContextReturnData = new Object[]{ Bon, Reg };
                };
                Reader.Execute(Source);
                Source.ContextReturnData = Reader.ContextReturnData;
            };
            Trait.TraitmentComplete += new Traitment.TraitmentCompleteEventHandler(ValidationChequeComplete);
            Trait.BeginExecute(_FenetreVente.GetForm(), No_Bon, this.InfoVente.Date_Vte);
        }

        /// <summary>
        /// Returns true when a line not marked Suppression already carries a return voucher with
        /// the same code. Lines in other quarantine states still count as entered.
        /// </summary>
        private bool _BonDejaSaisie(TBon bon)
        {
            bool _BonDejaSaisie = false;
            foreach (TModReg Rg in _DebitEncours.ModRegs)
            {
                if (Rg.Quarantaine != TypeQuarantaine.Suppression
                    && Rg.BonRetour.ReadOk()
                    && Rg.BonRetour.Code.Code == bon.Code.Code)
                {
                    _BonDejaSaisie = true;
                    break;
                }
            }
            return _BonDejaSaisie;
        }
        #endregion
        #endregion
    }
}
