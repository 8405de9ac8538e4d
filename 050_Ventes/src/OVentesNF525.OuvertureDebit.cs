/*
 * Opens sales tickets in the sales window: it reads the number typed in the ticket field, then
 * reloads an existing ticket, prepares a fresh one or moves on to the cashier step before sale
 * entry. The tab handler compares the typed number with _MaxNDebit and routes it to _Demande,
 * InitNewDebit or the cashier path, which leads through DebutDeLaVente to ActiveSaisieVente. Each
 * database step goes through SGBDM.Action, with a first delegate that works through the context c
 * and a second that applies the result to the window and to shared fields such as _MetierDebit,
 * _MaxNDebit and _PhaseDeVente. PluginRun must run first, because it stores the owner form and the
 * sales day that every other step reads. A context-menu handler enables line and client actions
 * according to the selection and the phase.
 */
using System;
using System.Windows.Forms;
using AvForm;
using Browse;
using LectureCodeBarres;
using Listes;
using LoadResources;
using logger;
using MelnoBex;
using evroBex;
using quaveZa;
using torbeZo;
using TemplateRecord;
using AvSaisie.Lieur;
using ImpressionDirect;
using ImpressionDirect.Afficheur;
using IOLicence;
using RepClient;
using LienSGBDM;
using RepGestionBase;
using RepMetier;
using RepMetier.MsgLog;
using RepCommon;
using AvControl;
using TemplateObjet;
using DesignProgress;

namespace Ventes
{
    public partial class OVentesNF525 : IOVentesNF525
    {

        #region EVENEMENTS

        //
        // Evenements du controle N Debit
        //
        void ControlNDebit_PressTabKey(object sender, VTextBox.EventArgTab e)
        {
            // Cancel is set before any branch, so it holds on every path, including a number that
            // fails validation.
            e.Cancel = true;

            // The length test guards Substring(0, 2), which would throw on a one-character text. A
            // text starting with "*#" is not a ticket number: the field is cleared and the whole
            // text goes to Add with the sender and 0m.
            if (_FenetreVente.ControlNDebit.Text.Length > 1 && _FenetreVente.ControlNDebit.Text.Substring(0, 2) == "*#")
            {
                e.Cancel = true;
                string codeArticle = _FenetreVente.ControlNDebit.Text;
                _FenetreVente.ControlNDebit.Text = "";
                Add(codeArticle, (Control)sender, 0m);
                return;
            }
            else if (_FenetreVente.ControlNDebit.OnValidating())
            {
                long myNDebit = _FenetreVente.ValeurNDebit;

                // The ticket number packs two fields: the low 14 bits (mask 16383) hold the
                // replicator's number (NUR) and the bits above its counter. For example, counter 3
                // of NUR 5 gives (3 << 14) | 5 = 49157.
                long increment = (this._MaxNDebit) & 16383L;
                // With _MaxNDebit 49157 (counter 3, low part 5): typing 32773 (counter 2, part 5)
                // or 49158 (part 6) loads that ticket; 65541 (counter 4) calls InitNewDebit; 49157
                // itself takes the last branch.
                long newIncrement = myNDebit & 16383L;
                long Date = this._MaxNDebit >> 14;
                long DatePerso = myNDebit >> 14;

                // Only a number with a lower counter or from another replicator reopens an
                // existing ticket. A higher counter starts a new one, and an exact match with the
                // current maximum starts the sale for a cashier.
                if (DatePerso < Date || increment != newIncrement)
                {
                    _Demande(myNDebit, _FenetreVente.ControlNDebit);
                    _ControlNouveauDebit = false;
                }
                else if (DatePerso > Date)
                    InitNewDebit();
                else
                {
                    // The typed number equals _MaxNDebit, so the flag is set and the sale starts
                    // either with the configured cashier or after the cashier code step.
                    _ControlNouveauDebit = true;
                    if (ParamVente.OptionVente.AutoCaissier)
                    {
                        // An empty or null configured cashier number only logs an error: no ticket
                        // is created and the phase does not change.
                        if (ParamVente.OptionVente.No_Caissier == "" || ParamVente.OptionVente.No_Caissier == null)
                        {
                            // Trappe 00001412 : Autocaissier à true mais aucun numéro de caissier
                            ULog.AppLog.Error(new UEG_Exception(33554612));
                        }
                        else
                            DebutDeLaVente(Convert.ToInt64(ParamVente.OptionVente.No_Caissier));

                    }
                    else
                    {
                        // Without AutoCaissier the window switches to the cashier code phase and
                        // waits for the code to be typed; the total is refreshed for display.
                        _FenetreVente.ControlCaissier.Enabled = true;
                        _FenetreVente.ValeurCaissier = "";
                        _PhaseDeVente = PhaseDeVente.CodeCassier;
                        _FenetreVente.ChangementDePhase(_PhaseDeVente);
                        _FenetreVente.ControlCaissier.Focus();

                        _FenetreVente.TotalDebit = StringTotal();

                        if (ParamVente.OptionVente.AutoVendeur)
                        {
                            // With AutoVendeur the cashier control is prefilled with _No_Vendeur
                            // and _PullsRecherche is raised.
                            _FenetreVente.ControlCaissier.Choix = _No_Vendeur;
                            _PullsRecherche = true;
                        }
                    }
                }
            }
            else
            {
                // A number that fails validation falls back to _Demande with 0, which still resets
                // the field to _MaxNDebit and gives it focus.
                _ControlNouveauDebit = false;
                Int64 demande = 0;
                _Demande(demande, _FenetreVente.ControlNDebit);
            }
            // Flush processes the keystrokes already queued before the handler returns.
            SendKeys.Flush();
        }

