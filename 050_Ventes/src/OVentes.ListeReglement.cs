/*
 * Handles editing in the sale window's payment list: it checks each edited cell, decides which
 * cells may be edited, and reacts when the card payment terminal returns. ListReglement_ValideEdit
 * reads the value from the column's edit control and writes it onto the row's TModReg object and
 * its grid cell. It then calls _ReCalculTotalReg, and _CalCulCarte at the end of every path that
 * does not return early. Depending on the payment's ComportementReglement flags, it caps gift or
 * prepaid card amounts, caps manual discounts, refreshes tax-free rows, starts the card terminal,
 * reads a card code in the background, or adds or updates the change row. ListReglement_SelectEdit
 * moves editing between the amount and data columns, and ListReglement_CanEditLine refuses edits
 * on locked rows. The handlers share _DebitEncours, whose ModRegs list is indexed in the same
 * order as the grid rows, together with _TotalDebit, _RenduMonnaies, _VerrouFT and the grid's edit
 * controls.
 */
using System;
using System.Data.SqlClient;
using System.Windows.Forms;
using LoadResources;
using TemplateRecord;
using TemplateObjet;
using TemplateObjet.API;
using norroZo;
using DesignProgress;
using logger;
using Browse;
using Listes;
using AvTextBox; 
using RepGestionBase;
using RepCommon;
using RepClient;
using RepMetier;
using AvSaisie;
using AvSaisie.Lieur;
using GestionBase.ClassWrite;
using GestionVte;
using LienSGBDM;
using quaveZa;
using RepGestionSQL;
using GestionVteBis;
using GestionVteBis.Cartepaiement;
using ProtConcert;
using InfosReaders;
using AvForm;
using Port;

namespace Ventes
{
    public partial class OVentes : IOVentes
    {
        #region Evènements

        #region Reglement

