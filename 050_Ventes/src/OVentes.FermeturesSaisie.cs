/*
 * Runs the point-of-sale steps that follow a user choice or a background read: starting a sale
 * once a seller is chosen, checking a card before a top-up payment, attaching a customer order or
 * reservation with an optional deposit, importing orders as sale lines, and checking sale lines
 * over a date and store range before a request can go ahead. Most nested classes hold state whose
 * fields the caller fills in. A work method run through a Traitment reads that state, and a
 * completion method receiving any Exception acts on the result. The payment classes form a chain
 * (RechercheCarte, SaisieCode, SaisieReglement, EditionReglement) through which the card check
 * reaches the sale window and the current debit. ChoixReservation, AcompteReservation and
 * SaisieAcompte are chained the same way for deposits. Most paths end by changing _DebitEncours
 * and redrawing it with AfficheDebit.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.Data;

using Listes;
using AvControl;
using AvForm;
using DesignProgress;
using LienSGBDM;
using LienSGBDM.Impressions;
using RepCommon;
using RepGestionSQL;
using RepGestionBase;
using RepGestionBase.Utilitaire.MessageLog;
using LoadResources;
using GestionVte;
using GestionVteBis.Reservation;
using GestionBase.ClassWrite;
using ImpressionDirect.Afficheur;
using IOLicence;
using Parametre;
using torbeZo;
using sydaZo.GestionCdes;
using ExtractionWindow;
using RepMetier;
using TemplateObjet;
using Ventes.GestionVente;

namespace Ventes
{
    public partial class OVentes : AvSaisie.Lieur.IOVentes
    {
        private sealed partial class bu
        {
            /// <summary>
            /// Completion handler for the seller choice; it does nothing when Error is set. For a
            /// new sale (rf.EnModif false) it builds a fresh debit and resets the window for input.
            /// In modification mode the existing _DebitEncours is kept, so it must already be set,
            /// because the common steps below call SetVendeur and AfficheDebit on it.
            /// </summary>
            internal void ApresChoixVendeur(Traitment Source, Exception Error, ref bool ExceptionHandled)
            {
                if (Error == null)
                {
                    // The seller is stored on the sale info before any debit work, so both modes
                    // get it.
                    this.rf.InfoVente.Vendeur = this.Vendeur;
                    if (!this.rf.EnModif)
                    {
                        // The new debit takes its header from the sale info (date, store number,
                        // till, store code) and the current user's No_Profil. Its TOptionMaj comes
                        // from MajAuto and Negatif in the sale parameters and from the user's
                        // Comportement settings, including the decimal size.
                        this.rf._DebitEncours = new TLigVte(new TLigVte.TInfoEntete(this.rf.InfoVente.Date_Vte, this.rf.InfoVente.No_Magasin, this.rf.InfoVente.Caisse, this.rf.InfoVente.Code_Magasin, SGBDM.Replicateur.CurrentUser.No_Profil), new TLigVte.TOptionMaj(quaveZa.ParamVente.OptionVente.MajAuto, quaveZa.ParamVente.OptionVente.Negatif, Parametre.CurrentUser.Params.Comportement.RbRemise, Parametre.CurrentUser.Params.Comportement.DateDActivation, Parametre.CurrentUser.Params.Comportement.TailleDecimal));
                        // Entries left in the display's sale queue are dropped before the new
                        // debit is linked; the clear only runs when the queue holds something.
                        if (GestionAfficheur.AfficheurEnCours.QueueVente.Count > 0)
                        {
                            GestionAfficheur.AfficheurEnCours.QueueVente.Clear();
                        }
                        ((GestionVte.Lot.GestionPromo.Promo) this.rf._Promo).SetDebit(this.rf._DebitEncours);
                        // Promotion handling and Lieur are both given the new debit, so they work
                        // on the same instance that _DebitEncours holds.
                        this.rf.Lieur(this.rf._DebitEncours);
                        // The debit takes the sale header number from InfoVente, then its counters
                        // are reset by CompteurAZero.
                        this.rf._DebitEncours.No_EntVte = this.rf.InfoVente.No_EntVte;
                        this.rf._DebitEncours.CompteurAZero();
                        // Card handling starts active on the debit while the window's activation
                        // check box is cleared; MinPoint is then reset to zero for the new sale.
                        this.rf._DebitEncours.CarteActive = true;
                        ((CheckBox) this.rf._FenetreVente.ActivationCarte).Checked = false;
                        this.rf.InfoVente.MinPoint = 0;
                        ((Control) this.rf._FenetreVente.ControlRecherche).Enabled = true;
                        ((Control) this.rf._FenetreVente.ControlNote).Enabled = true;
                        // Search and note input are enabled and the cashier control is disabled.
                        // The search text is then emptied and focused, and both the detail and
                        // payment lists are put in input mode.
                        this.rf._FenetreVente.ControlCaissier.Enabled = false;
                        this.rf._FenetreVente.ValeurRecherche = "";
                        ((Control) this.rf._FenetreVente.ControlRecherche).Focus();
                        ((BListView) this.rf._FenetreVente.ListDetvte).SaisieBox = true;
                        ((BListView) this.rf._FenetreVente.ListReglement).SaisieBox = true;
                    }
                    // Change due is reset in both modes.
                    this.rf._RenduMonnaies = 0M;
                    // The debit receives a clone of the seller, not the Vendeur instance itself.
                    this.rf._DebitEncours.SetVendeur((LVendeur) this.Vendeur.Clone());
                    this.rf.AfficheDebit(this.rf._DebitEncours);
                    // The phase is recorded on rf before the window is told, so ChangementDePhase
                    // gets the new value.
                    this.rf._PhaseDeVente = PhaseDeVente.Vente;
                    this.rf._FenetreVente.ChangementDePhase(this.rf._PhaseDeVente);
                    // Sends Alt+A through SendKeys to the active window once the phase has
                    // changed.
                    SendKeys.Send("%a");
                }
            }
        }

        /// <summary>
        /// Holds the payment chain (Saisie) and the card read for it. LectureCarte runs first
        /// through a Traitment, then ApresLectureCarte checks the card and either keeps or removes
        /// the payment line.
        /// </summary>
        private sealed class RechercheCarte
        {
            /// <summary>
            /// Null until the read callback sets it; a null value after the read is reported as no
            /// card found.
            /// </summary>
            public TCP_Carte carte;
            public SaisieCode Saisie;

            public RechercheCarte()
            {
            }

            /// <summary>
            /// Reads the card matching Saisie.code. The card is built in the RawTraitement
            /// callback, so carte is only set if the reader invokes it.
            /// </summary>
            internal void LectureCarte(Traitment Source, ProgressStats Stats)
            {
                SQLDirectReader reader = new SQLDirectReader(SGBDM.ListeConnexions);
                reader.RawTraitement += delegate (SQLDirectReader Reader) {
                    this.carte = TCP_Carte.CreateCP_CarteCode(this.Saisie.code, Reader);
                };
                reader.Execute(Source, new object[0]);
            }

            /// <summary>
            /// Runs after the read. When Error is null and a card was found, the card is attached
            /// to the payment's TModReg and then checked. Each failed check shows an error, removes
            /// that payment from the current debit and sends Alt+A.
            /// </summary>
            internal void ApresLectureCarte(Traitment Source, Exception Error, ref bool ExceptionHandled)
            {
                if ((Error == null) && (this.carte != null))
                {
                    this.Saisie.Reglement.ModReg.SetCP_Carte(this.carte);
                    // Rechargeable and sold form one chain of checks and the validity dates form a
                    // second, separate chain, so a card failing a check in each chain shows both
                    // messages.
                    OptionCP optionCarte = this.carte.CP_Param.OptionCarte;
                    if (!optionCarte.Rechargeable)
                    {
                        MessageBox.Show(this.Saisie.Reglement.Edition.OwnObj._FenetreVente.GetForm(), LoadPack.Translate("Cette carte n'est pas rechargeable"), LoadPack.Translate("Erreur de saisie"), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        this.Saisie.Reglement.Edition.OwnObj._DebitEncours.SuppressionReglement(this.Saisie.Reglement.ModReg);
                        SendKeys.Send("%a");
                    }
                    else if (!this.carte.Vendue)
                    {
                        MessageBox.Show(this.Saisie.Reglement.Edition.OwnObj._FenetreVente.GetForm(), LoadPack.Translate("Cette carte n'a jamais été vendue. Elle ne peut pas être rechargée"), LoadPack.Translate("Erreur de saisie"), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        this.Saisie.Reglement.Edition.OwnObj._DebitEncours.SuppressionReglement(this.Saisie.Reglement.ModReg);
                        SendKeys.Send("%a");
                    }
                    // A start date later than the sale date means the card is not valid yet.
                    if (this.carte.Date_Depart > this.Saisie.Reglement.Edition.OwnObj.InfoVente.Date_Vte)
                    {
                        MessageBox.Show(this.Saisie.Reglement.Edition.OwnObj._FenetreVente.GetForm(), LoadPack.Translate("Cette carte n'est pas encore valide. Elle ne peut pas être rechargée"), LoadPack.Translate("Erreur de saisie"), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        this.Saisie.Reglement.Edition.OwnObj._DebitEncours.SuppressionReglement(this.Saisie.Reglement.ModReg);
                        SendKeys.Send("%a");
                    }
                    else if (((this.carte.Date_Validite != DateTime.MinValue) && (this.carte.Date_Validite < this.Saisie.Reglement.Edition.OwnObj.InfoVente.Date_Vte)) && !optionCarte.RecalculValidite)
                    {
                        // Expiry is only checked when a validity date is set (not
                        // DateTime.MinValue). A date earlier than the sale date blocks the top-up
                        // unless RecalculValidite is on. Example: validity on the 1st, sale on the
                        // 5th and RecalculValidite false lead to this message.
                        MessageBox.Show(this.Saisie.Reglement.Edition.OwnObj._FenetreVente.GetForm(), LoadPack.Translate("Cette carte n'est plus valide et ne peut pas être rechargée"), LoadPack.Translate("Erreur de saisie"), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        this.Saisie.Reglement.Edition.OwnObj._DebitEncours.SuppressionReglement(this.Saisie.Reglement.ModReg);
                        SendKeys.Send("%a");
                    }
                    ((BListView) this.Saisie.Reglement.Edition.OwnObj._FenetreVente.ListReglement).EditCase(this.Saisie.Reglement.Edition.e.Ligne, this.Saisie.Reglement.Edition.OwnObj._FenetreVente.Montant.PosIndex);
                }
                else
                {
                    // With an error or no card, the payment line is kept and only this message is
                    // shown; its text tells the user to type "ab" to leave the input field.
                    MessageBox.Show(this.Saisie.Reglement.Edition.OwnObj._FenetreVente.GetForm(), LoadPack.Translate("Aucune carte de trouvée.\nPour sortie de ce champ de saisie taper \"ab\"."), LoadPack.Translate("Erreur de saisie"), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }
            }
        }

        /// <summary>
        /// Carries the typed card code and the payment it applies to.
        /// </summary>
        private sealed class SaisieCode
        {
            public string code;
            public SaisieReglement Reglement;

            public SaisieCode()
            {
            }
        }

        /// <summary>
        /// Links the payment line (ModReg) to the edit context through which the window and the
        /// debit are reached.
        /// </summary>
        private sealed class SaisieReglement
        {
            public TModReg ModReg;
            public EditionReglement Edition;

            public SaisieReglement()
            {
            }
        }

        /// <summary>
        /// Root of the payment chain: the edit event, whose Ligne gives the row to re-edit, and the
        /// owning OVentes.
        /// </summary>
        private sealed class EditionReglement
        {
            public EventArgsEdit e;
            public OVentes OwnObj;

            public EditionReglement()
            {
            }
        }

        /// <summary>
        /// Handles the close of the reservation list dialog held in lr.
        /// </summary>
        private sealed class ChoixReservation
        {
            public ListeReservation lr;
            public OVentes OwnObj;

            public ChoixReservation()
            {
            }

            /// <summary>
            /// Only an OK result acts. For a customer order or reservation, the deposit dialog
            /// opens when the total is not zero, the order is linked to the debit, the member may
            /// be taken from the order, and the method returns there. For a quote, the quote report
            /// is printed; other types and results do nothing.
            /// </summary>
            internal void ApresListeReservation(object sender, EventArgs e)
            {
                if (this.lr.DialogResult == DialogResult.OK)
                {
                    if ((this.lr.TypeCommande == TypeCdeClient.CdeClient) || (this.lr.TypeCommande == TypeCdeClient.Reservation))
                    {
                        string no_entcdecli = this.lr.No_Si_EntCdeCli;
                        decimal montantTotal = this.lr.MontantTotal;
                        string no_MembreRet = this.lr.No_MembreRet;
                        // A zero total opens no deposit dialog. Otherwise the dialog is shown
                        // owned by the sale window, and SaisieAcompte.ApresGenerationAcompte
                        // handles it once it raises ApresParentReactive.
                        if (montantTotal != 0M)
                        {
                            AcompteReservation acompte = new AcompteReservation();
                            acompte.no_entcdecli = no_entcdecli;
                            acompte.total = montantTotal;
                            acompte.Choix = this;
                            SaisieAcompte saisie = new SaisieAcompte();
                            saisie.Acompte = acompte;
                            saisie.gar = new GenerationAcompteResevation();
                            saisie.gar.ApresParentReactive += new EventHandler(saisie.ApresGenerationAcompte);
                            saisie.gar.ShowOwned((Form) this.OwnObj._FenetreVente.GetForm());
                        }
                        // Scans the existing order links so the same order number is not linked
                        // twice to the debit.
                        bool flag = false;
                        foreach (TLigVteCdeCli cdeCli in this.OwnObj._DebitEncours.LigVteCdeClis)
                        {
                            if (no_entcdecli == cdeCli.No_Si_EntCdeCli)
                            {
                                flag = true;
                                break;
                            }
                        }
                        // An empty order number is never linked.
                        if (!flag && (no_entcdecli != ""))
                        {
                            TLigVteCdeCli cli = new TLigVteCdeCli();
                            cli.No_Si_EntCdeCli = no_entcdecli;
                            // The link points at the debit through its No_Interne.
                            cli.No_LigVte = this.OwnObj._DebitEncours.No_Interne;
                            this.OwnObj._DebitEncours.LigVteCdeClis.Add(cli);
                        }
                        ((Control) this.OwnObj._FenetreVente.ControlRecherche).Focus();
                        // The order's member becomes the client only when no member is set or the
                        // current one does not read as OK, and the order carries a member number.
                        if (((this.OwnObj.InfoVente.Membre == null) || !this.OwnObj.InfoVente.Membre.ReadOk()) && (no_MembreRet != ""))
                        {
                            this.OwnObj.ChangeClient(no_MembreRet);
                        }
                        return;
                    }
                }
                // Reached only when the first branch did not return, so here only a quote with an
                // OK result prints.
                if ((this.lr.DialogResult == DialogResult.OK) && (this.lr.TypeCommande == TypeCdeClient.DevisClient))
                {
                    VReporter.LoadPrintEnvAndLaunch(this.OwnObj._FenetreVente.GetForm(), new VReporter.LaunchHandler(this.ImpressionDevis), null, null);
                }
            }

            /// <summary>
            /// Builds the BON_DEVIS_CLIENT report with the quote's order number as its only
            /// parameter value.
            /// </summary>
            internal VReport.Formaters.IPrintableFormater ImpressionDevis(ContexteMetier ctx)
            {
                return new CustomReports.CustomReport(ctx, "BON_DEVIS_CLIENT").BuildAndRender(ctx, null, null, null, new string[] { this.lr.No_Si_EntCdeCli });
            }
        }

        /// <summary>
        /// Handles the close of the deposit dialog (gar) for the order described by Acompte.
        /// </summary>
        private sealed class SaisieAcompte
        {
            public GenerationAcompteResevation gar;
            public AcompteReservation Acompte;

            public SaisieAcompte()
            {
            }

            /// <summary>
            /// On OK, adds a payment line to the current debit for the chosen share of the order
            /// total, selects that line in the payment list and redraws the debit. Any other result
            /// adds nothing.
            /// </summary>
            internal void ApresGenerationAcompte(object sender2, EventArgs e2)
            {
                if (this.gar.DialogResult == DialogResult.OK)
                {
                    TReglement reglement = null;
                    // gar.Acompte picks the sale's ReglementAC template, otherwise ReglementAR is
                    // used; a clone of the chosen template becomes the new line's payment.
                    if (this.gar.Acompte)
                    {
                        reglement = (TReglement) this.Acompte.Choix.OwnObj.InfoVente.ReglementAC.Clone();
                    }
                    else
                    {
                        reglement = (TReglement) this.Acompte.Choix.OwnObj.InfoVente.ReglementAR.Clone();
                    }
                    TModReg modReg = new TModReg();
                    modReg.SetReglement(reglement);
                    modReg.SetSi_EntCdeCli(this.Acompte.no_entcdecli);
                    // The amount is P100 percent of the order total, rounded to a whole unit and
                    // made negative. Example: total 250 and P100 30 give 75, so Rg is -75. Total
                    // 125 and P100 10 give 12.5, which Math.Round on a decimal rounds to even, so
                    // Rg is -12.
                    modReg.Rg = -Math.Round(this.Acompte.total * this.gar.P100 / 100M);
                    // The line is tied to the order number and to the debit through No_Interne.
                    modReg.No_LigVte = this.Acompte.Choix.OwnObj._DebitEncours.No_Interne;
                    this.Acompte.Choix.OwnObj._DebitEncours.ModRegs.Add(modReg);
                    ((ListeAvecBouton) this.Acompte.Choix.OwnObj._FenetreVente.ListReglement).SelectReference = modReg;
                    ((ListeAvecBouton) this.Acompte.Choix.OwnObj._FenetreVente.ListReglement).ActiveFocus = false;
                    this.Acompte.Choix.OwnObj.AfficheDebit(this.Acompte.Choix.OwnObj._DebitEncours);
                }
            }
        }

        /// <summary>
        /// Carries the order number, its total and the ChoixReservation back to the deposit
        /// handler.
        /// </summary>
        private sealed class AcompteReservation
        {
            public string no_entcdecli;
            public decimal total;
            public ChoixReservation Choix;

            public AcompteReservation()
            {
            }
        }

        /// <summary>
        /// Imports the customer orders picked in a browse event as sale lines. LectureCommandes
        /// reads the orders and the article codes, then ApresLectureCommandes asks about cancelled
        /// orders and adds the lines.
        /// </summary>
        private sealed class ImportCommandes
        {
            public BrowseEventDataArgs e;
            /// <summary>
            /// LectureCommandes sets this to the CdeClient and Reservation orders only, or to null
            /// when there is nothing to import, which makes ApresLectureCommandes do nothing.
            /// </summary>
            public CommandeClient[] ccs;
            /// <summary>
            /// Maps "model-size" keys to article codes. It must be assigned before LectureCommandes
            /// runs, since this class only adds to it.
            /// </summary>
            public Dictionary<string, string> dic;
            /// <summary>
            /// Passed as the only argument when the code query is executed.
            /// </summary>
            public object source;
            public OVentes OwnObj;

            public ImportCommandes()
            {
            }

            /// <summary>
            /// Work step: reads the selected orders, keeps those of type CdeClient or Reservation,
            /// and gathers their models and the sizes that still have remaining quantity. It then
            /// runs one query for the codes of those models and sizes.
            /// </summary>
            internal void LectureCommandes(Traitment Source, ProgressStats Stats)
            {
                List<string> list = new List<string>();
                // ChampsDeSelection is cast to object[], and each selected value is turned into an
                // order number string.
                foreach (object obj2 in (object[]) this.e.ChampsDeSelection)
                {
                    list.Add(Convert.ToString(obj2));
                }
                this.ccs = CommandeClient.CreateFromNoCdesClient(Source, SGBDM.ListeConnexions, Parametre.CurrentUser.Params, list.ToArray());
                List<CommandeClient> list2 = new List<CommandeClient>();
                List<string> list3 = new List<string>();
                List<string> list4 = new List<string>();
                foreach (CommandeClient client in this.ccs)
                {
                    if ((client.CdeClient == TypeCdeClient.CdeClient) || (client.CdeClient == TypeCdeClient.Reservation))
                    {
                        list2.Add(client);
                        foreach (LigneCommandeClient client2 in client)
                        {
                            // Every line's model is gathered, but only sizes whose Qte_restante is
                            // above zero.
                            list3.Add(client2.Produit.NoCritmod);
                            foreach (DetailLigneCommandeClient client3 in client2)
                            {
                                if (client3.Qte_restante > 0)
                                {
                                    list4.Add(client3.Taille.NoLibTaille);
                                }
                            }
                        }
                    }
                }
                this.ccs = list2.ToArray();
                // Without a kept order, a model, or a size with remaining quantity there is
                // nothing to add, so ccs is set to null instead of querying.
                if (((this.ccs.Length != 0) && (list3.Count != 0)) && (list4.Count != 0))
                {
                    StringBuilder builder = new StringBuilder();
                    // The query filters models and sizes as two separate IN lists and takes the
                    // smallest code per pair. It can therefore return pairs that belong to no
                    // order line; those keys are simply never looked up.
                    builder.Append("SELECT DISTINCT MIN(c.code), cc.no_libtaille, cc.no_critmod ");
                    builder.Append("FROM code AS c ");
                    builder.Append("LEFT JOIN critcode AS cc ON(c.no_code = cc.no_code) ");
                    builder.Append("WHERE ");
                    builder.AppendFormat("cc.no_critmod IN({0}) AND ", StringSQL.GenerationIN(list3));
                    builder.AppendFormat("cc.no_libtaille IN({0}) ", StringSQL.GenerationIN(list4));
                    builder.Append("GROUP BY cc.no_critmod, cc.no_libtaille ");
                    SQLDirectReader reader = new SQLDirectReader(SGBDM.ListeConnexions, builder.ToString());
                    reader.DatasTraitment += delegate (SQLDirectReader Reader, SQLReaderResult SqlDataResult) {
                        while (SqlDataResult.DataReader.Read())
                        {
                            Reader.CancelCheck();
                            // The key is model then size (columns 2 and 1), in the same format
                            // built in ApresLectureCommandes. For example, model 100 and size 7
                            // give "100-7". The first code read for a key is kept.
                            string key = string.Format("{0}-{1}", SqlDataResult.DataReader.GetString(2), SqlDataResult.DataReader.GetString(1));
                            if (!this.dic.ContainsKey(key))
                            {
                                this.dic.Add(key, SqlDataResult.DataReader.GetString(0).Trim());
                            }
                        }
                    };
                    reader.Execute(new object[] { this.source });
                }
                else
                {
                    this.ccs = null;
                }
            }

            /// <summary>
            /// Completion step. For each kept order it asks whether to accept the order when its
            /// cancel date has passed, adds every detail with remaining quantity as a sale article,
            /// and links the order to the debit.
            /// </summary>
            internal void ApresLectureCommandes(Traitment Source, Exception Error, ref bool ExceptionHandled)
            {
                if (Error == null)
                {
                    if (this.ccs != null)
                    {
                        foreach (CommandeClient client in this.ccs)
                        {
                            // Only an order whose cancel date is set and earlier than the sale
                            // date is questioned. No is the default button, and answering No skips
                            // the whole order.
                            if (((client.Date_Annulation != DateTime.MinValue) && (client.Date_Annulation < this.OwnObj.InfoVente.Date_Vte)) && (MessageBox.Show(this.OwnObj._FenetreVente.GetForm(), LoadPack.StringFormat("La {0} : {1} n'est plus valide.\nVoulez vous quand même l'accepter?", EnumDescription.ReturnDescription(client.CdeClient).ToLower(), client.CodeCdeFormated), LoadPack.Translate("Attention"), MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) == DialogResult.No))
                            {
                                continue;
                            }
                            // Records whether the order is already linked to the debit, so the
                            // link at the end is not added twice.
                            bool flag = false;
                            foreach (TLigVteCdeCli cdeCli in this.OwnObj._DebitEncours.LigVteCdeClis)
                            {
                                if (cdeCli.No_Si_EntCdeCli == client.NoCde)
                                {
                                    flag = true;
                                    break;
                                }
                            }
                            foreach (LigneCommandeClient client2 in client)
                            {
                                foreach (DetailLigneCommandeClient client3 in client2)
                                {
                                    if (client3.Qte_restante > 0)
                                    {
                                        string key = string.Format("{0}-{1}", client2.Produit.NoCritmod, client3.Taille.NoLibTaille);
                                        string code;
                                        // A model and size pair with no code in the database is
                                        // skipped, since the dictionary only holds pairs found by
                                        // the query.
                                        if (!this.dic.TryGetValue(key, out code))
                                        {
                                            continue;
                                        }
                                        // Each article is added with its remaining quantity and
                                        // the detail's Pvuttc as price, under
                                        // TAction.nSortieCdeClient and TypeQuarantaine.Aucune.
                                        this.OwnObj.AddArticle(client2.Produit.NoCritmod, client3.Taille.NoLibTaille, code, norteRo.QueVeuxTu.TAction.nSortieCdeClient, client3.Qte_restante, client3.Pvuttc, null, 1, TypeQuarantaine.Aucune);
                                    }
                                }
                            }
                            // The link is added for an accepted order with a non-empty number,
                            // even if none of its details found a code.
                            if (!(flag || (client.NoCde == "")))
                            {
                                TLigVteCdeCli cli = new TLigVteCdeCli();
                                cli.No_Si_EntCdeCli = client.NoCde;
                                cli.No_LigVte = this.OwnObj._DebitEncours.No_Interne;
                                this.OwnObj._DebitEncours.LigVteCdeClis.Add(cli);
                            }
                        }
                        // The member comes from the first order in ccs, whether or not that order
                        // was accepted above. It is used only when no readable member is set.
                        string noMembre = this.ccs[0].Client.NoMembre;
                        if (((this.OwnObj.InfoVente.Membre == null) || !this.OwnObj.InfoVente.Membre.ReadOk()) && (noMembre != ""))
                        {
                            this.OwnObj.ChangeClient(noMembre);
                        }
                        ((Control) this.OwnObj._FenetreVente.ControlRecherche).Focus();
                        // The debit is redrawn once, after all orders are processed.
                        this.OwnObj.AfficheDebit(this.OwnObj._DebitEncours);
                    }
                }
            }
        }

        /// <summary>
        /// Checks that the user sees every sale header in a date range, a store list and optionally
        /// a till range, and collects flagged sale lines. The caller sets the fields, and
        /// listdebitAttente must be a list before LectureDebits runs.
        /// </summary>
        private sealed class VerificationDebits
        {
            public ParameCaisse ParameCaisse;
            /// <summary>
            /// Count of sale headers in range without the front-end filter.
            /// </summary>
            public long controle;
            /// <summary>
            /// The same count with the filter added; it stays 0 when the range is empty.
            /// </summary>
            public long count;
            public List<InfoDebit> listdebitAttente;
            public Control Control;
            /// <summary>
            /// Called when the check passes; when flagged lines are found it is passed on to the
            /// cancellation handler instead.
            /// </summary>
            public Traitment.TraitmentCompleteEventHandler CompleteEventHandler;

            public VerificationDebits()
            {
            }

            /// <summary>
            /// Work step: counts headers twice, unfiltered then filtered. Only when both counts
            /// match and are above zero does it read the flagged lines.
            /// </summary>
            internal void LectureDebits(Traitment Source, ProgressStats Stats)
            {
                string str = "";
                // With AllCaisse off, the till range CaisseDeb to CaisseFin is added to every
                // query as format argument {3}, after the store list in {2}.
                if (!this.ParameCaisse.AllCaisse)
                {
                    str = string.Format(" AND e.caisse >= '{0}' AND e.caisse <= '{1}'", this.ParameCaisse.CaisseDeb, this.ParameCaisse.CaisseFin);
                }
                string sQLStatement = string.Format("SELECT count(*) FROM entvte AS e WHERE e.date_vte >= '{0}' AND e.date_vte <= '{1}'{3} AND e.no_magasin IN ({2})", new object[] { StringSQL.FormatSQLDate(this.ParameCaisse.DateDeb), StringSQL.FormatSQLDate(this.ParameCaisse.DateFin), StringSQL.GenerationIN(this.ParameCaisse.ListMagasin), str });
                SQLDirectReader reader = new SQLDirectReader(SGBDM.ListeConnexions, sQLStatement);
                reader.DatasTraitment += delegate (SQLDirectReader Reader, SQLReaderResult SqlDataResult) {
                    while (SqlDataResult.DataReader.Read())
                    {
                        Reader.CancelCheck();
                        this.controle = SqlDataResult.DataReader.GetInt64(0);
                    }
                };
                reader.Execute(Source, new object[0]);
                // The filter is derived from the count query and appended with AND. An empty
                // filter makes the second count run the same query as the first.
                FrontEndFilterComponent filterComponent = new FrontEndFilterComponent();
                filterComponent.FilterQuery(sQLStatement);
                string sQLFilter = filterComponent.SQLFilter;
                if (sQLFilter != "")
                {
                    sQLStatement = sQLStatement + " AND " + sQLFilter;
                }
                SQLDirectReader reader2 = new SQLDirectReader(SGBDM.ListeConnexions, sQLStatement);
                reader2.DatasTraitment += delegate (SQLDirectReader Reader, SQLReaderResult SqlDataResult) {
                    while (SqlDataResult.DataReader.Read())
                    {
                        Reader.CancelCheck();
                        this.count = SqlDataResult.DataReader.GetInt64(0);
                    }
                };
                reader2.Execute(Source, new object[0]);
                // Equal counts mean the filter hides no header. Example: 40 headers in range and
                // 40 after filtering leads to reading the lines. 40 against 35 reads nothing and
                // leads to the rights message.
                if ((this.count > 0L) && (this.controle == this.count))
                {
                    // Selects lines whose flag has bit value 1 set, with their header's till,
                    // store and date and the store's code and country number. Each row becomes an
                    // InfoDebit in listdebitAttente.
                    sQLStatement = string.Format("SELECT l.no_ligvte, e.caisse, e.no_magasin, e.date_vte, m.code_magasin, m.no_pays FROM ligvte AS l LEFT JOIN entvte AS e ON(e.no_entvte = l.no_entvte) LEFT JOIN magasin AS m ON(m.no_magasin = e.no_magasin) WHERE e.date_vte >= '{0}' AND e.date_vte <= '{1}'{3} AND e.no_magasin IN ({2}) AND l.flag & {4} = {4}", new object[] { StringSQL.FormatSQLDate(this.ParameCaisse.DateDeb), StringSQL.FormatSQLDate(this.ParameCaisse.DateFin), StringSQL.GenerationIN(this.ParameCaisse.ListMagasin), str, 1 });
                    SQLDirectReader reader3 = new SQLDirectReader(SGBDM.ListeConnexions, sQLStatement);
                    reader3.DatasTraitment += delegate (SQLDirectReader Reader, SQLReaderResult SqlDataResult) {
                        while (SqlDataResult.DataReader.Read())
                        {
                            Reader.CancelCheck();
                            InfoDebit item = new InfoDebit();
                            item.No_LigVte = SqlDataResult.DataReader.GetString(0);
                            item.Caisse = SqlDataResult.DataReader.GetInt32(1);
                            item.No_Magasin = SqlDataResult.DataReader.GetString(2);
                            item.Date_Vte = SqlDataResult.DataReader.GetDateTime(3);
                            item.Code_Magasin = SqlDataResult.DataReader.GetInt32(4);
                            item.No_Pays = SqlDataResult.DataReader.GetString(5);
                            this.listdebitAttente.Add(item);
                        }
                    };
                    reader3.Execute(Source, new object[0]);
                }
            }

            /// <summary>
            /// Completion step, acting only when Error is null. The outcomes are tested in order:
            /// no header, headers hidden by the filter, flagged lines, then success.
            /// </summary>
            internal void ApresLectureDebits(Traitment Source, Exception Error, ref bool ExceptionHandled)
            {
                if (Error == null)
                {
                    if (this.count == 0L)
                    {
                        MessageBox.Show(this.Control.FindForm(), LoadPack.Translate("Aucune donnée de disponible!"), LoadPack.Translate("Aucune donnée"), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    }
                    else if (this.controle != this.count)
                    {
                        MessageBox.Show(this.Control.FindForm(), LoadPack.Translate("Droit utilisateur insuffisant!"), LoadPack.Translate("Aucune donnée"), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    }
                    else if (this.listdebitAttente.Count > 0)
                    {
                        // Any answer but No, which is the default button, asks for authorisation
                        // with the two cancellation rights. The check state goes to
                        // OVentes._ApresValisationAnnulation, and CompleteEventHandler is not
                        // called here.
                        if (MessageBox.Show(this.Control.FindForm(), LoadPack.Translate("Votre demande ne peut aboutir tant que des débits sont en attente de clôture. Voulez-vous les annuler et continuer"), LoadPack.Translate("Débit non clôturé"), MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button2) != DialogResult.No)
                        {
                            // The login message carries the current token's till code, the current
                            // service's store code, the current time, and Nofication set to true.
                            MsgLogin msgLogin = new MsgLogin();
                            msgLogin.Caisse = SGBDM.Replicateur.CurrentToken.CodeCaisse;
                            msgLogin.CodeMagasin = SGBDM.Magasins.GetByNo(SGBDM.Replicateur.CurrentService.NoMagasin).CodeMagasin;
                            msgLogin.Date = DateTime.Now;
                            msgLogin.Nofication = true;
                            VBVerrou.Autorisation(IOLicence.CSTRights.Controler_z_Annuler_transaction_en_cours, IOLicence.CSTRights.Annuler_une_zone_globale, this.Control.FindForm(), msgLogin, new TemplateDelegateP<object>(OVentes._ApresValisationAnnulation), new object[] { this.ParameCaisse, this.Control, this.CompleteEventHandler, this.listdebitAttente, msgLogin });
                        }
                    }
                    else if (this.CompleteEventHandler != null)
                    {
                        // CompleteEventHandler may be null, in which case a passing check ends
                        // without any further call.
                        this.CompleteEventHandler(Source, Error, ref ExceptionHandled);
                    }
                }
            }
        }

        private sealed partial class ch
        {
            public object[] Parametres;
            public MsgLogin msgLogin;

            public ch()
            {
            }
        }
    }
}