        private void _Demande(Int64 Demande, Control Control)
        {
            // Carries the loaded ticket from the data delegate to the window delegate.
            MetierDebit LocalMetierDebit = null;
            SGBDM.Action(_FenetreVente.GetForm(), c =>
            {
                LocalMetierDebit = _MetierJourneeVente.LoadNDebit(c, Demande);
            }, t =>
            {
                // A null load leaves the current ticket and its display unchanged; only the field
                // reset below runs.
                if (LocalMetierDebit != null)
                {
                    _MetierDebit = LocalMetierDebit;
                    // Items queued on GestionAfficheur.AfficheurEnCours for the previous ticket
                    // are dropped before the loaded one is shown.
                    if (GestionAfficheur.AfficheurEnCours.QueueVente.Count > 0)
                        GestionAfficheur.AfficheurEnCours.QueueVente.Clear();
                    _FenetreVente.ControlNDebit.Enabled = true;

                    AfficheDebit();
                }
                // The field always goes back to the maximum number, so the next Tab on an
                // unchanged field takes the new-ticket branch.
                _FenetreVente.ValeurNDebit = _MaxNDebit;
                _FenetreVente.ControlNDebit.Focus();
            });
        }

        #endregion


        #region INITIALISATION

        /// <summary>
        /// Recomputes _MaxNDebit and resets the window for a new ticket; with No_LigVte it loads
        /// that ticket instead, as a copy when Clone is true, and with No_Caissier it starts the
        /// sale at once.
        /// </summary>
        public void InitNewDebit(long? No_Caissier = null, long? No_LigVte = null, bool Clone = false)
        {
            _ControlNouveauDebit = false;
            Int64 max = 0;
            MetierDebit LocalMetierDebit = null;

            SGBDM.Action(_FenetreVente.GetForm(), c =>
            {
                if (No_LigVte != null)
                {
                    LocalMetierDebit = this._MetierJourneeVente.LoadDebit(c,No_LigVte.Value);
                    if (Clone)
                        LocalMetierDebit.CloneNew();
                }                
                // The maximum is computed on every call, also when a given ticket is loaded, so
                // the number field stays up to date.
                max = _MetierJourneeVente.CalculMaxDebit(c);
            }, t=>
            {
                _MaxNDebit = max;
                // The current ticket is cleared before the lists and controls are reset; a
                // non-clone load puts the loaded ticket back further down.
                _MetierDebit = null;

                if (GestionAfficheur.AfficheurEnCours.QueueVente.Count > 0)
                    GestionAfficheur.AfficheurEnCours.QueueVente.Clear();

                _Verrou = false;
                _FenetreVente.ControlRecherche.Enabled = false;
                _FenetreVente.ControlCaissier.Enabled = false;
                _FenetreVente.ControlCaissier.ResetObject();
                this._FenetreVente.ListDetvte.Items.Clear();
                this._FenetreVente.ListReglement.Items.Clear();

                _FenetreVente.ValeurNDebit = _MaxNDebit;
                _FenetreVente.ValeurCaissier = "";
                _FenetreVente.InitNewDebit(_MaxNDebit);
                this._FenetreVente.ListDetvte.SaisieBox = false;
                this._FenetreVente.ListReglement.SaisieBox = false;

                this._FenetreVente.ListDetvte.GeneListeNonThread();
                this._FenetreVente.ListReglement.GeneListeNonThread();
                _PhaseDeVente = PhaseDeVente.Aucun;
                if (_FenetreVente.Diaporama != null)
                    _FenetreVente.Diaporama.NoDiaporama = 0;

                GestionAfficheur.AfficheurEnCours.ModeVente = false;

                _FenetreVente.ControlNDebit.Focus();

                _Verrou = false;

                //15436 - Activation au chargement permet d'afficher correctement les raccourcis F1 à F12
                ParamVente_ChangementDeClavier(_FenetreVente.GetForm(), EventArgs.Empty);

                _FenetreVente.TotalDebit = StringTotal();

                // Trappe : 317319
                if (No_LigVte != null)
                {
                    // A clone goes straight to sale entry and returns early, because
                    // ActiveSaisieVente already sets the phase and refreshes the display.
                    if (Clone)
                    {
                        ActiveSaisieVente(LocalMetierDebit);
                        return;
                    }
                    else
                        _MetierDebit = LocalMetierDebit;
                }
                else
                {
                    // Queues a Tab keystroke for the number field, which now holds the maximum and
                    // has focus.
                    if (ParamVente.OptionVente.ValiderLeCodeDebit)
                        SendKeys.Send("{Tab}");

                    if (No_Caissier != null)
                    {
                        // With a cashier given, the number field and list search are disabled, so
                        // no other ticket can be chosen while the sale is created.
                        this._FenetreVente.ControlNDebit.Enabled = false;
                        _FenetreVente.RechercheParListeDebit.Enabled = false;
                        DebutDeLaVente((long)No_Caissier);
                    }
                    else
                    {
                        this._FenetreVente.ControlNDebit.Enabled = true;
                        _FenetreVente.RechercheParListeDebit.Enabled = true;
                    }
                }
                this._FenetreVente.ChangementDePhase(_PhaseDeVente);
                AfficheDebit();
            });
        }

