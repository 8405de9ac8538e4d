/*
 * Finishes a sale once its background save completes, on the graphics thread. It prints what goes
 * with the saved debit: service receipts, cheques, deferred-payment vouchers and prepaid-card
 * tickets. It then starts the sale ticket and, when asked, the invoice, and resets entry for a new
 * debit. Each extra print runs in its own Traitment started with BeginExecute. The caller then
 * blocks for up to 60 seconds on an AutoResetEvent that the completion delegate sets. The same
 * part also queues line and total entries for the customer display, and provides the Run overloads
 * that open the sales window.
 */
using System;
using System.Collections.Generic;
using GestionBase.ClassWrite;
using Ventes;
using System.Windows.Forms;
using GestionVte.Lot.GestionPromo;
using Listes;
using logger;
using LoadResources;
using ImpressionDirect.Afficheur;
using System.Globalization;
using static LienSGBDM.SGBDM;
using quaveZa;
using RepGestionBase.Utilitaire.MessageLog;
using AvSaisie.Lieur;
using IOLicence;
using TemplateObjet;
using RepClient;
using LienSGBDM.Impressions;
using System.Threading;
using ImpressionDirect;
using Port;
using RepCommon;
using DesignProgress;
using AvControl;
using GestionVteBis.TicketService;

namespace Ventes
{
    public partial class OVentes : AvSaisie.Lieur.IOVentes
    {
        #region Traitment Proc

