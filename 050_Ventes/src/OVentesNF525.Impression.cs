using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;


using AvSaisie;
using AvSaisie.Lieur;
using Listes;
using ImpressionDirect;
using RepCommon;
using RepGestionBase;
using RepGestionSQL;
using TemplateObjet;
using AvForm;
using GestionBase;
using GestionBase.ClassWrite;
using GestionVte;
using GestionVteBis;
using norteRo;
using norteRo.Metier.Mouvement;
using norteRo.Metier.Vente;
using torbeZo;
using evroBex;
using sydaZo.GestionCdes;
using ProtConcert;
using DesignProgress;

using VReport;
using VReport.Formaters;
using CustomReports;
using ManagedReports.Elements;
using LienSGBDM;
using Impressions = LienSGBDM.Impressions;
using TypeCommande = RepCommon.TypeCdeClient;
using TypeReglementValues = RepCommon.ComportementReglement;

namespace Ventes
{
    /// <summary>
    /// Description résumée de OVente.
    /// </summary>
    public partial class OVentesNF525 : IOVentesNF525
    {		   
        void IOVente.Print()
        {
            MetierDebit metierdebit = (MetierDebit)_MetierDebit;
            Impressions.VReporter.LaunchHandler vh = null;
            Traitment t = new Traitment((Traitment traitment) =>
            {
                // Local lock object shared by every print action queued below, so service tickets,
                // cheques, vouchers, the drawer and the cash roll never print at the same time on
                // the shared ports.
                object _MutexEdition = new object();
                int ticket = _FenetreVente.Ticket;			          

                //Ticket service
                foreach (MetierDebit.DetVte l in metierdebit.GetDetVtes())
                {
                    if (l.IsService())
                    {
                        MetierTicketService metierticketservice = l.GetMetierTicketService();
                        // One dialog and print run for each unit sold: a quantity of 3 asks three
                        // times. A quantity of zero or less prints nothing.
                        for (int i = 0; i < l.QT_Vte; i++)
                        {
                            GestionVteBis.TicketService.ImpressionService impressionservice = new global::GestionVteBis.TicketService.ImpressionService();
                            impressionservice.Init(metierticketservice);
                            impressionservice.ShowDialog(_FenetreVente.GetForm());
                            if (impressionservice.DialogResult == DialogResult.OK)
                            {
                                string[] message = impressionservice.Message;
                                DateTime? dateprevisionnel = impressionservice.DatePrevisionnel;
                                int nombredecopy = impressionservice.NombreDeCopy;

                                // A fresh event for each confirmed dialog, so a signal from an
                                // earlier copy can never release this wait.
                                AutoResetEvent[] autoEvents = { new AutoResetEvent(false) };
                                SGBDM.Action(_FenetreVente.GetForm(), delegate (ContexteFrontEnd c)
                                {
                                    lock (_MutexEdition)
                                    {
                                        // Signalled inside the lock before printing, so the
                                        // waiting loop can go on as soon as this action owns the
                                        // printer lock.
                                        autoEvents[0].Set();
                                        // Prints nombredecopy copies, then one more when a
                                        // duplicate is asked for. For example, 2 copies plus a
                                        // duplicate gives 3 prints. Zero copies prints only the
                                        // duplicate, if any.
                                        for (int j = 1; j <= nombredecopy; j++)
                                        {
                                            ParamIDirect.OptionIDirect.PortTicket.TicketService(c, metierticketservice, metierdebit, message, dateprevisionnel);
                                        }
                                        if (impressionservice.GetDuplicata())
                                        {
                                            ParamIDirect.OptionIDirect.PortTicket.TicketService(c, metierticketservice, metierdebit, message, dateprevisionnel);
                                        }
                                    }
                                });
                                // Waits only until the queued print action has taken the edition
                                // lock and signalled, not until printing ends; the 60 s timeout
                                // stops a stuck action from blocking the loop forever. This keeps
                                // each ticket's copies in the order they were queued.
                                WaitHandle.WaitAll(autoEvents, 60000, true);
                            }
                        }
                    }
                }

                foreach (MetierDebit.ModReg modreg in metierdebit.GetModRegs())
                {
                    // Impression des chèques
                    if (modreg.TypeReglement == TypeReglementValues.CHEQUE)
                    {
                        // Cheques are printed only when a cheque port is configured; otherwise
                        // nothing is asked or printed.
                        if (ParamIDirect.OptionIDirect.PortCheque.IsParametrage)
                        {
                            System.Globalization.NumberFormatInfo nfi = _MetierJourneeVente.GetNumberFormatInfo();
                            if (MessageBox.Show(_FenetreVente.GetForm(),
                                LoadResources.LoadPack.StringFormat(nfi, "Le chèque d'un montant de {0:c} va être imprimé.\nCliquer sur Ok pour continuer.", modreg.Rg),
                                LoadResources.LoadPack.Translate("Demande d'impression"), MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.OK)
                            {
                                AutoResetEvent[] autoEvents = { new AutoResetEvent(false) };
                                Port.OptionCheque optionCheque = new global::Port.OptionCheque();
                                optionCheque.Date = _MetierJourneeVente.GetEntVteDateVte();
                                optionCheque.Montant = modreg.Rg;
                                optionCheque.OrdreCheque = _MetierJourneeVente.GetOrdreCheque();
                                optionCheque.Ville = _MetierJourneeVente.GetVilleMagasin();
                                SGBDM.Action(_FenetreVente.GetForm(), delegate (ContexteFrontEnd c)
                                {
                                    lock (_MutexEdition)
                                    {
                                        autoEvents[0].Set();
                                        ParamIDirect.OptionIDirect.PortCheque.PrintCheque(c, optionCheque);
                                    }
                                });
                                // Same handshake as for service tickets: it waits up to 60 s for
                                // the action to take the lock, so a cheque is queued before the
                                // next payment is handled.
                                WaitHandle.WaitAll(autoEvents, 60000, true);
                            }
                        }
                    }

                    // Impression du bon
                    if ((modreg.ComportementReglement & ComportementReglement.BON_A_ENCAISSER) == ComportementReglement.BON_A_ENCAISSER)
                    {
                        if (ParamIDirect.OptionIDirect.PortTicket.IsParametrage)
                        {
                            System.Globalization.NumberFormatInfo nfi = _MetierJourneeVente.GetNumberFormatInfo();
                            if (MessageBox.Show(_FenetreVente.GetForm(), LoadResources.LoadPack.StringFormat(nfi, "Voulez-vous imprimer un bon pour le règlement différé de {0:c}?", modreg.Rg),
                                LoadResources.LoadPack.Translate("Demande d'impression"), MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
                            {
                                // A separate event from the cheque one, because one payment can go
                                // through both blocks in the same pass.
                                AutoResetEvent[] autoEvents2 = { new AutoResetEvent(false) };
                                SGBDM.Action(_FenetreVente.GetForm(), delegate (ContexteFrontEnd c)
                                {
                                    lock (_MutexEdition)
                                    {
                                        autoEvents2[0].Set();
                                        ParamIDirect.OptionIDirect.PortTicket.PrintBonCD(c, modreg);
                                    }
                                });
                                WaitHandle.WaitAll(autoEvents2, 60000, true);
                            }
                        }
                    }
                }

                // Ticket NF525	
                SGBDM.Action(_FenetreVente.GetForm(), delegate (ContexteFrontEnd c)
                {
                    if (metierdebit.IsOpenTiroir())
                    {
                        lock (_MutexEdition)
                        {
                            ParamIDirect.OptionIDirect.PortTiroir.OpenTiroir(c);
                        }
                    }

                    // Ticket modes 1, 3 and 4 always print the standard ticket. Mode 2 prints it
                    // only when no invoice can be made, because otherwise the invoice below takes
                    // its place.
                    if (ticket == 1 || ticket == 3 || ticket == 4 || (ticket == 2 && !_FenetreVente.CanFacture))
                    {
                        lock (_MutexEdition)
                        {
                            ParamIDirect.OptionIDirect.PortTicket.PrintTicket(c, metierdebit, false);
                        }
                        foreach (MetierDebit.DetVte l in metierdebit.GetDetVtes())
                        {
                            // A message is printed only for defective lines whose message is not
                            // empty.
                            if ((l.Defectueux) && (l.MessageDefectueux != ""))
                            {
                                lock (_MutexEdition)
                                {
                                    ParamIDirect.OptionIDirect.PortTicket.MessageDefectueur(c, l.MessageDefectueux, l.Code);
                                }
                            }
                        }

                        bool carte = ParamIDirect.OptionIDirect.EltronCarte;
                    }
                    // Modes 3 and 4 print a second ticket; the last argument is true only for mode
                    // 3.
                    if (ticket == 3 || ticket == 4)
                    {
                        ParamIDirect.OptionIDirect.PortTicket.PrintTicket(c, metierdebit, ticket == 3);
                    }
                    // Bande caisse                
                    lock (_MutexEdition)
                    {
                        ParamIDirect.OptionIDirect.PortBand.PrintBandeCaisse(c, metierdebit);
                    }
                });

                // Facture (Env. uni)
                if (_FenetreVente.Ticket == 2 && _FenetreVente.CanFacture)
                {
                    vh = delegate (ContexteMetier ctx) {
                        // Creates the invoice number for this sale line, or returns the existing
                        // one. Null means there is no invoice to render, and the handler then
                        // returns null.
                        String c = MetierFacture.CreateOrReturnNoFacture(ctx, metierdebit.GetLigVteNoLigVte().Value.ToString(), true, null, null, null, null, null, null, null, null, null);
                        if (c != null)
                        {
                            ManagedReports.Elements.EMElementLibrary libFactures = null;                            
                            CustomReport[] reps = MetierFacture.GetFacturesReports(ctx, new string[] { c }, libFactures);
                            // Every report is rendered into one formatter, so all invoice pages
                            // come out as a single print job.
                            if (reps != null && reps.Length > 0)
                            {
                                CustomReportFormater formater = new CustomReportFormater();
                                foreach (CustomReport r in reps)
                                {
                                    r.RenderInto(ctx, formater);
                                }
                                return formater;
                            }
                        }
                        return null;
                    };
                    Impressions.VReporter.LoadPrintEnvAndLaunch(_FenetreVente.GetForm(), vh, null, errorHandling);
                }
                // The sale is reset only after every print has been queued, so the closures above
                // still hold the finished debit.
                InitNewDebit();
                AfficheDebit();
            });
            t.ShowProgression = false;            
            t.Execute(_FenetreVente.GetForm());
        }   

#if NF525_ONEDIT // seconde version, non branchée, de ListDetvte_ValideEdit / ListReglement_ValideEdit (OVentesNF525.DetailVente, OVentesNF525.ReglementEtRaccourcis) : hors compilation
        /// <summary>
        /// Fills the editor with the current value when a cell is opened, then sets the handler
        /// that applies the new value once the edit is confirmed.
        /// </summary>
        public void DetailVte_OnEdit(object sender, EventArgsEdit e)
        {                        
            BDetailVente liste = (BDetailVente)e.Liste;
            BColumnHeader colonne = (BColumnHeader)liste.Columns[e.PosIndex];

            MetierDebit.DetVte detvte = (MetierDebit.DetVte)liste.GetReference(e.Index);
            switch (e.PosIndex)
            {
                case (int)BDetailVente.IDS.PU:
                    {
                        liste.ControlSaisies[colonne.TypeSaisie].Donnee = detvte.PV;
                        _FenetreVente.ListDetvte.Invalidate();
                        break;
                    }
                case (int)BDetailVente.IDS.PT:
                    {
                        // The total-price editor starts from unit price times quantity, not from
                        // the stored PVT.
                        liste.ControlSaisies[colonne.TypeSaisie].Donnee = detvte.PV * detvte.QT_Vte;
                        _FenetreVente.ListDetvte.Invalidate();
                        break;
                    }
            }

            e.BrowseAction = delegate (object uncontrol, myEventArgsEdit ee, ref bool handled)
            {
                if (ee.TypeEdit == ActionEdit.AFTER_CONFIRM)
                {
                    // The confirmed editor value is turned back into text, then parsed for the
                    // edited column. A parse failure lands in the catch below and leaves the line
                    // unchanged.
                    ee.Text = Convert.ToString(liste.ControlSaisies[colonne.TypeSaisie].Donnee);

                    try
                    {
                        switch (e.PosIndex)
                        {
                            case (int)BDetailVente.IDS.Qte:
                                {
                                    int qte = Convert.ToInt32(ee.Text);
                                    if (qte != detvte.QT_Vte)
                                    {                                        
                                        // On a deposit order, a line tied to a customer order
                                        // cannot go past the pieces left in reserve.
                                        if (((MetierDebit)_MetierDebit).IsCommandeAcompte() && detvte.NoDetEntCdeCli != null)
                                        {
                                            // With no discount ticket, only the increase is
                                            // checked. For example, QT 2, 1 left: going to 3 is
                                            // allowed and going to 4 is refused.
                                            if (!_MetierDebit.GetTicketRistourne().IsPresent &&
                                                qte > detvte.QT_Vte &&
                                                detvte.Qte_Restante < qte - detvte.QT_Vte)
                                            {
                                                LoadResources.LoadPack.ShowWarningMessage("Vous ne pouvez pas vendre cet article car les pièces en réserve sont atteintes");
                                                AfficheDetail(_FenetreVente.ListDetvte, e.Ligne, _FenetreVente.ListDetvte.Qte);
                                                _FenetreVente.ListDetvte.SelectCell(e.Index, BDetailVente.IDS.Qte);
                                                return;
                                            }
                                            else
                                            {
                                                // With a discount ticket, the full new quantity is
                                                // checked against the remaining stock plus the
                                                // current quantity. Quantity decreases are never
                                                // blocked.
                                                if (_MetierDebit.GetTicketRistourne().IsPresent &&
                                                    qte > detvte.QT_Vte &&
                                                    detvte.Qte_Restante + detvte.QT_Vte < qte)
                                                {
                                                    LoadResources.LoadPack.ShowWarningMessage("Vous ne pouvez pas vendre cet article car les pièces en réserve sont atteintes");
                                                    AfficheDetail(_FenetreVente.ListDetvte, e.Ligne, _FenetreVente.ListDetvte.Qte);
                                                    _FenetreVente.ListDetvte.SelectCell(e.Index, BDetailVente.IDS.Qte);
                                                    return;
                                                }
                                            }
                                        }

                                        // Quantities above 9999 are refused; the cell is redrawn
                                        // with its old value and selected again.
                                        if (qte > 9999)
                                        {
                                            LoadResources.LoadPack.ShowWarningMessage("La quantité maximum par ligne est de 9999");
                                            AfficheDetail(_FenetreVente.ListDetvte, e.Ligne, _FenetreVente.ListDetvte.Qte);
                                            _FenetreVente.ListDetvte.SelectCell(e.Index, BDetailVente.IDS.Qte);
                                            return;
                                        }                                      
                                        detvte.QT_Vte = qte;
                                        AfficheDetail(_FenetreVente.ListDetvte, e.Ligne, _FenetreVente.ListDetvte.Qte);
                                    }                                    
                                    break;
                                }
                            case (int)BDetailVente.IDS.PU:
                                {
                                    Decimal pv = Convert.ToDecimal(ee.Text);
                                    if (pv != detvte.PV)
                                    {
                                        detvte.PV = pv;
                                        AfficheDetail(_FenetreVente.ListDetvte, e.Ligne, _FenetreVente.ListDetvte.PVU);
                                    }
                                    break;
                                }
                            case (int)BDetailVente.IDS.PT:
                                {
                                    Decimal pvt = Convert.ToDecimal(ee.Text);
                                    if (pvt != detvte.PVT)
                                    {
                                        detvte.PVT = pvt;
                                        AfficheDetail(_FenetreVente.ListDetvte, e.Ligne, _FenetreVente.ListDetvte.PVT);
                                    }
                                    break;
                                }
                        }
                        // The total is updated after any accepted edit, including one that changed
                        // nothing. The early returns above skip it.
                        _AfficheTotal();
                    }
                    catch (Exception ex)
                    {
                        LoadResources.LoadPack.AddErrorMessage(ex);
                        ShowMessageBox.ShowInformation(ex.Message, "Erreur de saisie", MessageBoxButtons.OK);
                    }
                }
            };
        }

        public void Reglement_OnEdit(object sender, EventArgsEdit e)
        {
            MetierDebit.ModReg modreg = (MetierDebit.ModReg)_FenetreVente.ListReglement.GetReference(e.Index);
            if (e.PosIndex == _FenetreVente.ListReglement.Montant.PosIndex)
            {
                // PE/PD payments go through the card terminal when one is in use. The second
                // character of the code is passed as the terminal mode.
                if ((modreg.Mr == "PE" || modreg.Mr == "PD") && OptionTPE.OptionTpe.Actif)
                {
                    ProtConcert.CommunicationTpe Com = new ProtConcert.CommunicationTpe((IWin32Window)_FenetreVente.GetForm());
                    Com.Traitment(delegate (object s1, EventArgsTPE eTPE)
                    {
                        // Only a final accepted or refused status closes the terminal dialog and
                        // locks the payment; any other status leaves the payment list for editing.
                        if (eTPE.CodeTpe == ProtConcert.StatTpe.ACCEPTE || eTPE.CodeTpe == ProtConcert.StatTpe.REFUSE)
                        {
                            ((ProtConcert.CommunicationTpe)s1).CloseFrom();
                            modreg.ActiveVerrouTPE();
                            _ReCalculTotalReg(true);
                            _FenetreVente.ControlRecherche.Focus();
                            _ControleFT(true);
                        }
                        else
                        {
                            _FenetreVente.ListReglement.Focus();
                            _FenetreVente.ListReglement.Invalidate();
                        }
                    }
                    , (IWin32Window)_FenetreVente.GetForm(), _MetierJourneeVente.GetEntVteDateVte(), modreg.Rg, modreg.Mr.Substring(1, 1));
                }
                else if (modreg.IsCarte())
                {
                    // For stored-value cards, the amount field carries the card code; an empty
                    // entry looks nothing up.
                    String code = e.Text;
                    if (code != null && code.Length > 0)
                    {

                        TCP_Carte carte = null;
                        Traitment t = new Traitment(delegate (Traitment Source, ProgressStats Stats)
                        {
                            RepGestionSQL.SQLDirectReader reader = new SQLDirectReader(LienSGBDM.SGBDM.ListeConnexions);
                            reader.RawTraitement += delegate (SQLDirectReader Reader)
                            {
                                carte = TCP_Carte.CreateCP_CarteCode(code, Reader);
                            };
                            reader.Execute(Source);
                        });
                        // The card checks run in the OnError handler so they happen on completion.
                        // Error is null on success, and a missing card shows the "not found"
                        // message.
                        t.OnError += delegate (Traitment Source, Exception Error, ref Boolean ExceptionHandled)
                        {
                            if (Error == null && carte != null)
                            {
                                OptionCP opcarte = carte.CP_Param.OptionCarte;
                                if (!opcarte.Rechargeable)
                                {
                                    MessageBox.Show(_FenetreVente.GetForm(), LoadResources.LoadPack.Translate("Cette carte n'est pas rechargeable"), LoadResources.LoadPack.Translate("Erreur de saisie"), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                                    modreg.Remove();
                                    // Sends Alt+A after removing the payment. The not-found
                                    // message tells the user to type "ab" to leave the field.
                                    SendKeys.Send("%a");
                                }
                                else
                                {
                                    if (!carte.Vendue)
                                    {
                                        MessageBox.Show(_FenetreVente.GetForm(), LoadResources.LoadPack.Translate("Cette carte n'a jamais été vendue. Elle ne peut pas être rechargée"), LoadResources.LoadPack.Translate("Erreur de saisie"), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                                        modreg.Remove();
                                        SendKeys.Send("%a");
                                    }
                                }
                                // The date checks run even after a failed rechargeable or sold
                                // check, so one card can show more than one message.
                                if (carte.Date_Depart > _MetierJourneeVente.GetEntVteDateVte())
                                {
                                    MessageBox.Show(_FenetreVente.GetForm(), LoadResources.LoadPack.Translate("Cette carte n'est pas encore valide. Elle ne peut pas être rechargée"), LoadResources.LoadPack.Translate("Erreur de saisie"), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                                    modreg.Remove();
                                    SendKeys.Send("%a");
                                }
                                else
                                {
                                    // MinValue means no expiry date. An expired card is still
                                    // accepted when its validity is recalculated on reload.
                                    if (carte.Date_Validite != DateTime.MinValue && carte.Date_Validite < this._MetierJourneeVente.GetEntVteDateVte() && !opcarte.RecalculValidite)
                                    {
                                        MessageBox.Show(_FenetreVente.GetForm(), LoadResources.LoadPack.Translate("Cette carte n'est plus valide et ne peut pas être rechargée"), LoadResources.LoadPack.Translate("Erreur de saisie"), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                                        modreg.Remove();
                                        SendKeys.Send("%a");
                                    }
                                }
                                // The amount cell is reopened after the checks, whatever their
                                // result.
                                _FenetreVente.ListReglement.EditCase(e.Ligne, _FenetreVente.ListReglement.Montant.PosIndex);
                            }
                            else
                            {
                                MessageBox.Show(_FenetreVente.GetForm(), LoadResources.LoadPack.Translate("Aucune carte de trouvée.\nPour sortie de ce champ de saisie taper \"ab\"."), LoadResources.LoadPack.Translate("Erreur de saisie"), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                            }
                        };
                        t.Execute(_FenetreVente.GetForm());
                    }
                }
            }
        }
#endif

        /// <summary>
        /// Erreur de l'édition de la facture : inscrite au journal ; la vente continue.
        /// </summary>
        private bool errorHandling(Exception Erreur)
        {
            logger.ULog.AppLog.Error(Erreur);
            return true;
        }

        public void AddInfoCartePrePayee(MetierDebit.ModReg modreg, MetierDebit.DetVte detvte)
        {
            GestionVteBis.Cartepaiement.AddInfoCarteNF525 aic = new GestionVteBis.Cartepaiement.AddInfoCarteNF525(modreg);
            // The card info is validated only when its dialog closes with OK.
            aic.FormClosed += (object sender, FormClosedEventArgs e) =>
            {
                if (aic.DialogResult == DialogResult.OK)
                {
                    _CartePrePayee.OnEvValidation(detvte);
                }
            };
            aic.ShowDialog(_FenetreVente.GetForm());
        }

        public void Reservation_OnClick(object source, EventArgs args)
        {
            GestionVteBis.Reservation.ListeReservation lr = new GestionVteBis.Reservation.ListeReservation("RES", (TypeCommande)((MetierDebit)_MetierDebit).GetTypeVte());            
            lr.ApresParentReactive += delegate (object sender, EventArgs e) { _AfficheListeReservation(lr); };
            lr.ShowDialog();
        }

        /// <summary>
        /// Pièce choisie dans la liste des réservations : acompte ou arrhes d'une commande, devis imprimé.
        /// </summary>
        private void _AfficheListeReservation(GestionVteBis.Reservation.ListeReservation lr)
        {
                if (lr.DialogResult == DialogResult.OK)
                {                    
                    if (lr.TypeCommande == TypeCdeClient.COMMANDE || lr.TypeCommande == TypeCdeClient.ACOMPTE)
                    {                        
                        String no_entcdecli = lr.No_Si_EntCdeCli;
                        decimal total = lr.MontantTotal;
                        String no_membre = lr.No_MembreRet;
                        // A reservation with a zero total adds no deposit or refund payment.
                        if (total != 0)
                        {
                            Ventes.GestionVente.GenerationAcompteResevation gar = new Ventes.GestionVente.GenerationAcompteResevation();
                            gar.ApresParentReactive += delegate (object sender2, EventArgs e2)
                            {
                                if (gar.DialogResult == DialogResult.OK)
                                {
                                    MetierDebit.ModReg nouveaumodreg = null;
                                    if (gar.Acompte)
                                    {
                                        // The payment is negative and rounded to a whole unit. For
                                        // example, a total of 125.50 at 30 % gives 37.65, rounded
                                        // to 38, so the payment is -38. The "ac" code is used for
                                        // a deposit and "ar" otherwise.
                                        nouveaumodreg = _MetierDebit.AddModReg("ac", -System.Math.Round(total * gar.P100 / 100));
                                    }
                                    else
                                    {
                                        nouveaumodreg = _MetierDebit.AddModReg("ar", -System.Math.Round(total * gar.P100 / 100));
                                    }                                    
                                    nouveaumodreg.SetSiEntCdeCli(Convert.ToInt64(no_entcdecli));
                                    _FenetreVente.ListReglement.SelectReference = nouveaumodreg;
                                    _FenetreVente.ListReglement.ActiveFocus = false;
                                    AfficheDebit();
                                }
                            };
                            // The dialog is non-modal, so the focus and client change below run
                            // before the payment is added.
                            gar.ShowOwned(_FenetreVente.GetForm());
                        }
                        // Remettre le foucs sur la saisie de la pièce
                        _FenetreVente.ControlRecherche.Focus();
                        // Ne reset pas de client si membre ou si pas de membre dans l'acompte
                        if (!_MetierDebit.IsMembre() && no_membre != "")
                        {
                            // no_membre must be numeric when not empty; otherwise Convert throws.
                            this.ChangeClient(Convert.ToInt64(no_membre));
                        }
                    }
                    else if (lr.TypeCommande == TypeCdeClient.DEVIS)
                    {
                        Impressions.VReporter.LoadPrintEnvAndLaunch(this._FenetreVente.GetForm(), delegate (ContexteMetier ctx) {
                            CustomReport s_report = new CustomReport(ctx, "BON_DEVIS_CLIENT");
                            return s_report.BuildAndRender(ctx, null, null, null, new string[] { lr.No_Si_EntCdeCli });

                        }, null, null);
                    }
                }
        }

        public void ImportCommande(object source, BrowseEventDataArgs e)
        {
            CommandeClient[] ccs = null;
            Dictionary<String, String> dic = new Dictionary<string, string>();

            Traitment t = new Traitment(delegate(Traitment Source, ProgressStats Stats)
            {
                List<String> noCdes = new List<string>();
                // ChampsDeSelection is expected to be an object array of order numbers.
                foreach (object o in (object[])e.ChampsDeSelection)
                {
                    noCdes.Add(Convert.ToString(o));
                }
                ccs = CommandeClient.CreateFromNoCdesClient(Source, LienSGBDM.SGBDM.ListeConnexions, Parametre.CurrentUser.Params, noCdes.ToArray());

                List<CommandeClient> commandes = new List<CommandeClient>();
                List<String> critmods = new List<string>();
                List<String> libTailles = new List<string>();
                foreach (CommandeClient cc in ccs)
                {
                    // Only orders and deposits are kept. Lines with no remaining quantity add no
                    // size.
                    if (cc.CdeClient == TypeCdeClient.COMMANDE || cc.CdeClient == TypeCdeClient.ACOMPTE)
                    {
                        commandes.Add(cc);
                        foreach (LigneCommandeClient ligne in cc)
                        {
                            critmods.Add(ligne.Produit.NoCritmod);
                            foreach (DetailLigneCommandeClient detail in ligne)
                            {
                                if (detail.Qte_restante > 0)
                                {
                                    libTailles.Add(detail.Taille.NoLibTaille);
                                }
                            }
                        }
                    }
                }
                ccs = commandes.ToArray();
                // If nothing is left to import, ccs is set to null and no SQL is run, so the IN
                // lists are never empty.
                if (ccs.Length == 0 || critmods.Count == 0 || libTailles.Count == 0)
                {
                    ccs = null;
                    return;
                }

                System.Text.StringBuilder sqlPVC = new System.Text.StringBuilder();
                // For each product and size pair, this picks the lowest item code.
                sqlPVC.Append("SELECT DISTINCT MIN(c.code), cc.no_libtaille, cc.no_critmod ");
                sqlPVC.Append("FROM code AS c ");
                sqlPVC.Append("LEFT JOIN critcode AS cc ON(c.no_code = cc.no_code) ");
                sqlPVC.Append("WHERE ");
                sqlPVC.AppendFormat("cc.no_critmod IN({0}) AND ", StringSQL.GenerationIN(critmods));
                sqlPVC.AppendFormat("cc.no_libtaille IN({0}) ", StringSQL.GenerationIN(libTailles));
                sqlPVC.Append("GROUP BY cc.no_critmod, cc.no_libtaille ");

                SQLDirectReader reader = new SQLDirectReader(LienSGBDM.SGBDM.ListeConnexions, sqlPVC.ToString());
                reader.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
                {
                    while (SqlDataResult.DataReader.Read())
                    {
                        Reader.CancelCheck();
                        // The key is product-size, for example "123-45". Only the first row for a
                        // key is kept.
                        String key = String.Format("{0}-{1}", SqlDataResult.DataReader.GetString(2), SqlDataResult.DataReader.GetString(1));
                        if (!dic.ContainsKey(key))
                        {
                            dic.Add(key, SqlDataResult.DataReader.GetString(0).Trim());
                        }
                    }
                };
                reader.Execute(Source);
            });
            t.TraitmentComplete += (Traitment Source, Exception Error, ref bool ExceptionHandled) => new bi { pw = this, ccs = ccs, dic = dic }.ValiderCommandes(Source, Error, ref ExceptionHandled);
            t.Execute(_FenetreVente.GetForm());
        }
    }
}