        #endregion

        #region VENTE

        public void DebutDeLaVente(long No_Caissier)
        {
            // Pending keystrokes, such as a Tab queued by InitNewDebit, are handled before the new
            // ticket is created.
            SendKeys.Flush();

            MetierDebit LocalMetierDebit = null;

            SGBDM.Action(_FenetreVente.GetForm(), c =>
            {
                // CreateDebit runs in the data delegate; the window is only switched to sale entry
                // in the second delegate, once the ticket exists.
                LocalMetierDebit = _MetierJourneeVente.CreateDebit(c, No_Caissier);
            }, t =>
            {
                ActiveSaisieVente(LocalMetierDebit);
            });
        }

        /// <summary>
        /// Active la saisie de la vente
        /// </summary>
        /// <param name="MetierDebit"></param>
        private void ActiveSaisieVente(MetierDebit MetierDebit)
        {
            _MetierDebit = MetierDebit;

            if (GestionAfficheur.AfficheurEnCours.QueueVente.Count > 0)
                GestionAfficheur.AfficheurEnCours.QueueVente.Clear();

            Lieur(_MetierDebit);
            this._FenetreVente.ActivationCarte.Checked = false;

            _FenetreVente.ControlRecherche.Enabled = true;
            _FenetreVente.ControlNote.Enabled      = true;
            _FenetreVente.ControlCaissier.Enabled = false;
            _FenetreVente.ValeurRecherche = "";
            _FenetreVente.ControlRecherche.Focus();

            _FenetreVente.ListDetvte.SaisieBox = true;
            _FenetreVente.ListReglement.SaisieBox = true;

            // The change given back is reset, so nothing carries over from the previous ticket.
            _RenduMonnaies = 0m;

            AfficheDebit();
            _PhaseDeVente = PhaseDeVente.Vente;
            _FenetreVente.ChangementDePhase(_PhaseDeVente);
            // "%a" is Alt+A in SendKeys notation; it is sent last, after the window has switched
            // to the sale phase.
            SendKeys.Send("%a");
        }

        /// <summary>
        /// Resumes an existing ticket without a database call: RepriseDebit is applied to it, the
        /// number field shows its number, and ticket choice is disabled until the ticket is closed.
        /// </summary>
        private void _RepriseDebit(MetierDebit MetierDebit)
        {
            if (GestionAfficheur.AfficheurEnCours.QueueVente.Count > 0)
                GestionAfficheur.AfficheurEnCours.QueueVente.Clear();

            _MetierJourneeVente.RepriseDebit(MetierDebit);
            _FenetreVente.ValeurNDebit = MetierDebit.GetLigVteNDebit();
            _FenetreVente.ControlRecherche.Enabled = true;
            _FenetreVente.ControlCaissier.Enabled = false;
            _FenetreVente.ControlNDebit.Enabled = false;
            _FenetreVente.RechercheParListeDebit.Enabled = false;
            _FenetreVente.ValeurRecherche = "";
            _FenetreVente.ControlRecherche.Focus();
            _PhaseDeVente = PhaseDeVente.Vente;
            _FenetreVente.ListDetvte.SaisieBox = true;
            _FenetreVente.ListReglement.SaisieBox = true;
            _FenetreVente.ChangementDePhase(_PhaseDeVente);
            AfficheDebit();
        }

