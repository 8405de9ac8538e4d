/*
 * Prints a service ticket on the ticket printer: title, sale header, service text, customer, an
 * optional expected delivery date and till messages. Print picks a layout by the type of its
 * second data item. A TLigVte selects the sale-screen method marked Obsolete, which takes its
 * context from OptionVente and the line's card. Otherwise the payment-screen method reads
 * everything from a MetierDebit and its sales day. Both set the inherited _NumberFormatInfo after
 * opening the port, wrap the content between TicketEpson.DebutTicket and FinTicket, and close the
 * port in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using Port;
using RepGestionBase;
using GestionBase.ClassWrite;
using System.Drawing;
using logger;
using LoadResources;
using evroBex;
using Parametre;
using torbeZo;
using RepCommon;
using norteRo.Metier.Vente;
using RepCommon.Constantes;
using RepGestionBase.Replication;
using LienSGBDM;
using TemplateObjet.API;

namespace ImpressionDirect.Ticket
{
    public class TicketService : TEpson, Port.IEditPort
    {
        private const string NameFile = "Buffer Ticket.INT";

        public TicketService()
            : base()
        {
        }

        public void Print(ContexteMetier ContexteMetier, params object[] donnees)
        {
            // Sale-screen array: MetierTicketService, TLigVte, OptionVente, string[], DateTime?.
            // Payment-screen array: MetierTicketService, MetierDebit, string[], DateTime?. A null
            // last item casts to an empty DateTime?, which skips the delivery line.
            if (donnees[1] is TLigVte)
            {
                //Ecran de vente
                _Print(ContexteMetier, (MetierTicketService)donnees[0], (TLigVte)donnees[1], (OptionVente)donnees[2], (string[])donnees[3], (DateTime?)donnees[4]);
            }
            else
            {
                //Ecran d'encaissement
                _Print(ContexteMetier, (MetierTicketService)donnees[0], (MetierDebit)donnees[1], (string[])donnees[2], (DateTime?)donnees[3]);
            }
        }

        [Obsolete]
        private void _Print(ContexteMetier ContexteMetier,
            MetierTicketService MetierTicketService,
            TLigVte LigVte,
            OptionVente OptionVente,
            string[] Message,
            DateTime? DatePrevisionnel)
        {

            // The port is tested before Open, so an unavailable port throws without entering the
            // try block.
            if (!this.IsPort())
            {
                throw new UEG_Exception(150994989, LoadPack.Translate(": Erreur de paramétrage sur le port ou le port n'est pas disponible"));
            }

            try
            {
                this.Open();

                // The cloned culture format takes the OptionVente currency symbol when options are
                // present, drops the group separator, and uses the user's decimal count. It is
                // built after Open, so a failure here still reaches Close.
                this._NumberFormatInfo = (NumberFormatInfo)LoadPack.CurrentCulture.NumberFormat.Clone();
                if (OptionVente != null)
                {
                    this._NumberFormatInfo.CurrencySymbol = OptionVente.SymboleMonnaies.Trim();
                }
                this._NumberFormatInfo.CurrencyGroupSeparator = "";
                this._NumberFormatInfo.CurrencyDecimalDigits = CurrentUser.Params.Comportement.TailleDecimal;

                // Information magasin
                OptionVente currentOptionVente = null;
                // Without OptionVente, a new one holding only the replicator service's store
                // number is built. It is kept in currentOptionVente so the same object goes to
                // both DebutTicket and FinTicket.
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

                this.Command(CodePos.InitPrint);

                CommandCodePage();

                this.Command(CodePos.SelectTicket);

                this.Command(CodePos.FontBNormal);
                this.Command(CodePos.SautLigne);
                this.Command(CodePos.FontAGrasX2Y2);
                this.Command(CodePos.Centrer);

                // A blank service title prints nothing, and the next lines keep the large centred
                // style only until FontBNormal.
                string titre = MetierTicketService.InfoService.Titre;
                if (titre.Trim() != "")
                {
                    this.WriteLn(titre.Trim());
                }

                this.Command(CodePos.FontBNormal);
                this.Command(CodePos.SautLigne);

                if (OptionVente != null)
                {
                    // Information magasin
                    this.Command(CodePos.Centrer);

                    // Header fields: vendor code {4}, store code {0}, till {1}, formatted debit
                    // number {3}, sale date {2} and current time {5}. Without options, only the
                    // current date and time are printed.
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
                    // Information magasin
                    this.Command(CodePos.Centrer);
                    this.WriteLn(LoadPack.StringLangFormat(LoadPack.CurrentCulture,
                        "{0:d} {0:t}",
                        DateTime.Now));
                }


                // TextTicket is a string array, and each entry becomes one centred line.
                if (MetierTicketService.InfoService.TextTicket.Length > 0)
                {
                    this._printMessageB(MetierTicketService.InfoService.TextTicket);
                }

                this.Command(CodePos.SautLigne);

                // Information client
                if (LigVte.Carte != null && LigVte.Carte.ReadOk())
                {
                    // The customer block needs a card that reads and a member on it that also
                    // reads. Only the card's first code is printed, and only when one exists.
                    LMembre Cli = LigVte.Carte.Membre;

                    if (Cli != null && Cli.ReadOk())
                    {
                        string Client = Cli.Ident.ToUpper() + " " + ProcedureFormatage.PMembre(CurrentUser.Params, null, Cli.Nom, Cli.Prenom);

                        this.Command(CodePos.Centrer);
                        this.Command(CodePos.FontAGras);

                        this.WriteLn(Client.Trim());

                        this.Command(CodePos.FontBNormal);

                        if (LigVte.Carte.CodeCartes.Count > 0)
                        {
                            this.Command(CodePos.Centrer);
                            this.WriteLn(LoadPack.StringFormat("Code Client : {0}",
                                FormatString.FormatageCodeBarre(LigVte.Carte.CodeCartes[0].Code.Code)));
                        }

                        this.Command(CodePos.SautLigne);
                    }
                }

                //Affichage de la date prévisionel de livraison pour les articles non disponible en stock

                if (DatePrevisionnel != null)
                {
                    // Printer state is reset, and the code page and ticket station re-sent, before
                    // the delivery line. The date uses the current thread culture because no
                    // format provider is given.
                    this.Command(CodePos.InitPrint);

                    CommandCodePage();

                    this.Command(CodePos.SelectTicket);

                    this.WriteLn(string.Format("Livraison prévisionnelle au {0:d}", (DateTime)DatePrevisionnel));

                    this.Command(CodePos.SautLigne);
                }

                //Affichage des messages saisie en caisse
                if (Message.Length > 0)
                {
                    // Message must not be null. An empty array skips both the reset and the
                    // message block.
                    this.Command(CodePos.InitPrint);

                    CommandCodePage();

                    this.Command(CodePos.SelectTicket);

                    this._printMessageB(Message);

                    this.Command(CodePos.SautLigne);
                }



                // FinTicket gets the same OptionVente object that DebutTicket received.
                if (OptionVente == null)
                {
                    TicketEpson.FinTicket(ContexteMetier, this, currentOptionVente);
                }
                else
                {
                    TicketEpson.FinTicket(ContexteMetier, this, OptionVente);
                }

                CutTicket();
            }
            finally
            {
                this.Close();
            }
        }

        private void _Print(ContexteMetier ContexteMetier, 
            MetierTicketService MetierTicketService, 
            MetierDebit MetierDebit, 
            string[] Message, 
            DateTime? DatePrevisionnel)
        {

            if (!this.IsPort())
            {
                throw new UEG_Exception(150994989, LoadPack.Translate(": Erreur de paramétrage sur le port ou le port n'est pas disponible"));
            }

            try
            {
                this.Open();

                // The sales day supplies both the currency format and the store data. Here
                // DebutTicket receives the store number as a string instead of an OptionVente.
                MetierJourneeVente MetierJourneeVente = MetierDebit.MetierJourneeVente;
                this._NumberFormatInfo = MetierJourneeVente.GetNumberFormatInfo();

                // Information magasin
                TicketEpson.DebutTicket(ContexteMetier, this, MetierJourneeVente.GetEntVteNoMagasin().ToString());

                this.Command(CodePos.InitPrint);

                CommandCodePage();

                this.Command(CodePos.SelectTicket);

                this.Command(CodePos.FontBNormal);
                this.Command(CodePos.SautLigne);
                this.Command(CodePos.FontAGrasX2Y2);
                this.Command(CodePos.Centrer);

                string titre = MetierTicketService.InfoService.Titre;
                if (titre.Trim() != "")
                {
                    this.WriteLn(titre.Trim());
                }

                this.Command(CodePos.FontBNormal);
                this.Command(CodePos.SautLigne);
                
                // Information magasin
                this.Command(CodePos.Centrer);
                // In this flow the sale header is always printed, built from the sales day and the
                // debit's number and cashier.
                this.WriteLn(LoadPack.StringLangFormat(LoadPack.CurrentCulture,
                                                "V{4}M{0}C{1}D{3} {2:d} {5:t}",
                                                MetierJourneeVente.GetCodeMagasin(),
                                                MetierJourneeVente.GetEntVteCaisse(),
                                                MetierJourneeVente.GetEntVteDateVte(),
                                                ProcedureFormatage.PCode(CurrentUser.Params, null, Convert.ToInt64(MetierDebit.GetLigVteNDebit())),
                                                MetierDebit.GetCaissier().Code_Vendeur,
                                                DateTime.Now));
                
                if (MetierTicketService.InfoService.TextTicket.Length > 0)
                {
                    this._printMessageB(MetierTicketService.InfoService.TextTicket);
                }

                this.Command(CodePos.SautLigne);

                // Information client
                if (MetierDebit.IsMembre())
                {
                    // For a member debit, prints the member's ident and name in bold. It then
                    // prints the first code returned by GetCodes when the list is not empty.
                    torbeZo.MetierCarteClient MetierCarteClient = MetierDebit.MetierCarteClient;
                    string Client = MetierCarteClient.GetMembreIdent().ToUpper() + " " + ProcedureFormatage.PMembre(CurrentUser.Params, null, MetierCarteClient.GetMembreNom(), MetierCarteClient.GetMembrePrenom());

                    this.Command(CodePos.Centrer);
                    this.Command(CodePos.FontAGras);

                    this.WriteLn(Client.Trim());

                    this.Command(CodePos.FontBNormal);
                    List<torbeZo.MetierCarteClient.CodeCarte> codes = MetierCarteClient.GetCodes();
                    if (codes.Count > 0)
                    {
                        this.Command(CodePos.Centrer);
                        this.WriteLn(LoadPack.StringFormat("Code Client : {0}",
                            FormatString.FormatageCodeBarre(codes[0].Code)));
                    }

                    this.Command(CodePos.SautLigne);
                }

                //Affichage de la date prévisionel de livraison pour les articles non disponible en stock
                if (DatePrevisionnel != null)
                {
                    this.Command(CodePos.InitPrint);

                    CommandCodePage();

                    this.Command(CodePos.SelectTicket);

                    this.WriteLn(string.Format("Livraison prévisionnelle au {0:d}", (DateTime)DatePrevisionnel));

                    this.Command(CodePos.SautLigne);
                }

                //Affichage des messages saisie en caisse
                if (Message.Length > 0)
                {
                    this.Command(CodePos.InitPrint);

                    CommandCodePage();

                    this.Command(CodePos.SelectTicket);

                    this._printMessageB(Message);

                    this.Command(CodePos.SautLigne);
                }

                // FinTicket is called without sale options, matching the string-based DebutTicket
                // above.
                TicketEpson.FinTicket(ContexteMetier, this);

                CutTicket();
            }
            finally
            {
                this.Close();
            }
        }
        
        /// <summary>
        /// Each array entry is printed as one centred line, with no splitting on '\n', so an entry
        /// that contains a newline is sent as it is.
        /// </summary>
        private void _printMessageB(string[] msgs)
        {
            foreach (string m in msgs)
            {
                this.Command(CodePos.Centrer);
                WriteLn(m);
            }
        }
    }
}
