/*
 * Prints a voucher (TBon) either as a receipt on the ticket printer or as positioned fields on a
 * pre-printed cheque-style form. Print unpacks the untyped data array. _Print builds the currency
 * format that both layouts share, stores it in _NumberFormatInfo, and then picks the layout, so
 * that field is always set before either layout method runs. Both layouts check the port, open it,
 * and close it in a finally block. The ticket layout sets bit 0 of Bon.Flag after the first print
 * and sends the change to the replicator. The form layout relies on the Write overloads to skip
 * any field whose configured position is (0,0) or whose text is empty.
 */
using System;
using System.Drawing;
using Port;

using GestionBase.ClassWrite;
using RepGestionBase;
using torbeZo;
using TemplateObjet.API;
using TemplateObjet;
using LoadResources;
using sydaZo.GestionCdes;
using TemplateObjet.ParamsControl.TypeParametre;
using logger;
using RepCommon;
using Parametre;
using LienSGBDM;
using RepGestionBase.Replication;
using RepCommon.Constantes;
using System.Globalization;

namespace ImpressionDirect.Ticket
{
    public class PBon : CodePos, Port.IEditPort
    {
        /// <summary>
        /// Currency format rebuilt on every _Print call and read by both layouts when they print
        /// Bon.Montant.
        /// </summary>
        private NumberFormatInfo _NumberFormatInfo;

        public PBon()
            : base()
        {
        }

        public void Print(ContexteMetier ContexteMetier, params object[] donnees)
        {
            // donnees must hold a TBon, a TMembre, an OptionsBon and an OptionVente, in that
            // order. A wrong type throws InvalidCastException and fewer than four items throw
            // IndexOutOfRangeException. A null Membre or OptionVente passes through and is handled
            // by the layouts.
            this._Print(ContexteMetier, (TBon)donnees[0], (TMembre)donnees[1], (OptionsBon)donnees[2], (OptionVente)donnees[3]);
        }

        private void _Print(ContexteMetier ContexteMetier, TBon Bon, TMembre Membre, OptionsBon OptionsBon, OptionVente OptionVente)
        {
            // Formatage
            this._NumberFormatInfo = (NumberFormatInfo)LoadPack.CurrentCulture.NumberFormat.Clone();
            // The culture's NumberFormat is cloned on the line above so these changes do not alter
            // the shared culture object. The symbol comes from the voucher's currency, grouping is
            // removed, and the decimal count comes from user settings. Example: with 2 decimals,
            // 1234.5 prints as 1234.50 with no thousands separator, and the symbol is placed by
            // the culture's currency pattern.
            this._NumberFormatInfo.CurrencySymbol = Bon.Monnaies.Symbole.Trim();
            this._NumberFormatInfo.CurrencyGroupSeparator = "";
            this._NumberFormatInfo.CurrencyDecimalDigits = CurrentUser.Params.Comportement.TailleDecimal;

            // The ticket layout is used when the options ask for a ticket or when no cheque port
            // is configured, so a missing cheque port sends even a form request to the ticket
            // printer. The two form branches differ only in the Vertical flag taken from
            // ChVertical.
            if (OptionsBon.Support == OptionsBon.TSupport.Ticket ||
                ParamIDirect.OptionIDirect.PortCheque == null)
            {
                this._Bon_Ticket(ContexteMetier, Bon, Membre, OptionsBon, OptionVente);
            }
            else
            {// Sur un bon de couleur

                if (ParamIDirect.OptionIDirect.ChVertical)
                {
                    this._Bon_Cheque(Bon, Membre, OptionsBon, OptionVente, true);
                }
                else
                {
                    this._Bon_Cheque(Bon, Membre, OptionsBon, OptionVente, false);
                }
            }
        }