        #endregion


        #region ACTION MENUS CONTEXTUELS

        private void MBrowse_PopupListDetvte(object sender, EventArgs e)
        {
            // Deleting a line needs both a valid selection and the sale phase.
            if (_FenetreVente.ListDetvte.SelectValide() && _PhaseDeVente == PhaseDeVente.Vente)
                this._SuppListDetvte.Enabled = true;
            else
                this._SuppListDetvte.Enabled = false;

            // Removing the client needs a client card on the ticket and the sale phase.
            // Without a current ticket the option stays disabled.
            if (_MetierDebit == null || !_MetierDebit.IsCarte() || _PhaseDeVente != PhaseDeVente.Vente)
                this._SuppClient1.Enabled = false;
            else
                this._SuppClient1.Enabled = true;

            if (_FenetreVente.ListDetvte.SelectValide())
            {
                // The card-option and defective-item entries follow the flags of the selected
                // line; with no selection both stay disabled.
                MetierDebit.DetVte detvte = (MetierDebit.DetVte)_FenetreVente.ListDetvte.GetChampDeReference(_FenetreVente.ListDetvte.Selected);
                this._ModificationOptionCarte.Enabled = detvte.IsDonneeCarteInterne;
				this._ModificationDefectueux.Enabled = detvte.Defectueux;
            }
            else
            {
                this._ModificationOptionCarte.Enabled = false;
				this._ModificationDefectueux.Enabled = false;
            }
        }

        #endregion


        #region PLUGIN CONNEXION

        /// <summary>
        /// Connexion plugin sans ouverture de base de donnée (debtraitement déjà effectué)
        /// </summary>
        /// <param name="Form"></param>
        /// <param name="Liste"></param>
        public void PluginRun(Form Form, MetierJourneeVente MetierJourneeVente, ListeAvecBouton Liste = null, Int64? No_LigVte = null, bool clone = false)
        {
            // The owner and sales day are stored before any branch, because _Run and the later
            // steps read them.
            _Owner = Form;
            _MetierJourneeVente = MetierJourneeVente;
            // A given ticket line goes straight to _Run with the clone flag and skips the date,
            // register and store checks below.
            if (No_LigVte != null)
            {
                _Run(Form, Liste, No_LigVte, clone);
            }
            else
            {
                // The sales day is checked against today, the register of the current token and
                // the current store, with the store number compared as text.
                if (MetierJourneeVente.GetEntVteDateVte() != DateTime.Today.Date ||
                        MetierJourneeVente.GetEntVteCaisse() != SGBDM.Replicateur.CurrentToken.CodeCaisse ||
                        SGBDM.Replicateur.CurrentService.NoMagasin != MetierJourneeVente.GetEntVteNoMagasin().ToString())
                {
                    // A register-profile user can never open another store's day; the error
                    // message ends the call without running _Run.
                    if (SGBDM.Replicateur.CurrentUser.ProfilToken == TokenKind.POSTECAISSE && SGBDM.Replicateur.CurrentService.NoMagasin != MetierJourneeVente.GetEntVteNoMagasin().ToString())
                        MessageBox.Show(Form, LoadPack.Translate("Un poste caisse ne peut pas modifier une journée de ventes d'un autre magasin"), LoadPack.Translate("Attention"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    else if (MessageBox.Show(Form, LoadPack.Translate("Le magasin, la caisse ou la date de la journée de ventes ne correspond pas au poste ou à la date d'aujourd'hui.\nVoulez-vous continuer?"), LoadPack.Translate("Attention"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                    {
                        // After Yes (the default is No), _Run only happens in the callback once
                        // the rights check passes; answering No leaves the window unopened.
                        VBVerrouNext.Autorisation(new ContexteFrontEnd(new DesignProgress.Traitment()), CSTRights.VENTES_SOLDE_INVALIDE, CSTRights.VENTES_REDUCTION_ARTICLE, Form, MetierJourneeVente.GetUMsgLogEntVte(),
                            () =>
                            {
                                _Run(Form, Liste);
                            });
                    }
                }
                else
                    _Run(Form, Liste);
            }
        }

        #endregion
        
    }
}