        /// <summary>
        /// Validation handler for an edited payment cell; setting e.Valide to false reports that
        /// the entry was not accepted. Only the Montant (amount) and DonneeReg (payment data)
        /// columns are handled, and any other column only reaches the final _CalCulCarte call. The
        /// early returns on abandon and on a prepaid card code skip that final call.
        /// </summary>
        private void ListReglement_ValideEdit(object sender, EventArgsEdit e)
        {
            BrowseClassWrites browse = _FenetreVente.ListReglement;
            // Columns are compared by reference against the header objects exposed by
            // _FenetreVente, so the cast must succeed for any column of this list.
            Listes.BColumnHeader col = (Listes.BColumnHeader)browse.Columns[e.Colonne];

            if (col == _FenetreVente.Montant)
            {
                // Gestion de la saisie d'un montant sous champ zéro
                // Pour éviter des problémes de valeur saisie sous champs zéro
                // le contrôle onvalidating de edit montant est renvoyé au onvalidating du contrôle de edit montant
                if (browse.ControlSaisies[_FenetreVente.Montant.TypeSaisie].OnValidating())
                {
                    // Only text that FormatString.IsNumeric accepts is treated as an amount; any
                    // other text is checked against the Abandon keyword further down.
                    object montant = browse.ControlSaisies[_FenetreVente.Montant.TypeSaisie].Donnee;
                    if (TemplateObjet.API.FormatString.IsNumeric(montant.ToString()))
                    {
                        // The grid row is bound to the TModReg being edited, so every change to Rg
                        // below applies directly to that payment.
                        TModReg modreg = (TModReg)(browse.GetChampDeReference(e.Ligne));

                        decimal nv_montant = Convert.ToDecimal(montant);
                        #region Gestion du Chéque cadeau / Carte Alcool
                        // Gift cheque or gift card: the amount may not exceed the card value plus
                        // what this same payment held on the earlier version of the sale line.
                        // Example: card value 30, earlier Rg 20, typed 60 or -60 gives an absolute
                        // value of 60, which exceeds 50, so the amount becomes 50. The sign is
                        // applied afterwards from the flags.
                        if ((modreg.Reglement.ComportementReglement & ComportementReglement.MasqueType) == ComportementReglement.CadeauMatiere)
                        {                          
                            decimal check_total_rg;

                            check_total_rg = 0;
                            // check_total_rg stays 0 for a payment not yet read from storage or
                            // when there is no earlier line version. If several earlier payments
                            // share No_Interne, the last one in the loop wins.
                            if (modreg.ReadOk() && _DebitEncours.LigVteAvant != null)
                            {
                                string GUID_ModRegEntrer = modreg.No_Interne;
                                foreach (TModReg mrlvead in _DebitEncours.LigVteAvant.ModRegs)
                                {
                                    if (mrlvead.No_Interne == GUID_ModRegEntrer)
                                    {
                                        check_total_rg = mrlvead.Rg;
                                    }
                                }
                            }
                            // Pour les chèques cadeaux, le montant saisi est limité
                            // à la valeur de la carte
                            if (Math.Abs(nv_montant) > (modreg.CP_Carte.Valeur + check_total_rg))
                            {
                                nv_montant = modreg.CP_Carte.Valeur + check_total_rg;
                            }

                        }
                        #endregion
                        // Prepaid card with a card loaded: its parameter set must be present in
                        // _CartePrePayee.DicParam, otherwise UEG_Exception with
                        // ErreurParamCarteUnknown is thrown and the edit goes no further.
                        if ((modreg.Reglement.ComportementReglement & ComportementReglement.MasqueType) == ComportementReglement.PaiementPrePaye &&
                            modreg.CP_Carte != null &&
                            modreg.CP_Carte.ReadOk() &&
                            (modreg.Reglement.ComportementReglement & ComportementReglement.MasqueType) == ComportementReglement.PaiementPrePaye)
                        {
                            if (_CartePrePayee.DicParam.ContainsKey(modreg.CP_Carte.No_Cp_Param))
                            {
                                torbeZo.OptionCP op_cp = _CartePrePayee.DicParam[modreg.CP_Carte.No_Cp_Param].OptionCarte;
                                // With ValeurMax set, the amount entered plus the card balance
                                // excluding this payment's earlier amount may not exceed MaxValue.
                                // Example: MaxValue 100, card value 70, earlier Rg 20, typed 80:
                                // 80 + 50 = 130 exceeds 100, so the amount becomes 100 - 50 = 50.
                                if (op_cp.ValeurMax)
                                {
                                    // Gestion de la valeur à null de la valeur de la carte
                                    // reglement renvoie null pour la valeur
                                    // et  pas de check lienCP_Carte, car container a detruire si annule la fe
                                    decimal check_total_rg;

                                    check_total_rg = 0;
                                    if (modreg.ReadOk() && _DebitEncours.LigVteAvant != null)
                                    {
                                        string GUID_ModRegEntrer = modreg.No_Interne;
                                        foreach (TModReg mrlvead in _DebitEncours.LigVteAvant.ModRegs)
                                        {
                                            if (mrlvead.No_Interne == GUID_ModRegEntrer)
                                            {
                                                check_total_rg = mrlvead.Rg;
                                            }
                                        }
                                    }
                                    if (Math.Abs(nv_montant) + (modreg.CP_Carte.Valeur - Math.Abs(check_total_rg)) > op_cp.MaxValue)
                                    {
                                        nv_montant = op_cp.MaxValue - (modreg.CP_Carte.Valeur - Math.Abs(check_total_rg));
                                    }

                                }
                            }
                            else
                            {
                                throw new UEG_Exception((int)Erreur.ErreurParamCarteUnknown);
                            }

                        }

                        // The stored sign follows the flags. A debit encashment is stored
                        // positive, a credit encashment negative, and any other type keeps the
                        // sign typed. Example: typing -15 on a debit payment stores 15.
                        if ((modreg.Reglement.ComportementReglement & ComportementReglement.EncaissementDebit) != 0)
                            modreg.Rg = Math.Abs(nv_montant);
                        else if ((modreg.Reglement.ComportementReglement & ComportementReglement.EncaissementCredit) != 0)
                            modreg.Rg = -Math.Abs(nv_montant);
                        else
                            modreg.Rg = nv_montant;

                        // The cell and the edit control are both reset from Rg, so the display
                        // shows the capped and signed value rather than the raw entry.
                        browse.Items[e.Ligne].data[_FenetreVente.Montant.Index].donnee = modreg.Rg;
                        browse.ControlSaisies[_FenetreVente.Montant.TypeSaisie].Donnee = browse.Items[e.Ligne].data[_FenetreVente.Montant.Index].donnee;

                        // Payment totals are recomputed as soon as Rg changes, before the
                        // discount, tax-free and change logic below reads them.
                        _ReCalculTotalReg();

                        // Manual discount: the TotalDetVte != 0 check avoids dividing by zero.
                        // With BP100Remise on, the discount may not exceed P100Remise percent of
                        // the sale. Example: total 200, P100Remise 10, typed 30: the ratio is
                        // 0.15, and 15 exceeds 10, so Rg becomes Round(2000)/100 = 20.
                        if (modreg.Reglement.IsRemiseManuel)
                        {
                            // Gestion de l'option des 100 % de remise
                            if (TotalDetVte != 0)
                            {
                                decimal diviseur = Math.Abs(modreg.Rg / TotalDetVte);
                                if (ParamVente.OptionVente.BP100Remise && ((diviseur * 100) > ParamVente.OptionVente.P100Remise))
                                {
                                    modreg.Rg = Math.Round(TotalDetVte * ParamVente.OptionVente.P100Remise) / 100;
                                    browse.Items[e.Ligne].data[_FenetreVente.Montant.Index].donnee = modreg.Rg;
                                    browse.ControlSaisies[_FenetreVente.Montant.TypeSaisie].Donnee = browse.Items[e.Ligne].data[_FenetreVente.Montant.Index].donnee;
                                    browse.Invalidate();
                                    _ReCalculTotalReg();
                                }
                            }

                            // _CalculP100Remise receives the row, the payment and the sale total,
                            // after any capping above.
                            _CalculP100Remise(browse.Items[e.Ligne], modreg, TotalDetVte);

                            // A discount changes the base for tax-free rows, so the rows marked
                            // MettreEnDetaxe or MettreFinHT are recomputed with _CalCulDetaxe. The
                            // debit-side row gets a positive amount and is taken out of
                            // quarantine. With DetaxeFlottant on, a row that already holds a
                            // nonzero amount is kept as it is. The grid row is found by its index
                            // in ModRegs.
                            TModReg moddet = _DebitEncours.ModRegs.RechercherReg(
                                ComportementReglement.MettreEnDetaxe | ComportementReglement.MettreFinHT,
                                ComportementReglement.EncaissementDebit);

                            if (moddet != null)
                            {
                                if (!quaveZa.ParamVente.OptionVente.DetaxeFlottant || moddet.Rg == 0)
                                {
                                    moddet.Rg = _CalCulDetaxe();
                                    moddet.Quarantaine = TypeQuarantaine.NonQuarantainer;
                                    int ind = _DebitEncours.ModRegs.IndexOf(moddet);
                                    browse.Items[ind].data[_FenetreVente.Montant.Index].Decimal = moddet.Rg;
                                }
                            }

                            // Same refresh for the credit-side tax-free row, which receives the
                            // negated _CalCulDetaxe amount.
                            moddet = _DebitEncours.ModRegs.RechercherReg(
                                ComportementReglement.MettreEnDetaxe | ComportementReglement.MettreFinHT,
                                ComportementReglement.EncaissementCredit);

                            if ((moddet != null))
                            {
                                if (!quaveZa.ParamVente.OptionVente.DetaxeFlottant || moddet.Rg == 0)
                                {
                                    moddet.Rg = - _CalCulDetaxe();
                                    moddet.Quarantaine = TypeQuarantaine.NonQuarantainer;
                                    int ind = _DebitEncours.ModRegs.IndexOf(moddet);
                                    browse.Items[ind].data[_FenetreVente.Montant.Index].Decimal = moddet.Rg;
                                }
                            }
                            // Repaints the grid, since the cells of other rows may have changed
                            // above.
                            browse.Invalidate();
                        }

                        // Gestion du TPE
                        if (((modreg.Reglement.ComportementReglement & ComportementReglement.MasqueType) == ComportementReglement.TPEActif) &&
                            (modreg.Rg >= 0) && ProtConcert.OptionTPE.OptionTpe.Actif)
                        {
                            // The terminal starts only when the row was left with Tab and the
                            // amount is zero or more. Tpe receives the amount, the till, the
                            // currency code, a newly created port, the owner form, the completion
                            // callback and a log entry for the current user, and the outcome
                            // arrives in OVentesTPE_ApresParentReactive.
                            if (browse.TabPress)
                            {
                                ContexteFrontEnd context = new ContexteFrontEnd(new DesignProgress.Traitment());
                                new ProtConcert.Tpe(modreg.Rg, InfoVente.Caisse, OptionTPE.OptionTpe.CodeMonnaie,
                                   OptionTPE.OptionTpe.TpePort.CreatePort(), _FenetreVente.GetForm(), this.OVentesTPE_ApresParentReactive,
                                   new RepMetier.MsgLog.UMsgLogCSTRights(ULog.AppLog, context.UserParam.Username, IOLicence.CSTRights.ACCES, context.UserParam.No_Profil)).Run();
                            }
                        }
                        // Gestion de la nature du rendu monnaie
                        // Gestion de la saisie d'une valeur nulle ou négative du titre
                        else if (((modreg.Reglement.ComportementReglement & ComportementReglement.MasqueType) ==
    ComportementReglement.RenduMonnaiTitre) && modreg.Rg >= 0)
                        {
                            // Change given as a voucher (RenduMonnaiTitre) with a non-negative
                            // entry. _RenduMonnaies is reset first. With no change row and a
                            // negative _TotalDebit, a row for _TotalDebit is added with a clone of
                            // this payment type. With no change row otherwise, _VerrouFT is
                            // cleared and focus goes to the search field. An existing row is
                            // increased by _TotalDebit, or deleted when the sum is zero. Example:
                            // row -10 and _TotalDebit -5 give -15, while row -10 and _TotalDebit
                            // 10 remove the row.
                            TModReg agg_svreg = _DebitEncours.ModRegs.RechercherRegMoins(ComportementReglement.RenduMonnaiTitre);
                            _RenduMonnaies = 0;
                            if (agg_svreg == null)
                            {
                                if (_TotalDebit < 0)
                                {
                                    agg_svreg = new TModReg();
                                    agg_svreg.SetReglement((TReglement)modreg.Reglement.Clone());
                                    agg_svreg.No_LigVte = _DebitEncours.No_Interne;
                                    agg_svreg.Rg = _TotalDebit;
                                    browse.ColSelect = _FenetreVente.Montant.PosIndex;
                                    // Le Deuxième argument est nécessaire pour forcer
                                    // l'ajout dans l'OméméCollection sinon ajout dans la collection temporaire
                                    browse.AddLigne(agg_svreg, true);
                                    // _RenduMonnaies keeps the change amount just posted; it stays
                                    // 0 when no row was added or updated.
                                    _RenduMonnaies = agg_svreg.Rg;
                                }
                                else
                                {
                                    _VerrouFT = false;
                                    _FenetreVente.ControlRecherche.Focus();
                                }
                            }
                            else
                            {
                                if ((agg_svreg.Rg + _TotalDebit) != 0)
                                {
                                    // Mise à jour dans le cadre du TPE, la quarantaine doit être à false
                                    agg_svreg.Quarantaine = TypeQuarantaine.NonQuarantainer;
                                    browse.ColSelect = _FenetreVente.Montant.PosIndex;
                                    agg_svreg.Rg = agg_svreg.Rg + _TotalDebit;
                                    browse.Selected = _DebitEncours.ModRegs.IndexOf(agg_svreg);
                                    browse.ControlSaisies[_FenetreVente.Montant.TypeSaisie].Donnee = agg_svreg.Rg;
                                    _RenduMonnaies = agg_svreg.Rg;
                                }
                                else
                                {
                                    // The change row must be the selected row before
                                    // SuppressionReglement, because the deletion acts on the
                                    // selection.
                                    browse.Selected = _DebitEncours.ModRegs.IndexOf(agg_svreg);
                                    SuppressionReglement();
                                }
                            }
                            _ReCalculTotalReg(true);
                        }
                        else if (((modreg.Reglement.ComportementReglement & ComportementReglement.MasqueType) ==
    ComportementReglement.TitreOnDinero) && modreg.Rg >= 0)
                        {
                            // TitreOnDinero follows the same lookup, with two differences. A
                            // missing change row is always created, using InfoVente.ReglementES
                            // and regardless of the sign of _TotalDebit. An existing row is never
                            // deleted, and _RenduMonnaies is not touched.
                            TModReg agg_svreg = _DebitEncours.ModRegs.RechercherRegMoins(ComportementReglement.RenduMonnaiTitre);
                            if (agg_svreg == null)
                            {
                                agg_svreg = new TModReg();
                                agg_svreg.SetReglement((TReglement)InfoVente.ReglementES.Clone());
                                agg_svreg.No_LigVte = _DebitEncours.No_Interne;
                                agg_svreg.Rg = _TotalDebit;
                                browse.ColSelect = _FenetreVente.Montant.PosIndex;
                                // Le Deuxième argument est nécessaire pour forcer
                                // l'ajout dans l'OméméCollection sinon ajout dans la collection temporaire
                                browse.AddLigne(agg_svreg, true);
                            }
                            else
                            {
                                // Mise à jour dans le cadre du TPE, la quarantaine doit être à false
                                agg_svreg.Quarantaine = TypeQuarantaine.NonQuarantainer;
                                browse.ColSelect = _FenetreVente.Montant.PosIndex;
                                // The row is moved by _TotalDebit even when the result is zero,
                                // unlike the RenduMonnaiTitre branch above.
                                agg_svreg.Rg = _TotalDebit + agg_svreg.Rg;
                                browse.Selected = _DebitEncours.ModRegs.IndexOf(agg_svreg);
                                browse.ControlSaisies[_FenetreVente.Montant.TypeSaisie].Donnee = agg_svreg.Rg;
                            }
                            _ReCalculTotalReg(true);
                        }
                        else if (e.Ligne == browse.Items.Count - 1 && browse.TabPress)
                        {
                            // Any other amount confirmed with Tab on the last row clears _VerrouFT
                            // and returns focus to the search field.
                            _VerrouFT = false;
                            _FenetreVente.ControlRecherche.Focus();
                        }
                    }
                    // gestion de la ligne "Payment type" vide
                    else if (montant.ToString().ToUpper() == Abandon)
                    {
                        ((iDefaut)browse.ControlSaisies[_FenetreVente.Montant.TypeSaisie]).Defaut();
                        // A non-numeric entry equal to Abandon, compared in upper case, resets the
                        // editor and deletes the payment row. The return skips _CalCulCarte.
                        SuppressionReglement();
                        e.Valide = false;
                        return;
                    }
                }
                else
                {
                    // The amount editor's own OnValidating rejected the value, so the edit is
                    // refused and the row is left unchanged.
                    e.Valide = false;
                }

            }
            else if (col == _FenetreVente.DonneeReg)
            {
                // For this column the editor's Donnee is an object array: element 0 holds the
                // entered value and element 1 the ComportementReglement flags, as read below and
                // rebuilt when the discount rate is capped.
                if (browse.ControlSaisies[_FenetreVente.DonneeReg.TypeSaisie].OnValidating())
                {
                    TModReg mRg = (TModReg)(browse.GetChampDeReference(e.Ligne));
                    object[] laDonnee = (object[])browse.ControlSaisies[_FenetreVente.DonneeReg.TypeSaisie].Donnee;

                    // gestion de la ligne "Payment type" vide
                    if (laDonnee[0].ToString().ToUpper() == Abandon)
                    {
                        ((iDefaut)browse.ControlSaisies[_FenetreVente.DonneeReg.TypeSaisie]).Defaut();
                        // Same abandon handling as for the amount column; no total or card
                        // recalculation follows.
                        SuppressionReglement();
                        return;
                    }

                    // The flags carried by the editor decide which of the following blocks run.
                    // Each block is a separate if, so a payment with several request flags goes
                    // through each matching block in order.
                    ComportementReglement comp = (ComportementReglement)laDonnee[1];
                    if ((comp & ComportementReglement.DemandeDateDif) == ComportementReglement.DemandeDateDif)
                    {
                        // With DemandeDateDif, element 0 is a DateTime for the deferred payment
                        // date.
                        mRg.Date_Dif = (DateTime)laDonnee[0];
                    }
                    if ((comp & ComportementReglement.DemandeTauxChange) == ComportementReglement.DemandeTauxChange)
                    {
                        // Exchange rate entry: Rg is set to 0 and totals are recomputed, so rv
                        // below is the balance still due without this payment.
                        mRg.ValeurDevise = Convert.ToDecimal(laDonnee[0]);
                        mRg.Rg = 0;
                        _ReCalculTotalReg(false);
                        // If the entered foreign value, rounded to TailleDecimal, differs from the
                        // balance converted into the payment currency, Rg is the foreign value
                        // converted back to the sale currency. Otherwise Rg takes rv itself, so an
                        // entry equal to the converted balance settles it without a second
                        // conversion.
                        decimal rv = _TotalDetVte - _TotalReg;

                        // With DeviseSup, the converted balance first goes through _DeviceSup and
                        // is rounded again before the comparison.
                        if (ParamVente.OptionVente.DeviseSup)
                        {
                            // Pour la gestion de sup/inf au montant en devise
                            if (Math.Round(mRg.ValeurDevise, Parametre.CurrentUser.Params.Comportement.TailleDecimal) !=
                                Math.Round(_DeviceSup(mRg.Reglement.Monnaies.ToConvert(rv, InfoVente.Monnaie, Parametre.CurrentUser.Params.Comportement.TailleDecimal)),
                                Parametre.CurrentUser.Params.Comportement.TailleDecimal))
                                mRg.Rg = InfoVente.Monnaie.ToConvert(mRg.ValeurDevise, mRg.Reglement.Monnaies, Parametre.CurrentUser.Params.Comportement.TailleDecimal);
                            else
                                mRg.Rg = rv;
                        }
                        else
                        {
                            if (Math.Round(mRg.ValeurDevise, Parametre.CurrentUser.Params.Comportement.TailleDecimal) !=
                                            (mRg.Reglement.Monnaies.ToConvert(rv, InfoVente.Monnaie, Parametre.CurrentUser.Params.Comportement.TailleDecimal)))
                                mRg.Rg = InfoVente.Monnaie.ToConvert(mRg.ValeurDevise, mRg.Reglement.Monnaies, Parametre.CurrentUser.Params.Comportement.TailleDecimal);
                            else
                                mRg.Rg = rv;
                        }

                        // Only the grid cell is refreshed here, not the edit control, followed by
                        // a full total recomputation.
                        browse.Items[e.Ligne].data[_FenetreVente.Montant.Index].donnee = mRg.Rg;
                        _ReCalculTotalReg();
                    }
                    if ((comp & ComportementReglement.DemandeMontantDevise) == ComportementReglement.DemandeMontantDevise)
                    {
                        mRg.ValeurDevise = Convert.ToDecimal(laDonnee[0]);
                        // Foreign-currency amount: converted with the same call shape as above,
                        // from InfoVente.SDMonnaie into InfoVente.Monnaie, at TailleDecimal
                        // places.
                        mRg.Rg = InfoVente.Monnaie.ToConvert(mRg.ValeurDevise, InfoVente.SDMonnaie, Parametre.CurrentUser.Params.Comportement.TailleDecimal);
                        browse.Items[e.Ligne].data[_FenetreVente.Montant.Index].donnee = mRg.Rg;
                        _ReCalculTotalReg();
                    }
                    if ((comp & ComportementReglement.DemandeTauxRemise) == ComportementReglement.DemandeTauxRemise &&
                        (comp & ComportementReglement.VRCP) != ComportementReglement.VRCP)
                    {
                        // Discount rate entered as a fraction, so Rg = TotalDetVte * rate. VRCP
                        // payments skip this block. Example: BP100Remise on, P100Remise 10, typed
                        // 0.25: 25 exceeds 10, so the rate becomes 0.10, and a total of 200 gives
                        // 20 before ArrondiRemise rounding. The capped rate is written back as an
                        // absolute value to the cell and to the editor.
                        decimal remise_100p = Convert.ToDecimal(laDonnee[0]);
                        if (ParamVente.OptionVente.BP100Remise && (remise_100p * 100) > ParamVente.OptionVente.P100Remise)
                        {
                            remise_100p = ParamVente.OptionVente.P100Remise / 100m;
                            browse.Items[e.Ligne].data[_FenetreVente.DonneeReg.Index].donnee = new object[] { Math.Abs(remise_100p), mRg.Reglement.ComportementReglement };

                            // Permet de sortir de la saisie du pourcentage de remise de suite dans le cas d'une valeur > à BP100Remise
                            browse.ControlSaisies[_FenetreVente.DonneeReg.TypeSaisie].Donnee = new object[] { Math.Abs(remise_100p), mRg.Reglement.ComportementReglement };
                        }
                        // Gestion de l'arrondi de la remise
                        mRg.Rg = InfoVente.OptionsVente.ArrondiRemise.Round(TotalDetVte * remise_100p, Parametre.CurrentUser.Params.Comportement.TailleDecimal);
                        browse.Items[e.Ligne].data[_FenetreVente.Montant.Index].donnee = mRg.Rg;
                        browse.Invalidate();
                        _ReCalculTotalReg();
                    }
                    if ((comp & ComportementReglement.MasqueType) == ComportementReglement.TitreOnDinero)
                    {
                        // For TitreOnDinero, the entered text becomes both the sale line label and
                        // the window note.
                        _DebitEncours.Libelle = (String)laDonnee[0];
                        _FenetreVente.Note = (String)laDonnee[0];
                    }
                    if ((comp & ComportementReglement.MasqueType) == ComportementReglement.PaiementPrePaye)
                    {
                        // Saisie du code barre
                        e.Valide = false;
                        // The code is trimmed of spaces and leading zeros; an entry that is blank
                        // or only zeros ends with no message. e.Valide stays false on every path
                        // of this block, because acceptance is decided by the background read.
                        var code_carte = ((string)laDonnee[0]).Trim().TrimStart(new char[] { '0' });
                        // les chiffres-zero de début des codes barres compatibles AtosWinEcr7 sont enlevés
                        if (code_carte != "")
                        {
                            // The code must be numeric and have a valid EAN-13 check key before
                            // any database read.
                            if (TemplateObjet.API.Ean13.Numeric(code_carte) && TemplateObjet.API.Ean13.VerificationKey(code_carte))
                            {
                                TCP_Carte carte = null;
                                Traitment traitement = new Traitment();
                                traitement.TraitmentProc += delegate(Traitment trt, ProgressStats parms)
                                {
                                    // La carte est lue par son code (le choix par les fenêtres d'un autre produit,
                                    // GChoixCarte/GSaisieCarte, n'existe pas ici) ; une carte à solde nul n'est prise que si
                                    // les paramètres de caisse le permettent.
                                    RepGestionSQL.SQLDirectReader Lecture = new RepGestionSQL.SQLDirectReader(LienSGBDM.SGBDM.ListeConnexions);
                                    // RawTraitement hands the reader to CreateCP_CarteCode; the
                                    // lambda assigns the captured carte, which is only tested
                                    // after Execute returns.
                                    Lecture.RawTraitement += Reader => carte = TCP_Carte.CreateCP_CarteCode(code_carte, Reader);
                                    Lecture.Execute(trt);
                                    if (carte != null && carte.ReadOk() && (carte.Valeur > 0 || Parametre.CurrentUser.Params.Comportement.AutoriserSoldeCarteZero))
                                        mRg.SetCP_Carte(carte);
                                };
                                traitement.TraitmentComplete += delegate(Traitment trt, Exception Error, ref bool ExceptionHandled)
                                {
                                    // Runs after the read, whether or not a card was attached: it
                                    // recomputes totals and calls _ControleFT(true). A
                                    // meal-voucher value is shown negative for an encashment
                                    // without the gift flag, and positive otherwise.
                                    _ReCalculTotalReg();
                                    _ControleFT(true);
                                    if (mRg.ValeurTicketResto != null)
                                    {
                                        if ((mRg.Reglement.ComportementReglement & (ComportementReglement.CadeauMatiere | ComportementReglement.Encaissement)) == ComportementReglement.Encaissement)
                                        {
                                            browse.Items[e.Ligne].data[_FenetreVente.Montant.Index].donnee = -mRg.ValeurTicketResto;
                                            browse.ControlSaisies[_FenetreVente.Montant.TypeSaisie].Donnee = -mRg.ValeurTicketResto;
                                        }
                                        else
                                        {
                                            browse.Items[e.Ligne].data[_FenetreVente.Montant.Index].donnee = mRg.ValeurTicketResto;
                                            browse.ControlSaisies[_FenetreVente.Montant.TypeSaisie].Donnee = mRg.ValeurTicketResto;
                                        }
                                    }
                                    _FenetreVente.ControlRecherche.Focus();
                                    browse.GeneListeNonThread();
                                };
                                // The read runs with the sale form as owner. Returning here skips
                                // _CalCulCarte, and the completion handler does the refresh
                                // instead.
                                traitement.BeginExecute(_FenetreVente.GetForm(), new object[0]);
                                return;
                            }
                            // A code that fails the EAN-13 checks shows an error and keeps
                            // e.Valide false, so the user stays in the field until a valid code or
                            // the abandon keyword is entered.
                            MessageBox.Show(_FenetreVente.GetForm(), LoadPack.Translate("Le code de la carte est incorrecte.\n" +
                                "Pour sortie de ce champ de saisie taper \"ab\"."),
                                    LoadPack.Translate("Erreur de saisie"), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        }
                        return;
                    }
                    // On the last row confirmed with Tab, focus returns to the search field and
                    // the list is regenerated. For an exchange rate row this happens only when
                    // TauxFlottant is off, and for a tax-free row only when DetaxeFlottant is off.
                    // A discount-on-article row always leaves, and any other row only gets its
                    // totals recomputed.
                    if (e.Ligne == browse.Items.Count - 1 && browse.TabPress)
                    {
                        if ((mRg.Reglement.ComportementReglement & ComportementReglement.DemandeTauxChange) == ComportementReglement.DemandeTauxChange)
                        {
                            if (!quaveZa.ParamVente.OptionVente.TauxFlottant)
                            {
                                _FenetreVente.ControlRecherche.Focus();
                                browse.GeneListeNonThread();
                            }
                        }
                        else if ((mRg.Reglement.ComportementReglement & (ComportementReglement.MettreFinHT | ComportementReglement.MettreEnDetaxe)) ==
                            (ComportementReglement.MettreFinHT | ComportementReglement.MettreEnDetaxe))
                        {
                            if (!quaveZa.ParamVente.OptionVente.DetaxeFlottant)
                            {
                                _FenetreVente.ControlRecherche.Focus();
                                browse.GeneListeNonThread();
                            }
                        }
                        else if ((mRg.Reglement.ComportementReglement & ComportementReglement.RemiseArticle) == ComportementReglement.RemiseArticle)
                        {
                            // Attention, il faut faire le changement de champs à la fin de l'opérateur
                            // sinon prob de calcul
                            _FenetreVente.ControlRecherche.Focus();
                            browse.GeneListeNonThread();
                        }
                        else
                        {
                            _ReCalculTotalReg();
                        }
                    }
                }
                else
                {
                    // The data editor's OnValidating failed, so the entry is refused.
                    e.Valide = false;
                }
            }
            // Card totals are refreshed after every validation that did not return early,
            // including refused ones.
            _CalCulCarte();
        }

        /// <summary>
        /// Handler appelé soit lorsqu'un rendu monnaie en mode TPE a été correctement terminé, soit
        /// lorsqu'on est revenu pour une raison ou une autre à l'écran de vente
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OVentesTPE_ApresParentReactive(object sender, EventArgsTPE e)
        {
            // Exec and DatAb both count as a finished terminal operation. The terminal form is
            // closed, the selected row is locked with ActiveVerrouTPE, totals are recomputed and
            // _ControleFT(true) runs. ListReglement_CanEditLine later refuses edits on the row
            // because of VerrouTPE. Any other code leaves the row unlocked, returns focus to the
            // list and repaints it.
            if (e.CodeTpe == StatTpe.Exec || e.CodeTpe == StatTpe.DatAb)
            {
                ((CommunicationTpe) sender).CloseFrom();
                // classement dans la liste des règlements
                BrowseClassWrites lareglist = (BrowseClassWrites)_FenetreVente.ListReglement;
                // The paid row is taken to be the list's current selection, which is the row the
                // terminal was started from.
                TModReg mrgm = lareglist.GetChampDeReference(lareglist.Selected) as TModReg;
                mrgm.ActiveVerrouTPE();
                _ReCalculTotalReg();
                _FenetreVente.ControlRecherche.Focus();
                _ControleFT(true);
            }
            else
            {
                _FenetreVente.ListReglement.Focus();
                ((BrowseClassWrites) _FenetreVente.ListReglement).Invalidate();
            }
        }

        /// <summary>
        /// Runs when a cell is selected for editing, and may move editing to the other column of
        /// the same row. In the data column, a payment that asks for neither a label nor an
        /// exchange rate jumps to the amount column.
        /// </summary>
        private void ListReglement_SelectEdit(object sender, EventArgsEdit e)
        {

            BrowseClassWrites browse = _FenetreVente.ListReglement;
            Listes.BColumnHeader col = (Listes.BColumnHeader)browse.Columns[e.Colonne];

            if (col == _FenetreVente.DonneeReg)
            {
                TModReg mreg = (TModReg)(browse.GetChampDeReference(e.Ligne));
                if (((mreg.Reglement.ComportementReglement & ComportementReglement.DemandeLibelle) == 0) && ((mreg.Reglement.ComportementReglement & ComportementReglement.DemandeTauxChange) == 0))
                    browse.EditCase(e.Ligne, _FenetreVente.Montant.PosIndex);
            }
            if (col == _FenetreVente.Montant)
            {
                // In the amount column, editing jumps to the data column only for a
                // discount-on-article payment. The payment must not be one of the listed card or
                // return types, nor VRCP, and must not be a floating exchange rate or floating
                // tax-free row.
                ComportementReglement cr = ((TModReg)(browse.GetChampDeReference(e.Ligne))).Reglement.ComportementReglement;
                if (((cr & ComportementReglement.MasqueType) != ComportementReglement.RemiseCP) &&
                    ((cr & ComportementReglement.MasqueType) != ComportementReglement.RTarticle) &&
                     ((cr & ComportementReglement.MasqueType) != ComportementReglement.PaiementDebutHT) &&
                  ((cr & ComportementReglement.MasqueType) != ComportementReglement.CpVrcpRetour) &&
                 ((cr & ComportementReglement.MasqueType) != ComportementReglement.CpVrcpRecharge) &&
                    ((cr & ComportementReglement.VRCP) != ComportementReglement.VRCP))
                    if (((cr & ComportementReglement.DemandeTauxChange) != ComportementReglement.DemandeTauxChange) || !quaveZa.ParamVente.OptionVente.TauxFlottant)
                        if (((cr & (ComportementReglement.MettreEnDetaxe | ComportementReglement.MettreFinHT)) == 0) || !quaveZa.ParamVente.OptionVente.DetaxeFlottant)
                            if ((cr & ComportementReglement.RemiseArticle) == ComportementReglement.RemiseArticle)
                                browse.EditCase(e.Ligne, _FenetreVente.DonneeReg.PosIndex);
            }
        }

        /// <summary>
        /// Decides whether a row may be edited; setting e.Valide to false blocks it. Without a
        /// valid selection nothing is editable.
        /// </summary>
        private void ListReglement_CanEditLine(object sender, EventArgsEdit e)
        {
            BrowseClassWrites lareglist = _FenetreVente.ListReglement;
            // Vérouillage pour une session purement vrcp
            if (lareglist.SelectValide())
            {
                TModReg mreg = (TModReg)(lareglist.GetChampDeReference(e.Ligne));
                ComportementReglement cr = mreg.Reglement.ComportementReglement;
                // VRCP rows and rows locked after a terminal payment are blocked, except tax-free
                // rows while DetaxeFlottant is on, which stay editable.
                if (((cr & ComportementReglement.VRCP) == ComportementReglement.VRCP) || mreg.VerrouTPE)
                {
                    if (((cr & (ComportementReglement.MettreEnDetaxe | ComportementReglement.MettreFinHT)) == 0) || !quaveZa.ParamVente.OptionVente.DetaxeFlottant)
                        e.Valide = false;
                }
                else if (((cr & ComportementReglement.MasqueType) == ComportementReglement.RemiseCP) ||
                    ((cr & ComportementReglement.MasqueType) == ComportementReglement.RTarticle) ||
                    ((cr & ComportementReglement.MasqueType) == ComportementReglement.PaiementDebutHT) ||
                    ((cr & ComportementReglement.MasqueType) == ComportementReglement.CpVrcpRetour)
                    || ((cr & ComportementReglement.MasqueType) == ComportementReglement.CpVrcpRecharge)
                    )
                {
                    // Card and return-type rows are blocked once their BonRetour has been read;
                    // before that they can still be edited.
                    if (mreg.BonRetour.ReadOk())
                        e.Valide = false;
                }
                else if ((cr & ComportementReglement.MasqueType) == ComportementReglement.PaiementPrePaye &&
                    mreg.CreationCarte)
                {
                    // A prepaid card payment that created a card cannot be edited.
                    e.Valide = false;
                }
            }
            else
            {
                e.Valide = false;
            }

        }
        #endregion Reglement
        #endregion Evènements
    }
}
