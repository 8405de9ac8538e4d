/*
 * Cancels the current sale, puts sales on hold and reloads them, removes payment and detail lines,
 * and adds articles, sub-families and payments to the sale. Actions that need a manager go through
 * AvControl.VBVerrou.Autorisation, which gets a success callback (ValideAt, ValideDebitEnAttente,
 * _AddArticle, _AddSousFamille) and its arguments; the callback reads them back by position from a
 * params array. Server work runs in Traitment processes: TraitmentProc builds and sends
 * replication instructions or loads data, and TraitmentComplete then updates _DebitEncours, the
 * display and the focus. Sales loaded from the held list are wired to this class through Lieur, so
 * their events refresh the payment list and HTML panel.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;

using LectureCodeBarres;

using Ventes;
using norteRo;
using static norteRo.QueVeuxTu;
using quaveZa;
using AvSaisie.Lieur;
using AvForm;
using ImpressionDirect;
using DesignProgress;
using TemplateObjet;
using LienSGBDM;
using IOLicence;
using RepCommon;
using RepGestionBase.Utilitaire.MessageLog;
using GestionBase.ClassWrite;
using Listes;


namespace Ventes
{
    /// <summary>
    /// Classe de gestion des ventes
    /// </summary>
    public partial class OVentes :
		IOVentes
    {
        #region ValidationAnnulationDebit

        /// <summary>
        /// Annule le débit courant
        /// </summary>
        /// <param name="Sortie">spécifie si on veut redémarrer un débit nouveau à la fin</param>
        /// <returns>vrai si l'annulation a été effective</returns>
        private bool AnnulationDebit(bool Sortie)
        {
            // test si débit annulé
            if (_DebitEncours == null
                    || (_DebitEncours.DetVtes.Count == 0
                        && _DebitEncours.ModRegs.Count == 0
                        && !_DebitEncours.IsLigSupp))
            {
                // There is nothing to cancel: either no sale exists, or it has no detail lines, no
                // payments and IsLigSupp is false. A fresh sale is started unless the caller is
                // leaving, and true is returned at once with no prompt or authorization.
                if (!Sortie)
                {
                    InitNewDebit("");
                }
                return true;
            }

            // Sales mode and correction mode take separate paths: a sale in progress needs a
            // confirmation and a manager authorization, while a correction only asks for
            // confirmation when something was changed.
            if (!Correction)
            {
                // Mode Vente
                if (MessageBox.Show(_FenetreVente.GetForm(), LoadResources.LoadPack.Translate("Voulez-vous réellement annuler le débit?"), LoadResources.LoadPack.Translate("Attention"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                {
                    // questionner si des reg de type tpe on ete validé
                    bool TPE = false;
                    // Only payments that are not in Supprimee quarantine are checked, so a
                    // TPE-locked payment that was already removed does not trigger the warning.
                    foreach (TModReg ModReg in _DebitEncours.ModRegs)
                    {
                        if (ModReg.Quarantaine != TypeQuarantaine.Supprimee)
                        {
                            TPE = TPE || ModReg.VerrouTPE;
                        }
                    }

                    if (TPE)
                    {
                        // This is only a warning. The cancellation still goes on to the
                        // authorization step, because the card terminal itself must be handled by
                        // hand.
                        MessageBox.Show(_FenetreVente.GetForm(), LoadResources.LoadPack.Translate("Vous avez des modes de règlement qui ont été validé par un TPE. Vous devez les annuler manuellement sur l'appareil."), LoadResources.LoadPack.Translate("Attention"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }


                    // The login message tells the authorization dialog which till, store and sales
                    // date the request belongs to. The same four fields are filled the same way
                    // before every authorization in this class.
                    MsgLogin Msg = new MsgLogin();
                    Msg.Caisse = InfoVente.Caisse;
                    Msg.CodeMagasin = InfoVente.Code_Magasin;
                    Msg.Date = InfoVente.Date_Vte;
                    Msg.Nofication = true;
                    CSTRights Right = CSTRights.AnnulationVenteProfilManager;
                    CSTRights Output = CSTRights.AnnulationVenteProfilManagerAut;

                    // After Msg come the trailing arguments Sortie and Msg, which ValideAt reads
                    // back as Parametre[0] and Parametre[1]. If the request is refused,
                    // AnnulationAt puts the phase back to Vente.
                    AvControl.VBVerrou.Autorisation(Right, Output, _FenetreVente.GetForm(), Msg, ValideAt, AnnulationAt, Sortie, Msg);

                    // In sales mode this method returns false even after the user answers Yes. Any
                    // cancellation then happens in the ValideAt callback, not through the return
                    // value.
                    return false;
                }
            }
            else
            {
                // Mode correction
                if (Modif() && !Validation)
                {
                    // The default button is No (Button2). Answering No keeps the changes, clears
                    // the validation flag and tells the caller the cancellation did not happen.
                    if (MessageBox.Show(_FenetreVente.GetForm(), LoadResources.LoadPack.Translate("Voulez-vous réellement annuler votre modification de débit?"), LoadResources.LoadPack.Translate("Attention"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.No)
                    {
                        // _Validation is cleared on both outcomes so the flag does not carry over
                        // into the next cancellation attempt.
                        _Validation = false;
                        return false;
                    }
                }

                _Validation = false;
                return true;
            }

            // Reached in sales mode when the user declines the confirmation. The sale stays as it
            // is.
            return false;
        }

        /// <summary>
        /// Authorization callback. Parametre[0] is the Sortie flag and Parametre[1] is the
        /// MsgLogin, whose No_Profil records which profile approved the cancellation.
        /// </summary>
        private void ValideAt(params object[] Parametre)
        {
            _AnnulationAttente((bool)Parametre[0], ((MsgLogin)Parametre[1]).No_Profil);

            // When leaving, or when editing an existing sale, the sale is dropped and the sale
            // window closes. Otherwise _AnnulationAttente has already started a new sale.
            if ((bool)Parametre[0] || EnModif)
            {
                _DebitEncours = null;
                // The customer display queue is emptied so that lines from the cancelled sale are
                // not shown on it any more.
                if (ImpressionDirect.Afficheur.GestionAfficheur.AfficheurEnCours.QueueVente.Count > 0)
                {
                    ImpressionDirect.Afficheur.GestionAfficheur.AfficheurEnCours.QueueVente.Clear();
                }
                // Promotions get the now-null sale, so no promotion is computed against the
                // cancelled one.
                _Promo.SetDebit(_DebitEncours);
                _FenetreVente.GetForm().Close();
            }
        }

        /// <summary>
        /// Callback for a refused authorization. It only moves the phase back to Vente and leaves
        /// the sale untouched.
        /// </summary>
        private void AnnulationAt(params object[] Parametre)
        {
            _PhaseDeVente = PhaseDeVente.Vente;
        }

        /// <summary>
        /// Lance la procedure d'annulation d'un débit
        /// </summary>
        /// <param name="Sortie">spécifie si aprés l'annulation, on remet un débit nouveau vierge</param>
        /// <param name="No_Profil">Profil du validateur de l'annulation </param>
        private void _AnnulationAttente(bool Sortie, string No_Profil)
        {
            //annule ce qu'il y a de coté retail
            if (_DebitEncours.DebitEnAttente)
            {
                // A held sale is cancelled by marking every line as a local delete. NoMAJ is set
                // to false, the quantity and PVT are set to 0, and the quarantine is set to
                // Supprimee.
                foreach (TDetVte DetVte in _DebitEncours.DetVtes)
                {
                    DetVte.NoMAJ = false;
                    DetVte.MAJ = OpMaj.SupprLocale;
                    DetVte.QT_Vte = 0;
                    DetVte.PVT = 0;
                    DetVte.Quarantaine = TypeQuarantaine.Supprimee;
                }
                // Each payment has its Rg and ValeurDevise set to 0 and is flagged Supprimee. A
                // held sale then carries no amount once it is cancelled.
                foreach (TModReg mod in _DebitEncours.ModRegs)
                {
                    mod.Rg = 0;
                    mod.ValeurDevise = 0;
                    mod.Quarantaine = TypeQuarantaine.Supprimee;
                }
                // "%nil%" is the empty marker also tested in AddArticle. Here it detaches the
                // loyalty card from the sale.
                _DebitEncours.No_Carte = "%nil%";
                Traitment Process = new Traitment();
                Process.TraitmentProc += new DesignProgress.Traitment.TraitmentEventHandler(TraitmentAT_TraitmentProc);

                // The clone is taken after the lines are zeroed. It is then marked as no longer on
                // hold, as a cancellation (Annulation true), and as a local delete, and it is
                // stamped with the approving profile.
                TLigVte LigVte = (TLigVte)_DebitEncours.Clone();
                LigVte.SetProfil(No_Profil);
                LigVte.DebitEnAttente = false;
                LigVte.Annulation = true;
                LigVte.NoMAj = false;
                LigVte.MAJ = OpMaj.SupprLocale;
                // TraitmentAT_TraitmentProc reads the sale back from ContextData and sends its
                // InstructionWrite result to the replicator.
                Process.ContextData = LigVte;
                Process.BeginExecute(null);
            }
            else
            {
                //Annule ce qu'il y a de coté srvc
                TLigVte v = (TLigVte)_DebitEncours.Clone();
                // For a sale that is not on hold, the clone keeps Annulation false. The
                // instruction comes from LogAt rather than InstructionWrite.
                v.SetProfil(No_Profil);
                v.DebitEnAttente = false;
                v.Annulation = false;
                v.NoMAj = false;
                v.MAJ = OpMaj.SupprLocale;
                // The instruction is built here, before the process starts, and the lambda
                // captures it.
                RepGestionBase.Replication.Instruction sInstruction = v.LogAt();
                Traitment Process = new Traitment();
                Process.TraitmentProc += (DesignProgress.Traitment.TraitmentEventHandler)((Source, Stats) =>
                {
                    // The target is the replicator's current service store number, not
                    // InfoVente.No_Magasin as in the held-sale path.
                    RepClient.RepMessage res = SGBDM.SendToReplicateur(Source, sInstruction, new string[] { SGBDM.Replicateur.CurrentService.NoMagasin });

                    // Any answer other than OkMsg is turned into a RepException thrown inside the
                    // process.
                    if (res.AnswerCode != RepClient.RepMessage.TAnsw.OkMsg)
                    {
                        throw new RepGestionBase.RepException(res);
                    }
                });

                // A null argument is passed to BeginExecute here, where the hold and reload paths
                // pass the sale window.
                Process.BeginExecute(null);
            }

            // This follow-up runs after both branches have started their processes. Editing closes
            // the window; otherwise a fresh sale starts unless Sortie asks to leave.
            if (EnModif)
            {
                _DebitEncours = null;
                if (ImpressionDirect.Afficheur.GestionAfficheur.AfficheurEnCours.QueueVente.Count > 0)
                {
                    ImpressionDirect.Afficheur.GestionAfficheur.AfficheurEnCours.QueueVente.Clear();
                }
                _Promo.SetDebit(_DebitEncours);
                _FenetreVente.GetForm().Close();
            }
            else if (!Sortie)
            {
                InitNewDebit("");
            }
        }

        /// <summary>
        /// Process body for cancelling a held sale. The context data must be the prepared TLigVte
        /// clone.
        /// </summary>
        void TraitmentAT_TraitmentProc(Traitment Source, ProgressStats Stats)
        {
            TLigVte v = (TLigVte)Source.ContextData;
            // MajAuto is switched off on the clone before its write instructions are generated.
            v.OptionMaj.MajAuto = false;
            RepGestionBase.Replication.Instructions Inst = v.InstructionWrite();

            // Sent for the sales store InfoVente.No_Magasin. A reply other than OkMsg throws
            // RepException, which reaches the process's error handling.
            RepClient.RepMessage res = SGBDM.SendToReplicateur(Source, Inst, new string[] { InfoVente.No_Magasin });

            if (res.AnswerCode != RepClient.RepMessage.TAnsw.OkMsg)
            {
                throw new RepGestionBase.RepException(res);
            }
        }

        #endregion
        #region supprimoireRegDetvte

        /// <summary>
        /// Operation de suppression du reglement selectionné
        /// </summary>
        public void SuppressionReglement()
        {
            // The lock on the payment list is the same one LigVte_EvModificationReglement takes,
            // so a deletion and an amount update from the sale object never edit the list at the
            // same time.
            lock (_FenetreVente.ListReglement)
            {
                // Nothing happens unless a row is selected. ChampDeReference is then that row's
                // payment.
                if (_FenetreVente.ListReglement.SelectValide())
                {
                    TModReg iDetVte = (TModReg)_FenetreVente.ListReglement.ChampDeReference;

                    // Automatic discount payments cannot be deleted this way. The method returns
                    // before it cancels the current edit.
                    if (iDetVte.Reglement.IsRemiseAuto) return;

                    // Any edit in progress on the row is dropped and cell editing is turned off
                    // before the payment is removed.
                    _FenetreVente.ListReglement.AnnuleSaisie();
                    _FenetreVente.ListReglement.CaseEditActivate = false;

                    // The card calculation is redone after the payment is removed, because totals
                    // tied to the card may depend on the payments.
                    _DebitEncours.SuppressionReglement(iDetVte);
                    _CalCulCarte();

                    // If the selection index is now equal to Items.Count, it is stepped back one.
                    // For example, with three rows and the last one (index 2) removed, two rows
                    // remain and the selection moves to index 1. If the only row is removed, the
                    // index becomes -1.
                    if (_FenetreVente.ListReglement.Selected == _FenetreVente.ListReglement.Items.Count)
                    {
                        _FenetreVente.ListReglement.Selected -= 1;
                    }
                    // With a row still selected, that row is selected again by reference. Both
                    // branches move focus back to the search field and redraw the sale.
                    if (_FenetreVente.ListReglement.Selected >= 0)
                    {
                        ((Control)_FenetreVente.ControlRecherche).Focus();
                        _FenetreVente.ListReglement.SelectReference = _FenetreVente.ListReglement.ChampDeReference;
                        _FenetreVente.ListReglement.ActiveFocus = false;
                        AfficheDebit(_DebitEncours);
                    }
                    else
                    {
                        ((Control)_FenetreVente.ControlRecherche).Focus();
                        _FenetreVente.ListReglement.ActiveFocus = false;
                        AfficheDebit(_DebitEncours);
                    }
                }
            }
        }

        /// <summary>
        /// Operation de suppression de la ligne de detail de vente sélectionnée
        /// </summary>
        public void SuppressionDetVte()
        {
            // Same selection handling as SuppressionReglement, but for detail lines. Unlike
            // payments, detail lines have no automatic line that is exempt from deletion.
            lock (_FenetreVente.ListDetvte)
            {
                // sélection valide?
                if (_FenetreVente.ListDetvte.SelectValide())
                {
                    _FenetreVente.ListDetvte.AnnuleSaisie();
                    _FenetreVente.ListDetvte.CaseEditActivate = false;
                    //Supprime du débit en cours
                    _DebitEncours.SuppressionDetVte((TDetVte)_FenetreVente.ListDetvte.ChampDeReference);
                    // When the removed line was the last one, the selection moves up one row. When
                    // the list is now empty, it drops to -1 and no row is selected again.
                    if (_FenetreVente.ListDetvte.Selected == _FenetreVente.ListDetvte.Items.Count)
                    {
                        _FenetreVente.ListDetvte.Selected -= 1;
                    }
                    if (_FenetreVente.ListDetvte.Selected >= 0)
                    {
                        _FenetreVente.ListDetvte.SelectReference = _FenetreVente.ListDetvte.ChampDeReference;
                    }
                    ((Control)_FenetreVente.ControlRecherche).Focus();
                    _FenetreVente.ListDetvte.ActiveFocus = false;
                    AfficheDebit(_DebitEncours);
                }
            }
            // The detail total is recalculated after the lock is released, and even when no row
            // was selected.
            _ReCalculTotalDetvte();
        }

        #endregion
        #region DebitEnAttente

        /// <summary>
        /// Génère un débit en attente
        /// </summary>
        public void DebitEnAttente()
        {
            // A hold is always subject to the hold authorization. ValideDebitEnAttente runs only
            // through the authorization callback, and no cancel callback is given.
            MsgLogin Msg = new MsgLogin();
            Msg.Caisse = InfoVente.Caisse;
            Msg.CodeMagasin = InfoVente.Code_Magasin;
            Msg.Date = InfoVente.Date_Vte;
            Msg.Nofication = true;
            CSTRights Right = CSTRights.MiseEnAttenteProfilManager;
            CSTRights Output = CSTRights.MiseEnAttenteProfilManagerAut;

            AvControl.VBVerrou.Autorisation(Right, Output, _FenetreVente.GetForm(), Msg, ValideDebitEnAttente, Msg);
        }

        private void ValideDebitEnAttente(params object[] Parametre)
        {
            _DebitEnAttente();
        }

        /// <summary>
        /// génère le debit a mettre en attente
        /// </summary>
        private void _DebitEnAttente()
        {
            // A sale with no detail lines and no payments is not held. A new sale is started in
            // its place, and that also happens when there is no sale at all.
            if (_DebitEncours != null)
                if (_DebitEncours.DetVtes.Count != 0
                        || _DebitEncours.ModRegs.Count != 0)
                {
                    // Card bonuses are cancelled before the sale is cloned, so the held copy is
                    // stored without them.
                    _DebitEncours.AnnuleBonnusCarte();

                    Traitment Process = new Traitment();
                    Process.TraitmentProc += new DesignProgress.Traitment.TraitmentEventHandler(TraitmentFt_TraitmentProc);
                    Process.TraitmentComplete += new DesignProgress.Traitment.TraitmentCompleteEventHandler(TraitmentFt_TraitmentComplete_GraphicProc);

                    // The current card is set on the sale before the clone, so the held copy keeps
                    // the customer card.
                    _DebitEncours.SetCarte(InfoVente.Carte);
                    TLigVte LigVte = (TLigVte)_DebitEncours.Clone();
                    LigVte.DebitEnAttente = true;

                    // TraitmentFt_TraitmentProc reads this array by position: [0] the held sale,
                    // [1] an empty dictionary of gift information, [2] a copy of the salesperson.
                    Process.ContextData = new object[] { LigVte, new Dictionary<string, TLigVte.TInfoCadeaux>(), InfoVente.Vendeur.Clone() };

                    Process.BeginExecute(_FenetreVente.GetForm());
                    // Returning here skips the InitNewDebit below. Once a hold has started, this
                    // method does not itself open the next sale.
                    return;
                }
            InitNewDebit("");
        }

        /// <summary>
        /// Permet d'afficher la liste des débits en attente enregistrés.
        /// </summary>
        public void RechercherDebit()
        {
            //Permet de donner le focus à la fenêtre de vente.
            _FenetreVente.GetForm().FocusControl = (Control)_FenetreVente.ControlNDebit;
            // The held-sales list is shown owned by the sale window. The choice is read back when
            // the parent window becomes active again.
            Ventes.GestionVente.ListeDebitAttente form = new Ventes.GestionVente.ListeDebitAttente();
            form.ApresParentReactive += new EventHandler(ListeDebitAttente_ApresParentReactive);
            //Envoi de l entete de vente en parametre pour que la liste affiche les debits de la caisse en cours.
            form.No_EntVte = InfoVente.No_EntVte;

            form.ShowOwned(_FenetreVente.GetForm());
        }

        void ListeDebitAttente_ApresParentReactive(object sender, EventArgs e)
        {
            Ventes.GestionVente.ListeDebitAttente FormDebitAttente = (Ventes.GestionVente.ListeDebitAttente)sender;

            // An empty No_LigVte means no held sale was picked, and nothing is loaded.
            if (FormDebitAttente.No_LigVte != "")
            {
                Traitment Process = new Traitment();
                // ContextData holds [0] the sale number to load and [1] the control that gets the
                // focus after loading.
                Process.ContextData = new object[] { FormDebitAttente.No_LigVte, _FenetreVente.ControlNDebit };
                Process.TraitmentProc += new DesignProgress.Traitment.TraitmentEventHandler(Traitment_TraitmentProc_ListeDebitAttente_PressTabKey);
                Process.TraitmentComplete += new DesignProgress.Traitment.TraitmentCompleteEventHandler(Traitment_TraitmentComplete_ListeDebitAttente);
                Process.BeginExecute(_FenetreVente.GetForm());
            }
        }

        void Traitment_TraitmentProc_ListeDebitAttente_PressTabKey(Traitment Source, ProgressStats Stats)
        {
            // The sale is loaded in the background from its number, the country, a header built
            // from the current till and date, and the update options from the sales and user
            // settings.
            RepGestionBase.ContexteMetier SourceContexte = new LienSGBDM.ContexteFrontEnd(Source);
            // charge le débit en attente
            TLigVte LigVte = TLigVte.CreateOnLigVte((string)((object[])Source.ContextData)[0],
                                                        InfoVente.No_Pays,
                                                        new TLigVte.TInfoEntete(InfoVente.Date_Vte,
                                                                                 InfoVente.No_Magasin,
                                                                                 InfoVente.Caisse,
                                                                                 InfoVente.Code_Magasin,
                                                                                 SGBDM.Replicateur.CurrentUser.No_Profil),
                                                        new TLigVte.TOptionMaj(ParamVente.OptionVente.MajAuto,
                                                                                ParamVente.OptionVente.Negatif,
                                                                                Parametre.CurrentUser.Params.Comportement.RbRemise,
                                                                                Parametre.CurrentUser.Params.Comportement.DateDActivation,
                                                                                Parametre.CurrentUser.Params.Comportement.TailleDecimal),
                                                        SourceContexte);
            // Lieur subscribes this class to the loaded sale's events before it becomes current.
            // Without it, payment and HTML refreshes coming from the sale would be lost.
            Lieur(LigVte);
            Source.ContextReturnData = LigVte;
        }

        /// <summary>
        /// Runs when loading ends. Nothing changes if Error is set, so the current sale stays in
        /// place.
        /// </summary>
        void Traitment_TraitmentComplete_ListeDebitAttente(Traitment Source, Exception Error, ref bool ExceptionHandled)
        {
            if (Error == null)
            {
                // Only focused when element [1] really is a Control.
                object ControlFocus = ((object[])Source.ContextData)[1];
                if (ControlFocus is Control)
                {
                    ((Control)ControlFocus).Focus();
                }
                // The loaded sale replaces the current one, and the customer display queue is
                // cleared so that lines from the old sale do not stay on it.
                _DebitEncours = (TLigVte)Source.ContextReturnData;

                if (ImpressionDirect.Afficheur.GestionAfficheur.AfficheurEnCours.QueueVente.Count > 0)
                {
                    ImpressionDirect.Afficheur.GestionAfficheur.AfficheurEnCours.QueueVente.Clear();
                }

                // The sale's card is loaded as the new card and its member copied into InfoVente,
                // so card-based pricing matches the reloaded sale.
                _NouvelleCarte(_DebitEncours.Carte);
                InfoVente.Membre = _DebitEncours.Carte.Membre;

                AfficheDebit(_DebitEncours);
                // A sale still on hold is taken back up through _RepriseDebit. Otherwise the sale
                // number field is reset to _MaxNDebit and gets the focus.
                if (_DebitEncours.DebitEnAttente)
                {
                    _Promo.SetDebit(_DebitEncours);
                    _RepriseDebit(_DebitEncours);
                }
                else
                {
                    _Promo.SetDebit(_DebitEncours);
                    _FenetreVente.ValeurNDebit = _MaxNDebit;
                    ((Control)_FenetreVente.ControlNDebit).Focus();
                }
            }
        }

        /// <summary>
        /// arrondi a la décimal supérieur, permet en particulié d'arrondir l'euro pour un règlement devise (9.9753 => 10)
        /// </summary>
        /// <param name="ValeurDevise">valeur en devise</param>
        /// <returns></returns>
        decimal _DeviceSup(decimal ValeurDevise)
        {
            // Rounds up to the next whole number. For example, 12.01 truncates to 12, which is
            // below 12.01, so the result is 13. 12.00 stays 12. For -2.5, truncation gives -2,
            // which is not below -2.5, so the result is -2.
            decimal Out;
            Out = Math.Truncate(ValeurDevise);
            if (Out < ValeurDevise)
            {
                Out++;
            }
            return Out;
        }
        #endregion
        #region FT

        /// <summary>
        /// Controle la mise en place du formulaire de formule de transaction
        /// </summary>
        /// <param name="Force">indique si le test est forcé</param>
        void _ControleFT(bool Force)
        {
            // The transaction form is only considered when a sale exists, the FT lock is off, the
            // sale has lines, _TotalDebit is 0 and the search field is empty.
            if (_DebitEncours != null
                    && !_VerrouFT
                    && (_DebitEncours.DetVtes.Count != 0 || _DebitEncours.ModRegs.Count != 0)
                    && _TotalDebit == 0 && _FenetreVente.ValeurRecherche.Trim().Length == 0)
            {
                // The net is recomputed from the lines themselves: the PVT of every detail line is
                // added and the Rg of every payment is subtracted, skipping anything flagged
                // Supprimee. For example, details 30 and 20 with a payment of 50 give 0.
                decimal iTotal;
                iTotal = 0;
                //le net a payer est a 0?
                foreach (TDetVte detVte in _DebitEncours.DetVtes)
                {
                    if (detVte.Quarantaine != TypeQuarantaine.Supprimee)
                    {
                        iTotal += detVte.PVT;
                    }
                }
                foreach (TModReg modReg in _DebitEncours.ModRegs)
                {
                    if (modReg.Quarantaine != TypeQuarantaine.Supprimee)
                    {
                        iTotal -= modReg.Rg;
                    }
                }

                // GestionFT opens only for a net of exactly 0, when the search field has the focus
                // or Force is set, and never while editing an existing sale.
                if (iTotal == 0 && (((Control)_FenetreVente.ControlRecherche).Focused | Force) && !EnModif)
                {
                    GestionFT();
                }
            }
        }
        #endregion
        #region Lieur

        /// <summary>
        /// Subscribes this class to six events of a loaded sale. Each handler below either
        /// refreshes a list or panel, adds a scanned code, or warns about TPE.
        /// </summary>
        void Lieur(TLigVte LigVte)
        {
            LigVte.EvMessageSuppTPEAlert += LigVte_EvMessageSuppTPEAlert;
            LigVte.EvRefrechReg += LigVte_EvRefrechReg;
            LigVte.EvRefrechHTML += LigVte_EvRefrechHTML;
            LigVte.EvModificationReglement += LigVte_EvModificationReglement;
            LigVte.EvAddReglement += LigVte_EvAddReglement;
            LigVte.EvAddCode += LigVte_EvAddCode;
        }

        void LigVte_EvAddCode(object sender, TLigVte.TEventArgsAddCode e)
        {
            // The code goes through Add with the sale window as owner and the fixed value 100.
            Add(e.Code, _FenetreVente.GetForm(), 100);
            //système de satauration permet d'atendre la fin de l'execution. plus nécessaire si PAss3
            System.Threading.Thread.Sleep(10);
        }

        /// <summary>
        /// Raised by the sale when a TPE-validated payment is removed. The terminal side must be
        /// reversed by hand.
        /// </summary>
        void LigVte_EvMessageSuppTPEAlert(object sender, EventArgs e)
        {
            MessageBox.Show(_FenetreVente.GetForm(), LoadResources.LoadPack.Translate("Ce mode de règlement fait l'objet d'une validation par un TPE. Vous devez l'annuler manuellement sur l'appareil."), LoadResources.LoadPack.Translate("Attention"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        void LigVte_EvRefrechReg(object sender, EventArgs e)
        {
            _FenetreVente.ListReglement.GeneListeNonThread();
        }

        void LigVte_EvRefrechHTML(object sender, EventArgs e)
        {
            InformationHtml();
        }

        /// <summary>
        /// The lock is the same one SuppressionReglement takes on this list.
        /// </summary>
        void LigVte_EvModificationReglement(object sender, TLigVte.TEventArgsReglement e)
        {
            lock (_FenetreVente.ListReglement)
            {
                int i = -1;
                bool ModifItem = false;
                //Vaut false s'il n'y a aucune modif sur la liste.
                //Ça m'arrive dans le domaine monétique de valider un cash à 0 €.
                //La liste ne se modifie pas, la balise cash n'est pas ajoutée à la trame messages.xml
                //Au final la fenêtre de paiement reste ouverte.
                foreach (BListViewItem item in _FenetreVente.ListReglement.Items)
                {
                    // Each row keeps its TModReg in a data cell placed just after the last visible
                    // column, at index Columns.Count. It is matched by reference against the
                    // changed payment.
                    TModReg mod = (TModReg)item.data[_FenetreVente.ListReglement.Columns.Count].donnee;
                    i++;
                    if (mod == e.Reglement)
                    {
                        // Only the Montant cell of the matching row is rewritten from the
                        // payment's Rg, then the payment total is recalculated with true.
                        _FenetreVente.ListReglement.Items[i].data[_FenetreVente.Montant.Index].Decimal = e.Reglement.Rg;
                        _FenetreVente.ListReglement.Invalidate();
                        _ReCalculTotalReg(true);
                        ModifItem = true;
                    }
                }

                // No row matched, for example when the payment is not listed yet, so the whole
                // list is rebuilt.
                if (!ModifItem)
                {
                    _FenetreVente.ListReglement.GeneListeNonThread();
                }
            }
        }


        void LigVte_EvAddReglement(object sender, TLigVte.TEventArgsReglement e)
        {
            // Appends the new payment as a row with the arguments false and 0.
            _FenetreVente.ListReglement.AddLigne(e.Reglement, false, 0);
        }


        #endregion
        #region Process
        /// <summary>
        /// Static entry used at closing. A VerificationDebits object holds the till settings, the
        /// calling control, the completion handler and an empty list of held sales; its
        /// LectureDebits runs in the process and ApresLectureDebits on completion.
        /// </summary>
        public static void VerifieEtCloture(Control Control, ParameCaisse ParameCaisse, DesignProgress.Traitment.TraitmentCompleteEventHandler CompleteEventHandler)
        {
            // Lecture des journées de la période et des débits en attente de clôture (VerificationDebits) ;
            // le chargement par la bibliothèque d'un autre produit (RalrifenConnect) n'existe pas ici.
            VerificationDebits Verification = new VerificationDebits { ParameCaisse = ParameCaisse, Control = Control, CompleteEventHandler = CompleteEventHandler, listdebitAttente = new List<InfoDebit>() };
            Traitment Process = new Traitment();
            Process.TraitmentProc += Verification.LectureDebits;
            Process.TraitmentComplete += Verification.ApresLectureDebits;
            Process.BeginExecute(Control.FindForm(), ParameCaisse);
        }

        /// <summary>
        /// Parameter positions (VerificationDebits): 0 is the ParameCaisse, 1 is the control whose form
        /// owns the process, 2 is the completion handler, 3 the held sales (List of InfoDebit) and 4 the MsgLogin.
        /// </summary>
        static void _ApresValisationAnnulation(params object[] Parametres)
        {
            // Arguments are read by the positions listed above. Position [0] is not read here, but
            // it stays in the array passed on to the process.
            Control Control = (Control)Parametres[1];
            MsgLogin msgLogin = (MsgLogin)Parametres[4];
            DesignProgress.Traitment.TraitmentCompleteEventHandler CompleteEventHandler = (DesignProgress.Traitment.TraitmentCompleteEventHandler)Parametres[2];

            Traitment Process = new Traitment();
            // The caller's completion handler is attached to this process, so it runs after the
            // held sales are cancelled.
            Process.TraitmentComplete += CompleteEventHandler;
            // Les débits en attente trouvés (Parametres[3]) sont annulés par le réplicateur.
            Process.TraitmentProc += new AnnulationDebits { Parametres = Parametres, msgLogin = msgLogin }.AnnuleDebitsEnAttente;
            // Handlers run in the order they were subscribed, so this warning comes after
            // AnnuleDebitsEnAttente has run on the same list.
            Process.TraitmentProc += new Traitment.TraitmentEventHandler((Source, Stats) =>
                {
                    // The warning only appears when at least one held sale was found.
                    if (((List<InfoDebit>)Parametres[3]).Count > 0)
                    {
                        MessageBox.Show(Source.MainForm,
                            LoadResources.LoadPack.Translate("Des débits en attente ont été détectés dans cette caisse. \n \n Ils seront tous supprimés sur le profil : " + msgLogin.No_Profil),
                            LoadResources.LoadPack.Translate("Détection de débits en attente"),
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                    }
                });

            // The whole parameter array is passed on to the process.
            Process.BeginExecute(Control.FindForm(), Parametres);
        }
        #endregion

        #region RemiseBanque

        /// <summary>
        /// Demander une remise en banque au moment de la cloture de la journée
        /// </summary>
        public static void RemiseBanque(Control Control, ParameCaisse ParameCaisse, DesignProgress.Traitment.TraitmentCompleteEventHandler CompleteEventHandler)
        {
            // Runs a process whose only effect is to call the caller's completion handler with the
            // till settings passed in.
            Traitment Process = new Traitment();
            Process.TraitmentComplete += CompleteEventHandler;
            Process.TraitmentProc += new Traitment.TraitmentEventHandler((Source, Stats) =>
            {
            });

            Process.BeginExecute(Control.FindForm(), ParameCaisse);
        }
        #endregion
        #region add diverse

        public void AddArticle(string No_Critmod, string No_LibTaille, string Code, TAction Action, int Qte, decimal Pv, object Tag, int Stock, TypeQuarantaine Quarantaine)
        {
            // At most one right is required, chosen in this order: missing article code (null,
            // empty or "%nil%"), then a quarantined Supprimee line, then stock at or below 0. A
            // nonzero Code_erreur marks that a right is needed.
            CSTRights Right = CSTRights.None;
            CSTRights Output = CSTRights.None;

            int Code_erreur = 0;
            if (No_Critmod == null || No_Critmod == "" || No_Critmod == "%nil%")
            {
                Right = CSTRights.AddArcticleSpecProfilManager;
                Output = CSTRights.AddArcticleSpecProfilManagerAut;
                Code_erreur = 150995036;
            }
            else if (Quarantaine == TypeQuarantaine.Supprimee)
            {
                Right = CSTRights.EditArcticleSpecProfilManager;
                Output = CSTRights.EditArcticleSpecProfilManagerAut;
                Code_erreur = 150995037;
            }
            else if (Stock <= 0
                        && ((Action & TAction.Technical) != TAction.Technical)
                        && ((Action & TAction.NoStock) != TAction.NoStock))
            {
                Right = CSTRights.ArticleHorsStockProfilManager;
                Output = CSTRights.ArticleHorsStockProfilManagerAut;
                Code_erreur = 150995038;
            }

            if (Code_erreur != 0)
            {
                MsgLogin Msg = new MsgLogin();
                Msg.Caisse = InfoVente.Caisse;
                Msg.CodeMagasin = InfoVente.Code_Magasin;
                Msg.Date = InfoVente.Date_Vte;
                Msg.Nofication = true;

                // The trailing arguments follow the positions _AddArticle reads, [0] to [6]. When
                // Autorisation returns false, the error code is shown next to the search field and
                // nothing is added.
                if (!AvControl.VBVerrou.Autorisation(Right, Output, _FenetreVente.GetForm(), Msg, _AddArticle, _CancelVente, No_Critmod, No_LibTaille, Code, Action, Qte, Pv, Tag))
                {
                    new VCtrlHotSpot(_FenetreVente.ControlRecherche, Code_erreur);
                    return;
                }
            }
            else
            {
                // No right is needed, so the article is added at once with the same arguments.
                _AddArticle(No_Critmod, No_LibTaille, Code, Action, Qte, Pv, Tag);
            }
        }

        /// <summary>
        /// Callback for the add. The order of the parameters must match the order in AddArticle's
        /// call to Autorisation.
        /// </summary>
        private void _AddArticle(params object[] Parametre)
        {
            string No_Critmod = (string)Parametre[0];
            string No_LibTaille = (string)Parametre[1];
            string Code = (string)Parametre[2];
            TAction action = (TAction)Parametre[3];
            int qte = (int)Parametre[4];
            decimal pv = (decimal)Parametre[5];
            object pTag = Parametre[6];
            decimal pvs_p = 0;
            decimal pvs_a = 0;

            Traitment Process = new Traitment();
            // La base n'a pas de table NOMENCLATURE (prix spéciaux d'une autre base) : les deux prix restent à 0,
            // les prix soldés sont lus avec la tarification de l'article (AjoutArticle).
            Process.TraitmentProc += (Source, Stats) => { };

            // Runs only without an error. The two sale prices pvs_a and pvs_p are passed on as 0
            // to _AjouterInfoAprèsAjout.
            Process.TraitmentComplete += (Traitment Source, Exception Error, ref bool ExceptionHandled) =>
            {
                if (Error == null)
                {
                    _AjouterInfoAprèsAjout(No_Critmod, No_LibTaille, Code, action, qte, pv, pvs_a, pvs_p, pTag);
                }
            };

            Process.BeginExecute(_FenetreVente.GetForm(), No_Critmod, No_LibTaille, Code, action);
        }

        /// <summary>
        /// Every sub-family add needs the fictive sub-family right. When Autorisation returns
        /// false, code 150995035 is shown on the search field.
        /// </summary>
        public void AddSousFamille(string No_Sous_Famille)
        {
            MsgLogin Msg = new MsgLogin();
            Msg.Caisse = InfoVente.Caisse;
            Msg.CodeMagasin = InfoVente.Code_Magasin;
            Msg.Date = InfoVente.Date_Vte;
            Msg.Nofication = true;
            CSTRights Right = CSTRights.AddSousFamsFictifProfilManager;
            CSTRights Output = CSTRights.AddSousFamsFictifProfilManagerAut;

            if (!AvControl.VBVerrou.Autorisation(Right, Output, _FenetreVente.GetForm(), Msg, _AddSousFamille, _CancelVente, No_Sous_Famille))
            {
                new VCtrlHotSpot(_FenetreVente.ControlRecherche, 150995035);
                return;
            }
        }

        private void _AddSousFamille(params object[] Parametre)
        {
            string No_SousFamille = (string)Parametre[0];

            Traitment Process = new Traitment();
            // The SQL reader gets the process's context data, and the raw callback reads element
            // [0] of it as the sub-family number.
            Process.TraitmentProc += (Source, Stats) =>
            {
                RepGestionSQL.SQLDirectReader SqlReader = new RepGestionSQL.SQLDirectReader(LienSGBDM.SGBDM.ListeConnexions);
                SqlReader.ContextData = Source.ContextData;

                SqlReader.RawTraitement += (RepGestionSQL.SQLDirectReader Reader) =>
                {
                    //NB:la boucle while sur le nombre de ligne est géré dans le raw(comportement automatique)
                    VSous_Famille SsFamInf = VSous_Famille.CreateToSousFamille(((object[])Reader.ContextDatas)[0] as string,
                                                                                    InfoVente.No_Pays,
                                                                                    InfoVente.Date_Vte,
                                                                                    Reader);
                    // Each row replaces ContextReturnData, so the last row read is the one kept.
                    Reader.ContextReturnData = SsFamInf;
                };
                SqlReader.Execute(Source);

                // The sub-family read by the reader becomes the process result used on completion.
                Source.ContextReturnData = SqlReader.ContextReturnData;
            };

            Process.TraitmentComplete += (Traitment Source, Exception Error, ref bool ExceptionHandled) =>
            {
                if (Error == null)
                {
                    VSous_Famille SsFamInf = (VSous_Famille)Source.ContextReturnData;

                    // Completion goes on in AjoutSousFamilleComplete with the same process, error
                    // and handled flag.
                    AjoutSousFamilleComplete(Source, Error, ref ExceptionHandled);
                }
            };

            Process.BeginExecute(_FenetreVente.GetForm(), No_SousFamille);
        }

        public void AddReglement(string No_Reglement, decimal Montant = 0, decimal Pourcentage = 0)
        {
            // La vérification d'un autre produit (TReglement.CreateReglement(..).VerifieInfos, VerrouAlertException)
            // n'existe pas ici : le mode de règlement est lu puis contrôlé (droits, autorisation d'un
            // responsable) par _AddReglement (ChargementReglement, _AutoriseReglement).
            _AddReglement(No_Reglement, Montant, Pourcentage);
        }
        #endregion
    }

}