        // ==================================================================
        /// <summary>
        /// Pour imprimier un bon sur une imprimente à ticket.
        /// </summary>
        /// <param name="ContexteMetier"></param>
        private void _Bon_Ticket(
            ContexteMetier ContexteMetier,
            TBon Bon,
            TMembre Membre,
            OptionsBon OptionsBon,
            OptionVente OptionVente)
        {
            // Port availability is tested before the try block. An unavailable or misconfigured
            // port therefore throws UEG_Exception without calling Open or Close.
            if (!this.IsPort())
            {
                throw new UEG_Exception(150994989,
                                        LoadPack.Translate(": Erreur de paramétrage sur le port ou le port n'est pas disponible"));
            }
            try
            {
                this.Open();

                OptionVente currentOptionVente = null;
                // When no sale options are supplied, a new OptionVente holding only the store
                // number of the replicator's current service is built. It is kept in
                // currentOptionVente so that FinTicket later receives the same object that
                // DebutTicket used.
                if (OptionVente == null)
                {
                    currentOptionVente = new OptionVente();
                    currentOptionVente.No_Magasin = SGBDM.Replicateur.CurrentService.NoMagasin;

                    TicketEpson.DebutTicket(ContexteMetier, this, currentOptionVente);
                }
                else
                {
                    TicketEpson.DebutTicket(ContexteMetier, this, OptionVente);
                }

                // After DebutTicket, the printer is initialised, the code page is set and the
                // ticket station is selected before any styled text. These three steps are
                // repeated after the barcode.
                this.Command(CodePos.InitPrint);

                CommandCodePage();

                this.Command(CodePos.SelectTicket);

                this.Command(CodePos.FontBNormal);
                this.Command(CodePos.SautLigne);
                this.Command(CodePos.FontAGrasX2Y2);
                this.Command(CodePos.Centrer);

                // A blank title in the options falls back to the description attached to the
                // voucher type value.
                if (OptionsBon.Titre.Trim() == "")
                {
                    this.WriteLn(EnumDescription.ReturnDescription(Bon.Type_Bon));
                }
                else
                {
                    this.WriteLn(OptionsBon.Titre.Trim());
                }

                this.Command(CodePos.FontBNormal);
                this.Command(CodePos.SautLigne);

                // With sale options, the centred line packs vendor code {4}, store code {0}, till
                // {1}, formatted debit number {3}, sale date {2} and current time {5}. Without
                // them, only the current date and time are printed.
                if (OptionVente != null)
                {
                    this.Command(CodePos.Centrer);

                    this.WriteLn(LoadPack.StringLangFormat(LoadPack.CurrentCulture,
                                                        "V{4}M{0}C{1}D{3} {2:d} {5:t}",
                                                        OptionVente.Code_Magasin,
                                                        OptionVente.Caisse,
                                                        OptionVente.Date_Vte,
                                                        ProcedureFormatage.PCode(CurrentUser.Params, null, Convert.ToInt64(OptionVente.N_Debit)),
                                                        OptionVente.Code_Vendeur,
                                                        DateTime.Now));
                }
                else
                {
                    this.Command(CodePos.Centrer);
                    this.WriteLn(LoadPack.StringLangFormat(LoadPack.CurrentCulture,
                        "{0:d} {0:t}",
                        DateTime.Now));
                }

                if (OptionsBon.TextDebutTicket.Length > 0)
                {
                    this._printMessageB(OptionsBon.TextDebutTicket);
                }

                this.Command(CodePos.SautLigne);

                // The customer block needs a member that reads successfully. The code line uses
                // only the first code of the first card and is skipped when there is no card or
                // that card has no code.
                if (Membre != null && Membre.ReadOk())
                {
                    string Client = Membre.Ident.ToUpper() + " " + ProcedureFormatage.PMembre(CurrentUser.Params, null, Membre.Nom, Membre.Prenom);

                    this.Command(CodePos.Centrer);
                    this.Command(CodePos.FontAGras);

                    this.WriteLn(Client.Trim());

                    this.Command(CodePos.FontBNormal);

                    if (Membre.Cartes.Count > 0 && Membre.Cartes[0].CodeCartes.Count > 0)
                    {
                        this.Command(CodePos.Centrer);
                        this.WriteLn(LoadPack.StringFormat("Code Client : {0}",
                            FormatString.FormatageCodeBarre(Membre.Cartes[0].CodeCartes[0].Code.Code)));
                    }

                    this.Command(CodePos.SautLigne);
                }

                this.Command(CodePos.FontAGrasX2Y2);
                this.Command(CodePos.Centrer);
                // The amount uses the currency format built in _Print, printed centred in
                // double-size bold.
                this.WriteLn(string.Format( this._NumberFormatInfo,"{0:c}",Bon.Montant));

                this.Command(CodePos.FontBNormal);
                this.Command(CodePos.SautLigne);

                // DateTime.MinValue means the voucher has no expiry, and in that case the validity
                // line is omitted.
                if(Bon.Date_Validite != DateTime.MinValue)
                {
                    this.Command(CodePos.Centrer);

                    this.WriteLn(LoadPack.StringFormat("Valable du {0:d} au {1:d}",
                        Bon.Date_Emis,
                        Bon.Date_Validite));
                }

                this.Command(CodePos.Centrer);

                // The readable return code and the barcode below both come from Bon.Code.Code.
                this.WriteLn(LoadPack.StringFormat("Code de retour : {0}",
                    FormatString.FormatageCodeBarre(Bon.Code.Code)));

                this.PrintCodeBarre(Bon.Code.Code);

                // Printer state is reset after the barcode, and the code page and ticket station
                // are re-sent, so the order and closing text start from the same setup as the top
                // of the ticket.
                this.Command(CodePos.InitPrint);

                CommandCodePage();

                this.Command(CodePos.SelectTicket);

                // Null, empty and the "%nil%" marker all mean the voucher has no linked customer
                // order. Otherwise the order is loaded by its number.
                if (Bon.No_Si_EntCdeCli != null && Bon.No_Si_EntCdeCli != "" && Bon.No_Si_EntCdeCli != "%nil%")
                {
                    CommandeClient CurentCdeClient = CommandeClient.CreateFromNoCdeClient(ContexteMetier, Bon.No_Si_EntCdeCli);

                    string StringCde = "";

                    // The order type chooses the translated label that receives the formatted
                    // order code, and Com and Hors share one label. A type outside these four
                    // cases leaves StringCde empty, so an empty line is written.
                    switch (CurentCdeClient.CdeClient)
                    {
                        case TypeCdeClient.Devis:
                            StringCde = LoadPack.Translate("Code de devis : {0}");
                            break;
                        case TypeCdeClient.Resa:
                            StringCde = LoadPack.Translate("Code de réservation : {0}");
                            break;
                        case TypeCdeClient.Com:
                        case TypeCdeClient.Hors:
                            StringCde = LoadPack.Translate("Code de commande : {0}");
                            break;
                    }

                    this.WriteLn(string.Format(StringCde, CurentCdeClient.CodeCdeFormated));
                }

                if (OptionsBon.TextFinTicket.Length > 0)
                {
                    this._printMessageB(OptionsBon.TextFinTicket);
                }

                this.Command(CodePos.SautLigne);

                if (OptionVente == null)
                {
                    TicketEpson.FinTicket(ContexteMetier, this, currentOptionVente);
                }
                else
                {
                    TicketEpson.FinTicket(ContexteMetier, this, OptionVente);
                }

                CutTicket();

                //On marque le bon comme imprimée question qu'il ne soit pas reimprimé par erreur;
                if((Bon.Flag & 1) == 0)
                { //Le bon n'a jamais été imprimé
                    // Example: Flag 4 gives 4 & 1 = 0, so it becomes 5 and is sent. Flag 5 skips
                    // the block, so a reprint changes neither Flag nor the stored voucher.
                    Bon.Flag |= 1;

                    Instructions Inst = Bon.InstructionWrite();
                    // The write instruction built from the updated voucher goes to the replicator
                    // as a new job with single-info priority.
                    ContexteMetier.SendToReplicateur(Inst, RepPriorities.Priority_Single_Info, JobTypes.NewT, null, false);

                }
            }
            finally
            {
                // Close runs in finally, so the port is released even when a write, the order
                // lookup or the replication call throws.
                this.Close();
            }
        }