        /// <summary>
        /// Completion handler of the save Traitment. It expects the sale line as ContextData[0] of
        /// a ProgressTraitment, and may read a list of prepaid-card numbers from
        /// ContextReturnDatas[0]. Whatever happens, entry is unlocked at the end, except when a
        /// pending debit being edited closes the window.
        /// </summary>
        void TraitmentFt_TraitmentComplete_GraphicProc(Traitment Source, Exception Error, ref bool ExceptionHandled)
        {
            // When the save failed, every print and the new-debit setup are skipped; only the
            // unlock at the end runs.
            if (Error == null)
            {
                object _MutexEdition = new object();
                TLigVte ligvte = (TLigVte)((ProgressTraitment)Source).ContextData[0];
                // Prints only for a debit that is final and numbered; a pending debit or an empty
                // N_Debit falls to the branches below.
                if (!ligvte.DebitEnAttente && ligvte.N_Debit != "")
                {
                    // One OptionVente is built from the sale context and shared by every print
                    // below, including the ticket, cheque, voucher and card prints.
                    Port.OptionVente optionVente = new Port.OptionVente();
                    optionVente.Date_Vte = InfoVente.Date_Vte;
                    optionVente.Caisse = InfoVente.Caisse;
                    optionVente.Code_Magasin = InfoVente.Code_Magasin.ToString();
                    optionVente.NomMagasin = InfoVente.NomMagasin;
                    optionVente.VilleMagasin = InfoVente.VilleMagasin;
                    optionVente.NomSociete = InfoVente.NomSociete;
                    optionVente.NomMonnaies = InfoVente.NomMonnaies;
                    optionVente.SymboleMonnaies = InfoVente.SymboleMonetaire;
                    optionVente.No_Magasin = InfoVente.No_Magasin;
                    // With no second currency, its name and symbol are set to empty strings rather
                    // than left unset.
                    if (InfoVente.SDMonnaie != null)
                    {
                        optionVente.NomMonnaies2 = InfoVente.SDMonnaie.Nom;
                        optionVente.SymboleMonnaies2 = InfoVente.SDMonnaie.Symbole;
                    }
                    else
                    {
                        optionVente.NomMonnaies2 = "";
                        optionVente.SymboleMonnaies2 = "";
                    }
                    optionVente.Culture = LoadPack.CurrentCulture;
                    // Ticket mode is read once here and passed to the ticket Traitment as its
                    // Mode, so later changes to the window setting do not affect this print.
                    int ticket = this._FenetreVente.Ticket;

                    optionVente.Duplicata = false;
                    optionVente.SansPrix = false;
                    optionVente.Devise = null;

                    // N_Debit is known to be non-empty here, but Convert.ToInt64 still throws if
                    // it is not numeric.
                    optionVente.N_Debit = Convert.ToInt64(ligvte.N_Debit);
                    optionVente.Code_Vendeur = ligvte.Vendeur.Code_Vendeur.ToString();

                    //IMPRESSION QUITTANCE SERVICE
                    foreach (GestionBase.ClassWrite.TDetVte detvte in ligvte.DetVtes)
                    {
                        // A detail line qualifies for a service receipt only when it is not in
                        // error quarantine, has a real No_Critmod (neither empty nor the "%nil%"
                        // marker) and has a positive quantity.
                        if (detvte.Quarantaine != TypeQuarantaine.QUARANTAINE_ERREUR && detvte.No_Critmod != "" && detvte.No_Critmod != "%nil%" && detvte.QT_Vte > 0)
                        {
                            if (InfoVente.MetierTicketServiceGestionVente.IsService(Convert.ToInt64(detvte.No_Critmod)))
                            {
                                // One dialog and one print run per unit sold: a quantity of 3
                                // opens the service dialog three times, and each can be cancelled
                                // on its own.
                                for (int i = 0; i < detvte.QT_Vte; i++)
                                {
                                    ImpressionService impressionservice = new ImpressionService();
                                    impressionservice.Init(InfoVente.MetierTicketServiceGestionVente.GetMetierTicketService(Convert.ToInt64(detvte.No_Critmod)));
                                    // Modal over the sales window, so the loop only continues once
                                    // the cashier has closed the dialog.
                                    impressionservice.ShowDialog(this._FenetreVente.GetForm());
                                    if (impressionservice.DialogResult == DialogResult.OK)
                                    {
                                        String message = String.Join("\n", impressionservice.Message);
                                        DateTime? dateprevisionnel = impressionservice.DatePrevisionnel;
                                        int nombredecopy = impressionservice.NombreDeCopy;
                                        // The event starts unset; only the completion delegate
                                        // below sets it, which releases the wait after
                                        // BeginExecute.
                                        AutoResetEvent[] _autoEvents = new AutoResetEvent[] { new AutoResetEvent(false) };
                                        Traitment ticketservicetraitment = new Traitment();
                                        ticketservicetraitment.TraitmentProc += (Source2, Stats2) =>
                                        {
                                            // At least one copy is always printed: a copy count of
                                            // 0 gives Math.Max(1, 0) = 1 pass, a count of 3 gives
                                            // three passes.
                                            for (int copie = 0; copie < Math.Max(1, nombredecopy); copie++)
                                                ImpressionDirect.ParamIDirect.OptionIDirect.PortTicket.TicketService(new LienSGBDM.ContexteFrontEnd(Source2),
                                                    InfoVente.MetierTicketServiceGestionVente.GetMetierTicketService(Convert.ToInt64(detvte.No_Critmod)), ligvte, optionVente, impressionservice.Message, dateprevisionnel);
                                        };
                                        ticketservicetraitment.TraitmentComplete += delegate(Traitment Source2, Exception Error2, ref bool ExceptionHandled2)
                                        {
                                            logger.UEG_Exception uegex = Error2 as logger.UEG_Exception;
                                            // Error code 16777379 is logged and shown to no one;
                                            // any other case, including a null error, goes through
                                            // AvertissementLog. A RepException also gets a warning
                                            // box.
                                            if (uegex == null || uegex.UError.IdErr != 16777379) //Pas d'alerte si l'imprimante n'a pas été trouvée
                                            {
                                                LienSGBDM.UI.Outil.Issue.AvertissementLog(Error2, uegex != null ? uegex.UError.ErrorDescription : null);
                                                if (Error2 is RepGestionBase.RepException)
                                                {
                                                    MessageBox.Show(LoadPack.Translate("Rechargement du ticket de service en tâche de fond, veuillez contacter votre administrateur si le problème persiste."), LoadPack.Translate("Warning Service"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                                }
                                            }
                                            // Set unconditionally so the WaitAll below returns as
                                            // soon as the print finishes, whether it succeeded or
                                            // failed.
                                            _autoEvents[0].Set();
                                        };
                                        ticketservicetraitment.BeginExecute(this._FenetreVente.GetForm(), new object[0]);
                                        // Waits at most 60000 ms; on timeout WaitAll returns
                                        // false, which is ignored, and the loop moves on while the
                                        // print may still be running.
                                        WaitHandle.WaitAll(_autoEvents, 60000, true);
                                    }
                                }
                            }
                        }
                    }// Fin foreach (TDetVte detvte in ligvte.DetVtes)

                    //Impression Ticket qui ne seront pas imprimés via le grec
                    foreach (TModReg modreg in ligvte.ModRegs)
                    {
                        // Payments flagged with an error quarantine get neither a cheque nor a
                        // voucher.
                        if (modreg.Quarantaine != TypeQuarantaine.QUARANTAINE_ERREUR)
                        {
                            // This branch runs only for cheque payments (the payment type is the
                            // masked type code, not a single bit); the cheque is printed only if a
                            // cheque port is configured.
                            if ((modreg.Reglement.ComportementReglement & ComportementReglement.MasqueType) == ComportementReglement.CHEQUE && ImpressionDirect.ParamIDirect.OptionIDirect.PortCheque.IsParametrage)
                            {
                                // Clone gives a writable copy of the current culture's number
                                // format, so the sale's currency symbol and the configured decimal
                                // count apply to this message only.
                                NumberFormatInfo Comp_NumberFormat = (NumberFormatInfo)LoadResources.LoadPack.CurrentCulture.NumberFormat.Clone();
                                Comp_NumberFormat.CurrencySymbol = InfoVente.SymboleMonetaire;
                                Comp_NumberFormat.CurrencyDecimalDigits = Parametre.CurrentUser.Params.Comportement.TailleDecimal;

                                // The amount is shown with the {0:c} currency format built above,
                                // using the sale's currency symbol and TailleDecimal digits.
                                string messageImpression = LoadResources.LoadPack.StringFormat(Comp_NumberFormat, "Le chèque d'un montant de {0:c} va être imprimé.\nCliquer sur Ok pour continuer.", modreg.Rg);

                                // Cancel skips the cheque print entirely; nothing is retried
                                // later.
                                if (MessageBox.Show(Source.GraphicsInvokeControl.FindForm(), messageImpression, LoadPack.Translate("Demande d'impression"),
                                    MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.OK)
                                {
                                    // Each payment gets its own event, so waits for different
                                    // prints never share a signal.
                                    var autoEvents1 = new[] { new AutoResetEvent(false) };
                                    Port.OptionCheque optionCheque = new Port.OptionCheque();
                                    optionCheque.Date = optionVente.Date_Vte;
                                    optionCheque.Montant = modreg.Rg;
                                    optionCheque.OrdreCheque = this.InfoVente.OrdreCheque;
                                    optionCheque.Ville = optionVente.VilleMagasin;

                                    Traitment chequetraitment = new Traitment();
                                    chequetraitment.TraitmentProc += (Source2, Stats2) => ImpressionDirect.ParamIDirect.OptionIDirect.PortCheque.PrintCheque(new LienSGBDM.ContexteFrontEnd(Source2), optionCheque);
                                    chequetraitment.TraitmentComplete += delegate(Traitment Source2, Exception Error2, ref bool ExceptionHandled2)
                                    {
                                        if (Error2 != null)
                                        {
                                            logger.UEG_Exception uegex = Error2 as logger.UEG_Exception;
                                            // Cheque errors use a different silent code, 16777378,
                                            // and are logged only when an error actually occurred.
                                            if (uegex == null || uegex.UError.IdErr != 16777378) //Pas d'alerte si l'imprimante n'a pas été trouvée
                                            {
                                                LienSGBDM.UI.Outil.Issue.AvertissementLog(Error2, uegex != null ? uegex.UError.ErrorDescription : null);
                                            }
                                        }
                                        // Signalled even on error so the 60-second wait is cut
                                        // short.
                                        autoEvents1[0].Set();
                                    };
                                    chequetraitment.BeginExecute(this._FenetreVente.GetForm(), new object[0]);
                                    WaitHandle.WaitAll(autoEvents1, 60000, true);
                                }
                            }
                            // Unlike the cheque test above, this checks a single flag bit, so the
                            // voucher can be offered for any payment type that carries
                            // ACOMPTECLIENT, provided a ticket port is configured.
                            if ((modreg.Reglement.ComportementReglement & ComportementReglement.ACOMPTECLIENT) == ComportementReglement.ACOMPTECLIENT &&
                                ImpressionDirect.ParamIDirect.OptionIDirect.PortTicket.IsParametrage
                                )
                            {
                                NumberFormatInfo Comp_NumberFormat = (NumberFormatInfo)LoadResources.LoadPack.CurrentCulture.NumberFormat.Clone();
                                Comp_NumberFormat.CurrencySymbol = InfoVente.SymboleMonetaire;
                                Comp_NumberFormat.CurrencyDecimalDigits = Parametre.CurrentUser.Params.Comportement.TailleDecimal;

                                if (MessageBox.Show(Source.GraphicsInvokeControl.FindForm(), LoadResources.LoadPack.StringFormat(Comp_NumberFormat, "Voulez-vous imprimer un bon pour le règlement différé de {0:c}?", modreg.Rg),
                                    LoadPack.Translate("Demande d'impression"),
                                    MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) ==DialogResult.Yes)
                                {
                                    var autoEvents2 = new[] { new AutoResetEvent(false) };
                                    Traitment acompteatraitment = new Traitment();
                                    // The voucher is printed with the payment, the shared sale
                                    // options and the customer card of the sale line.
                                    acompteatraitment.TraitmentProc += (Source2, Stats2) => ImpressionDirect.ParamIDirect.OptionIDirect.PortTicket.PrintBonCD(new LienSGBDM.ContexteFrontEnd(Source2), modreg, optionVente, ligvte.Carte);
                                    acompteatraitment.TraitmentComplete += delegate(Traitment Source2, Exception Error2, ref bool ExceptionHandled2)
                                    {
                                        if (Error2 != null)
                                        {
                                            // Every voucher error is logged; there is no silent
                                            // error code here.
                                            LienSGBDM.UI.Outil.Issue.AvertissementLog(Error2);
                                        }
                                        autoEvents2[0].Set();
                                    };
                                    acompteatraitment.BeginExecute(this._FenetreVente.GetForm(), new object[0]);
                                    WaitHandle.WaitAll(autoEvents2, 60000, true);
                                }
                            }
                        }
                    }

                    // Card numbers come from the save's returned data; if that data or its first
                    // entry is missing, or is not a List<string>, no prepaid-card ticket is
                    // offered.
                    List<string> listecarte = null;
                    if ((object[])Source.ContextReturnDatas != null)
                        listecarte = ((object[])Source.ContextReturnDatas)[0] as List<string>;

                    if (listecarte != null)
                    {
                        // Removes each number that also appears as a payment's No_CP_Carte. For
                        // example, [A, B] with a payment on card A leaves [B]. Remove drops one
                        // occurrence per matching payment.
                        foreach (TModReg modreg in ligvte.ModRegs)
                        {
                            // On retire les cartes qui sont déjà tranférée
                            if (listecarte.IndexOf(modreg.No_CP_Carte) >= 0)
                                listecarte.Remove(modreg.No_CP_Carte);
                        }
                    }

                    // The ticket Traitment is started but never awaited, so the card and invoice
                    // steps below run while the ticket may still be printing.
                    Traitment Traitment2 = new Traitment();
                    // Ticket (et duplicata en mode 3) sauf en facture, puis tiroir si l'option le demande.
                    Traitment2.TraitmentProc += (Source2, Stats2) =>
                    {
                        // Context order set by BeginExecute below: sale line, sale options, ticket
                        // mode.
                        object[] Donnees = Source2.ContextDatas;
                        TLigVte LigVteTicket = (TLigVte)Donnees[0];
                        Port.OptionVente OptionTicket = (Port.OptionVente)Donnees[1];
                        int Mode = (int)Donnees[2];
                        LienSGBDM.ContexteFrontEnd Contexte = new LienSGBDM.ContexteFrontEnd(Source2);
                        // Modes 1, 3 and 4 print the ticket. Mode 2 prints it only when the window
                        // cannot produce an invoice, so the invoice replaces it. Any other mode
                        // prints no ticket.
                        if (Mode == 1 || Mode == 3 || Mode == 4 || (Mode == 2 && !this._FenetreVente.CanFacture))
                            ImpressionDirect.ParamIDirect.OptionIDirect.PortTicket.PrintTicket(Contexte, LigVteTicket, OptionTicket);
                        if (Mode == 3)
                        {
                            // OptionTicket is the same OptionVente instance passed in the context,
                            // so the Duplicata flag stays set on it after this print.
                            OptionTicket.Duplicata = true;
                            ImpressionDirect.ParamIDirect.OptionIDirect.PortTicket.PrintTicket(Contexte, LigVteTicket, OptionTicket);
                        }
                        // The cash drawer opens on this option alone, whatever the ticket mode.
                        if (InfoVente.OptionsVente.OpenTiroir)
                            ImpressionDirect.ParamIDirect.OptionIDirect.PortTiroir.OpenTiroir(Contexte);
                    };
                    Traitment2.TraitmentComplete += delegate (Traitment Source2, Exception Error2, ref bool ExceptionHandled2)
                    {
                        if (Error2 != null)
                        {
                            LienSGBDM.UI.Outil.Issue.AvertissementLog(Error2);
                        }
                    };
                    // Passes ticket mode as an int, as Donnees[2] is unboxed with (int).
                    Traitment2.BeginExecute(this._FenetreVente.GetForm(), new object[] { ligvte, optionVente, ticket });

                    // Card tickets are offered only if at least one card remains after the removal
                    // above and the EditeTicketCP_Carte option is on.
                    if (listecarte != null && listecarte.Count > 0 && ImpressionDirect.ParamIDirect.OptionIDirect.EditeTicketCP_Carte)
                    {
                        NumberFormatInfo Comp_NumberFormat = (NumberFormatInfo)LoadResources.LoadPack.CurrentCulture.NumberFormat.Clone();
                        Comp_NumberFormat.CurrencySymbol = InfoVente.SymboleMonetaire;
                        Comp_NumberFormat.CurrencyDecimalDigits = Parametre.CurrentUser.Params.Comportement.TailleDecimal;

                        // StringFormat is called with no argument, so the question carries no
                        // amount.
                        if (MessageBox.Show(Source.GraphicsInvokeControl.FindForm(), LoadResources.LoadPack.StringFormat(Comp_NumberFormat, "Voulez-vous imprimer le ticket de carte prépayée?"),
                            LoadPack.Translate("Demande d'impression"),
                            MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
                        {
                            AutoResetEvent[] autoEvents2 = new[] { new AutoResetEvent(false) };

                            Traitment cpcartetraitment = new Traitment();
                            cpcartetraitment.TraitmentProc += (Source2, Stats2) =>
                            {
                                LienSGBDM.ContexteFrontEnd Contexte = new LienSGBDM.ContexteFrontEnd(Source2);
                                foreach (string No_CP_Carte in listecarte)
                                {
                                    TCP_Carte Carte = null;
                                    // Each card is read through its own SQLDirectReader; Carte
                                    // stays null when the raw handler never runs.
                                    RepGestionSQL.SQLDirectReader Lecture = new RepGestionSQL.SQLDirectReader(LienSGBDM.SGBDM.ListeConnexions);
                                    Lecture.RawTraitement += Reader => Carte = TCP_Carte.CreateCP_Carte(No_CP_Carte, Reader);
                                    Lecture.Execute(Source2);
                                    // Cards that were not found or did not read correctly are
                                    // skipped without a message.
                                    if (Carte != null && Carte.ReadOk())
                                        ImpressionDirect.ParamIDirect.OptionIDirect.PortTicket.TicketCartePrePayer(Contexte, Carte, ligvte, optionVente);
                                }
                            };
                            // Errors from card printing are not logged; the delegate only releases
                            // the wait.
                            cpcartetraitment.TraitmentComplete += delegate (Traitment Source2, Exception Error2, ref bool ExceptionHandled2)
                            {
                                autoEvents2[0].Set();
                            };
                            cpcartetraitment.BeginExecute(this._FenetreVente.GetForm(), new object[0]);

                            WaitHandle.WaitAll(autoEvents2, 60000, true);
                        }
                    }

                    // The invoice path runs only in ticket mode 2 with invoicing allowed, the
                    // exact case where PrintTicket above was skipped.
                    if (this._FenetreVente.Ticket == 2 && this._FenetreVente.CanFacture)
                    {
                            // Facture du débit (numéro créé ou repris) rendue par ses éditions, comme l'écran NF525 ;
                            // l'éditeur d'un autre produit (AvFormsEditors, ReportReturner) n'existe pas ici.
                            VReporter.LoadPrintEnvAndLaunch(this._FenetreVente.GetForm(), (ctx) =>
                            {
                                // Gets the invoice number for the debit, creating it if needed; a
                                // null number ends the callback with nothing to print.
                                string NoFacture = norteRo.Metier.Mouvement.MetierFacture.CreateOrReturnNoFacture(ctx, ligvte.No_Interne, true, null, null, null, null, null, null, null, null, null);
                                if (NoFacture == null) return null;
                                CustomReports.CustomReport[] Factures = norteRo.Metier.Mouvement.MetierFacture.GetFacturesReports(ctx, new string[] { NoFacture }, null);
                                // No reports, or an empty array, also gives null. Otherwise every
                                // report is rendered into one formatter, which is returned for
                                // printing.
                                if (Factures == null || Factures.Length == 0) return null;
                                CustomReports.CustomReportFormater Formater = new CustomReports.CustomReportFormater();
                                foreach (CustomReports.CustomReport Facture in Factures)
                                    Facture.RenderInto(ctx, Formater);
                                return Formater;
                            },
                                null, e =>
                                {
                                    logger.UEG_Exception uex = e as logger.UEG_Exception;
                                    // Error 16777378 gets an explanatory box and true is returned
                                    // to LoadPrintEnvAndLaunch. Every other error returns false.
                                    if (uex != null && uex.UError.IdErr == 16777378)
                                    {
                                        MessageBox.Show(this._FenetreVente.GetForm(), LoadPack.Translate("Impossible de générer une facture pour une vente sans article !"), LoadPack.Translate("Erreur"));
                                        return true;
                                    }
                                    return false;
                                });
                    }

                }
                else if (this.EnModif && ligvte.DebitEnAttente)
                {
                    // On a affiché un ticket pour impression en tête, dans le doute
                    // on efface le debit encours
                    _DebitEncours = null;
                    // Clears what the customer display has queued so it does not replay the whole
                    // history.
                    if (ImpressionDirect.Afficheur.GestionAfficheur.AfficheurEnCours.QueueVente.Count > 0) //RAZ Afficheur pour éviter affichage de tout l'historique
                    {
                        ImpressionDirect.Afficheur.GestionAfficheur.AfficheurEnCours.QueueVente.Clear();
                    }
                    ((Promo)_Promo).SetDebit(_DebitEncours);
                    // Closes the sales window and returns, skipping both InitNewDebit and the
                    // final unlock below.
                    _FenetreVente.GetForm().Close();
                    return;
                }
                // Initialisation d'un nouveau débit
                InitNewDebit("");
            }
            // Runs after success and after a failed save alike, but not after the close-and-return
            // branch above.
            _VerrouSaisie(false);
        }

        /// <summary>
        /// Queues one sale line on the customer display (quantity, unit price, line total, text),
        /// then queues the updated total. It does nothing when no display port is configured.
        /// </summary>
        void _AddAfficheur(TDetVte DetVte)
        {
            if (_IsAfficheur())
            {
                ImpressionDirect.Afficheur.GestionAfficheur.AfficheurEnCours.ModeVente = true;
                DonneeVente DV = new DonneeVente();
                DV.Qte = DetVte.QT_Vte;
                DV.Symbole = InfoVente.SymboleMonetaire;
                DV.Prix = DetVte.PV;
                DV.PrixTotal = DetVte.PVT;
                DV.Text = _FormatDescriptif(DetVte, false);
                ImpressionDirect.Afficheur.GestionAfficheur.AfficheurEnCours.QueueVente.Enqueue(DV);
                _AddTotal();
            }
        }
        /// <summary>
        /// Queues a total entry, but only if a display is configured and TotalDetVte is not zero.
        /// </summary>
        void _AddTotal()
        {
            if (_IsAfficheur() && TotalDetVte != 0)
            {
                ImpressionDirect.Afficheur.GestionAfficheur.AfficheurEnCours.ModeVente = true;
                DonneeVente DV = new DonneeVente();
                DV.Total = true;
                DV.Symbole = InfoVente.SymboleMonetaire;
                decimal _Remise = 0;
                if (_DebitEncours != null)
                {
                    // The remise is looked up in the current debit's payments. The flag passed is
                    // true only when RbRemise is set and its activation date is on or before the
                    // sale date.
                    _Remise = _DebitEncours.ModRegs.RechercherRemise(Parametre.CurrentUser.Params.Comportement.RbRemise
                                            && Parametre.CurrentUser.Params.Comportement.DateDActivation.Date <= InfoVente.Date_Vte.Date); //Valide Remise absolue
                }
                // Example: TotalDetVte 50 with a remise of 5 shows 45; without a current debit the
                // remise stays 0.
                DV.PrixTotal = TotalDetVte - _Remise;

                // Remaining amount due, with no remise deducted: TotalDetVte 50 and TotalReg 20
                // give 30.
                DV.RestTotal = (this.TotalDetVte - this.TotalReg);

                DV.Text = LoadPack.Translate("Total du debit");
                ImpressionDirect.Afficheur.GestionAfficheur.AfficheurEnCours.QueueVente.Enqueue(DV);
            }
        }
        /// <summary>
        /// Reports whether a customer display port is configured with a type other than Aucun. It
        /// also clears the display queue once it holds more than 10 entries, even when no display
        /// is configured.
        /// </summary>
        bool _IsAfficheur()
        {
            if (ImpressionDirect.Afficheur.GestionAfficheur.AfficheurEnCours.QueueVente.Count > 10)
            {
                ImpressionDirect.Afficheur.GestionAfficheur.AfficheurEnCours.QueueVente.Clear();
            }
            return ImpressionDirect.ParamIDirect.OptionIDirect.PortAfficheur != null && ImpressionDirect.ParamIDirect.OptionIDirect.PortAfficheur.TypeDePort != TypeDePort.Aucun;
        }

        #endregion

        /// <summary>
        /// Envoi la fenetre de vente en saisie
        /// </summary>
        /// <param name="Owner"></param>
        /// <param name="DateVte"></param>
        /// <param name="Code_Magasin"></param>
        /// <param name="No_Magasin"></param>
        /// <param name="Caisse"></param>
        public void Run(string No_EntVte, Form Owner, DateTime DateVte, int Code_Magasin, string No_Magasin, int Caisse)
        {
            // Opens the window with no list to refresh and no sale line, which leaves _No_LigVte
            // unchanged.
            Run(No_EntVte, Owner, DateVte, Code_Magasin, No_Magasin, Caisse, null, null);
        }
        // Même chose mais avec passage du paramètre Liste pour l'actualiser à la fin
        public void Run(string No_EntVte, Form Owner, DateTime DateVte, int Code_Magasin, string No_Magasin, int Caisse, ListeAvecBouton Liste)
        {
            // No sale line is given, so _No_LigVte is left unchanged.
            Run(No_EntVte, Owner, DateVte, Code_Magasin, No_Magasin, Caisse, Liste, null);
        }

        public void PluginRun(string No_EntVte, Form Owner, DateTime DateVte, int Code_Magasin, string No_Magasin, int Caisse, ListeAvecBouton Liste, string No_LigVte)
        {
            // Sets the window type to load to the modification plugin before the shared Run reads
            // _PluginVente.
            PluginVente = "Ventes.ModificationVte, Ventes";
            Run(No_EntVte, Owner, DateVte, Code_Magasin, No_Magasin, Caisse, Liste, No_LigVte);
        }

        /// <summary>
        /// Entry point of the overloads. It records the sale context, loads the window type by name
        /// and, for a list-driven call on another date, till or shop, asks for confirmation and
        /// authorization before entry. Otherwise it goes straight to _Run.
        /// </summary>
        public void Run(string No_EntVte, Form Owner, DateTime DateVte, int Code_Magasin, string No_Magasin, int Caisse, ListeAvecBouton Liste, string No_LigVte)
        {
            InfoVente.No_EntVte = No_EntVte;
            // A null No_LigVte keeps the previously stored line number.
            if (No_LigVte != null) _No_LigVte = No_LigVte;
            // Each run works on a clone of the global sale options, so changes made during the
            // sale stay out of the shared ParamVente.
            InfoVente.OptionsVente = quaveZa.ParamVente.OptionVente.Clone() as ParamVente;

            _Owner = Owner;
            _ListeParent = Liste;

            try
            {
                // A type name that resolves to nothing makes CreateInstance throw, which is
                // wrapped below. A type that is not an IVentes yields null without an exception.
                _FenetreVente = Activator.CreateInstance(Type.GetType(_PluginVente)) as IVentes;
            }
            catch (Exception ex)
            {
                // Any failure to create the window is rethrown as a UEG_Exception with code
                // 16777253, keeping the original exception.
                throw (new UEG_Exception(ex, 16777253));//Impossible de lancer la fenettre de ventes
            }
            // Si date differente ou caisse differente ou magasin different => demande utilisateur
            if (Liste != null && (DateVte.Date.Date != DateTime.Now.Date || Caisse != Replicateur.CurrentToken.CodeCaisse || Replicateur.CurrentService.NoMagasin != No_Magasin))
            {
                // The check applies only when opening a whole sales day (a non-empty No_EntVte
                // with no line number); a specific sale line opens without prompting.
                if (No_LigVte == null && No_EntVte != "")
                {
                    // A till profile can never edit another shop's day; the call ends here with a
                    // hand-icon message.
                    if (Replicateur.CurrentUser.ProfilToken == TokenKind.CAISSE && Replicateur.CurrentService.NoMagasin != No_Magasin)
                    {
                        MessageBox.Show(Owner, LoadPack.Translate("Un poste caisse ne peut pas modifier une journée de ventes d'un autre magasin"),
                            LoadPack.Translate("Attention"), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        return;
                    }
                    // The default button is the second one, No, so pressing Enter cancels the
                    // opening.
                    if (MessageBox.Show(Owner, LoadPack.Translate("Le magasin, la caisse ou la date de la journée de ventes ne correspond pas au poste ou à la date d'aujourd'hui.\nVoulez-vous continuer?"),
                         LoadPack.Translate("Attention"), MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                        return;

                    // Demande le mot de passe si temporisé
                    _MsgJournee = new MsgLogin();
                    // The login message carries the day's date, shop code and till for the
                    // authorization step.
                    _MsgJournee.Nofication = true;
                    _MsgJournee.Date = DateVte;
                    _MsgJournee.CodeMagasin = Code_Magasin;
                    _MsgJournee.Caisse = Caisse;
                    // Requires manager or supervisor rights; this method returns right away and
                    // does not call _Run itself, so any continuation goes through
                    // _Vente_ApresParentReactive.
                    VBVerrou.Autorisation(CSTRights.GERANT, CSTRights.RESPONSABLE, _Owner, _MsgJournee, _Vente_ApresParentReactive);
                    return;
                }
            }
            // Reached without any prompt when no list was given, when date, till and shop all
            // match, or when a sale line number was provided.
            _Run();
        }
    }
}