        /// <summary>
        /// Splits the message on '\n' and prints each part centred on its own row. For example,
        /// "Merci\nA bientot" gives two centred lines.
        /// </summary>
        private void _printMessageB(string message)
        {
            string[] msgs = message.Split('\n');

            foreach (string m in msgs)
            {
                this.Command(CodePos.Centrer);
                this.WriteLn(m);
            }
        }

        // ==================================================================
        /// <summary>
        /// Pour imprimer un bon sur une imprimente à cheque
        /// </summary>
        private void _Bon_Cheque(
            TBon Bon,
            TMembre Membre,
            OptionsBon OptionsBon,
            OptionVente OptionVente,
            Boolean Vertical)
        {
            if (!this.IsPort())
            {
                throw new UEG_Exception(150994989,
                                        LoadPack.Translate(": Erreur de paramétrage sur le port ou le port n'est pas disponible"));
            }
            try
            {
                this.Open();

                this.Command(CodePos.InitPrint);

                CommandCodePage();

                // Selects the slip station, sends its command and switches to page mode. The print
                // area and direction set next, and every positioned write after them, depend on
                // this order.
                this.Command(CodePos.SelectFacturette);

                this.Command(CodePos.CommandFacturette);

                this.Command(CodePos.ModePage);

                // Vertical and horizontal forms differ only in the print-area parameters and in
                // the direction value, 1 or 0, sent before any field.
                if (Vertical)
                {
                    this.Command(CodePos.PrintEreaWidth, 100, 0, 0, 0, 177, 1, 0, 3);
                    this.Command(CodePos.Direction, 1);
                }
                else
                {
                    this.Command(CodePos.PrintEreaWidth, 0, 0, 100, 0, 0, 3, 177, 1);
                    this.Command(CodePos.Direction, 0);
                }

                // The barcode text is the trimmed code left-padded with '0' to 13 characters,
                // followed by the first element of CodePos.FinChaine. For example, "12345" becomes
                // "0000000012345". CodePos.CodeBarres is the single command sent just before it.
                this.Write(ParamIDirect.OptionIDirect.BCCodeBarreCheque,
                                    Bon.Code.Code.Trim().PadLeft(13, '0') + CodePos.FinChaine[0],
                                    new object[] { CodePos.CodeBarres });

                this.Write(ParamIDirect.OptionIDirect.BCCodeCheque,
                                    Bon.Code.Code,
                                    new object[0]);

                // Customer name, code and barcode are written only when the member has a first
                // card with at least one code.
                if (Membre != null && Membre.Cartes.Count > 0 && Membre.Cartes[0].CodeCartes.Count > 0)
                {
                    string Client = Membre.Ident.ToUpper() + " " + ProcedureFormatage.PMembre(CurrentUser.Params, null, Membre.Nom, Membre.Prenom);

                    this.Write(ParamIDirect.OptionIDirect.BCClient,
                                        Client.Trim(),
                                        new object[0]);

                    this.Write(ParamIDirect.OptionIDirect.BCCodeClient,
                                        Membre.Cartes[0].CodeCartes[0].Code.Code,
                                        new object[0]);

                    this.Write(ParamIDirect.OptionIDirect.BCCodeBarreClient,
                                        Membre.Cartes[0].CodeCartes[0].Code.Code.Trim().PadLeft(13, '0') + CodePos.FinChaine[0],
                                        new object[] { CodePos.CodeBarres });
                }

                this.Write(ParamIDirect.OptionIDirect.BCDateCreation,
                                    string.Format("{0:d}", Bon.Date_Emis),
                                    new object[0]);

                this.Write(ParamIDirect.OptionIDirect.BCDateValidite,
                                    string.Format("{0:d}", Bon.Date_Validite),
                                    new object[0]);

                // BCMontantB prints the amount between asterisks in the current font, and
                // BCMontantA later prints it again in double-size bold. Either one is dropped if
                // its position is (0,0).
                this.Write(ParamIDirect.OptionIDirect.BCMontantB,
                                    string.Format(this._NumberFormatInfo, "*{0:c} *", Bon.Montant),
                                    new object[0]);

                // Store name and city are printed only with sale options, and both city positions
                // receive the same styled city name.
                if (OptionVente != null)
                {
                    this.Write(ParamIDirect.OptionIDirect.BCMagasin,
                                        OptionVente.NomMagasin,
                                        new object[0]);
                    this.Write(ParamIDirect.OptionIDirect.BCVille1,
                                        FormatString.StylePrenom(OptionVente.VilleMagasin),
                                        new object[0]);
                    this.Write(ParamIDirect.OptionIDirect.BCVille2,
                                        FormatString.StylePrenom(OptionVente.VilleMagasin),
                                        new object[0]);
                }

                this.Command(CodePos.FontAGrasX2Y2);

                this.Write(ParamIDirect.OptionIDirect.BCMontantA,
                                    string.Format(this._NumberFormatInfo, "*{0:c} *", Bon.Montant),
                                    new object[0]);

                this.Command(CodePos.FontBNormal);

                this.Command(CodePos.EjectPaper);
                this.Command(CodePos.ModeStandard);
                this.Command(CodePos.EjectPaper);
            }
            finally
            {
                this.Close();
            }
        }

        /// <summary>
        /// A position of (0,0) means the field has no configured place, and empty text prints
        /// nothing. Either case silently drops the field from the form.
        /// </summary>
        public override void Write(Point p, string donnee)
        {
            if (p.X != 0 || p.Y != 0)
            {
                if (donnee != "")
                {
                    base.Write(p, donnee);
                }
            }
        }

        /// <summary>
        /// Applies the same (0,0) and empty-text tests, so no command is sent for a skipped field.
        /// The foreach casts each element of Commands to object[]: passing new object[] {
        /// CodePos.CodeBarres } yields that one command, and new object[0] yields none.
        /// </summary>
        private void Write(Point p, string donnee, params object[] Commands)
        {
            if (p.X != 0 || p.Y != 0)
            {
                if (donnee != "")
                {
                    foreach (object[] i in Commands)
                    {
                        this.Command(i);
                    }

                    base.Write(p, donnee);
                }
            }
        }
    }
}
