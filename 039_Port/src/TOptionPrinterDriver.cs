/*
 * Sends point-of-sale printouts (receipts, vouchers, cash-drawer messages, sales and cash reports)
 * to a Windows printer picked by name. Most print methods fill a CustomReportOptions bag with
 * named values from sale options, customer cards or domain objects. They then build a CustomReport
 * from a fixed template name, render it for one record key and print it on PrinterName.
 * PrinterName is the one piece of state every method shares; Param lets the user set it from the
 * installed printers, and until then it holds "Aucune". Shared helpers copy sale options, member
 * identity and bar-entry settings into the bag, so templates see the same keys from every caller.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Windows.Forms;
using AvControl;
using AvForm;
using CustomReports;
using Filters;
using GestionBase.ClassWrite;
using GestionBase.ClassWrite.StuctureTable;
using LienSGBDM;
using LienSGBDM.Impressions;
using TemplateObjet.API;
using TemplateObjet.ParamsControl;
using VReport;
using torbeZo;
using norteRo.Metier.Vente;
using evroBex;

namespace Port
{
    /// <summary>
    /// [Serializable] lets formatters that honour the attribute store the instance, including the
    /// chosen PrinterName.
    /// </summary>
    [Serializable]
    public class TOptionPrinterDriver : TOptionPort
    {
        /// <summary>
        /// Passed to every Print call and to the drawer PrintDocument; "Aucune" is the unset
        /// default, and Param compares against it to decide whether to preselect an entry.
        /// </summary>
        public string PrinterName = "Aucune";
        public TOptionPrinterDriver()
        {
            // Marks the option as a printer port for code that branches on TypeDePort.
            TypeDePort = TypeDePort.Printer;
        }

        /// <summary>
        /// No IPort object is made for this option; callers get null, and output goes through the
        /// print methods below instead.
        /// </summary>
        public override IPort CreatePort()
        {
            return null;
        }

        /// <summary>
        /// Always true, so callers treat this option as having settings to edit through Param.
        /// </summary>
        public override bool IsParametrage
        {
            get { return true; }
        }

        public override string ParamToString()
        {
            // Puts PrinterName into the localized format string, giving the text that describes
            // this option.
            return LoadResources.LoadPack.StringFormat("Imprimante Windows {0}", PrinterName);
        }

        public override void Param(Form Parent)
        {
            // Selection dialog with a localized title, listing the installed printers.
            var browse = new VBrowseMemSelect(LoadResources.LoadPack.Translate("Choisissez une imprimante à utiliser"));
            var libelle_ressource = new List<Tuple<string, object>>();

            // Each installed printer name serves as both label and value, so Item2 read back in
            // the selection handler is the printer name itself.
            foreach (string printerName in PrinterSettings.InstalledPrinters)
            {
                    libelle_ressource.Add(new Tuple<string, object>(printerName, printerName));
            }

            browse.Liste = libelle_ressource;
            // Preselects only when a printer was chosen before; the tuple has the same label/value
            // shape as the list entries.
            if (PrinterName != "Aucune")
                browse.Selected = new Tuple<string, object>(PrinterName, PrinterName);
            // Handlers are attached before ShowOwned, so each selection updates PrinterName at
            // once rather than on close.
            browse.SelectionChanged += browse_SelectionChanged;
            browse.ApresParentReactive += browse_ApresParentReactive;
            browse.ShowOwned(Parent);
        }

        void browse_ApresParentReactive(object sender, EventArgs e)
        {
            // Relays the dialog's reactivation of its parent to this option's own event, so
            // listeners can refresh after a choice.
            OnApresParentReactive();
        }

        public override TypePortParam TypePortParam
        {
            // Always Printer for this option.
            get { return TypePortParam.Printer; }
        }

        void browse_SelectionChanged(object sender, EventArgs e)
        {
            var browse = (VBrowseMemSelect) sender;
            // Each selection overwrites PrinterName with the entry's Item2; the cast assumes
            // Selected holds a Tuple<string, object> as built in Param.
            PrinterName = (string) ((Tuple<string, object>) browse.Selected).Item2;
        }

        /// <summary>
        /// Returns without printing when the sale line has no internal number, because that number
        /// is the record key given to the report.
        /// </summary>
        protected override void PrintTicketCode(RepGestionBase.ContexteMetier Source, TLigVte LigVte, OptionVente OptionVente)
        {
            if ((LigVte.No_Interne == null)  || (LigVte.No_Interne == "")) return ;

            var opt = new CustomReportOptions() ;
            // Sale values go into the bag first; SansPrix then picks the price-less receipt
            // template instead of the normal one.
            _OptionVentesToCustomReportOptions(OptionVente, ref opt);
            if (OptionVente.SansPrix)
                new CustomReport(Source, "TICKET_CAISSE_SANSPRIX_DEFAUT").BuildAndRender(Source, null, opt, null, LigVte.No_Interne).Print(PrinterName);
            else
                new CustomReport(Source, "TICKET_CAISSE_DEFAUT").BuildAndRender(Source, null, opt, null, LigVte.No_Interne).Print(PrinterName);
        }

        /// <summary>
        /// The key is no_ligvte as text, or null when it has no value; no options bag is passed, so
        /// the template gets no sale values.
        /// </summary>
        protected override void PrintTicketCode(RepGestionBase.ContexteMetier Source, long? no_ligvte, bool SansPrix)
        {
            if (SansPrix)
                new CustomReport(Source, "TICKET_CAISSE_SANSPRIX_DEFAUT").BuildAndRender(Source, null, null, null, no_ligvte.HasValue ? no_ligvte.Value.ToString() : null).Print(PrinterName);
            else
                new CustomReport(Source, "TICKET_CAISSE_DEFAUT").BuildAndRender(Source, null, null, null, no_ligvte.HasValue ? no_ligvte.Value.ToString() : null).Print(PrinterName);
        }

        protected override void PrintTicketCode(RepGestionBase.ContexteMetier Source, MetierDebit MetierDebit, bool SansPrix)
        {
            // Reads the sale line number from the debit and reuses the long? overload, with its
            // template choice.
            this.PrintTicketCode(Source, MetierDebit.GetLigVteNoLigVte(), SansPrix);
        }

        /// <summary>
        /// Prepaid card ticket: sale values plus card value, barcode, and validity and start dates
        /// as short dates ("{0:d}" in the current culture); the card's internal number is the key.
        /// </summary>
        public override void TicketCartePrePayer(RepGestionBase.ContexteMetier Source, TCP_Carte CP_Carte, TLigVte LigVte, OptionVente OptionVente)
        {
            var opt = new CustomReportOptions() ;
            _OptionVentesToCustomReportOptions(OptionVente, ref opt);
            opt.Set("valeur", CP_Carte.Valeur);
            opt.Set("date_validite", string.Format("{0:d}", CP_Carte.Date_Validite));
            opt.Set("date_depart", string.Format("{0:d}", CP_Carte.Date_Depart));
            opt.Set("code_barre", CP_Carte.CodeBarre.Code);
            new CustomReport(Source, "TICKET_CARTE_PREPAYEE_DEFAUT").BuildAndRender(Source, null, opt, null, CP_Carte.No_Interne).Print(PrinterName);
        }

        /// <summary>
        /// Same template and keys as the card overload, taken from MetierCPCarte getters; a card
        /// number without a value gives a null key.
        /// </summary>
        public override void TicketCartePrePayer(RepGestionBase.ContexteMetier Source, MetierCPCarte MetierCPCarte, MetierDebit MetierDebit, OptionVente OptionVente)
        {
            var opt = new CustomReportOptions();
            _OptionVentesToCustomReportOptions(OptionVente, ref opt);
            opt.Set("valeur", MetierCPCarte.GetCPCarteValeur());
            opt.Set("date_validite", string.Format("{0:d}", MetierCPCarte.GetCPCarteDateValidite()));
            opt.Set("date_depart", string.Format("{0:d}", MetierCPCarte.GetCPCarteDateDepart()));
            opt.Set("code_barre", MetierCPCarte.GetCodeCode());
            var no_cp_carte = MetierCPCarte.GetCPCarteNoCPCarte();
            new CustomReport(Source, "TICKET_CARTE_PREPAYEE_DEFAUT").BuildAndRender(Source, null, opt, null, no_cp_carte.HasValue ? no_cp_carte.Value.ToString() : null).Print(PrinterName);
        }

        public override void TicketService(RepGestionBase.ContexteMetier Source, MetierTicketService MetierTicketService, TLigVte LigVte, OptionVente OptionVente, string[] Message, DateTime? DatePrevisionnel)
        {
            // No internal number on the line means no service ticket.
            if ((LigVte.No_Interne == null) || (LigVte.No_Interne == "")) return ;
            var rep = new CustomReport(Source, "TICKET_SERVICE_DEFAUT");
            var opt = new CustomReportOptions();
            opt.Set("message", Message);
            opt.Set("titre", MetierTicketService.InfoService.Titre);
            opt.Set("texte", MetierTicketService.InfoService.TextTicket);
            // No planned date gives an empty string; otherwise a short date.
            opt.Set("datepre", (DatePrevisionnel == null) ? "" : string.Format("{0:d}", DatePrevisionnel.Value));
            // Member identity and card code go in before the sale values; the two helpers write
            // different keys.
            _InfoMembreToCustomReportOptions(LigVte, ref opt);
            _OptionVentesToCustomReportOptions(OptionVente, ref opt);
            rep.BuildAndRender(Source, null, opt, null, LigVte.No_Interne).Print(PrinterName);
        }

        public override void TicketService(RepGestionBase.ContexteMetier Source, MetierTicketService MetierTicketService, MetierDebit MetierDebit, string[] Message, DateTime? DatePrevisionnel)
        {
            // Returns when the debit has no sale line number; the .Value call in the render step
            // depends on this check.
            if (MetierDebit.GetLigVteNoLigVte() == null) return;

            var rep = new CustomReport(Source, "TICKET_SERVICE_DEFAUT");
            var opt = new CustomReportOptions();
            opt.Set("message", Message);
            opt.Set("titre", MetierTicketService.InfoService.Titre);
            opt.Set("texte", MetierTicketService.InfoService.TextTicket);
            opt.Set("datepre", (DatePrevisionnel == null) ? "" : string.Format("{0:d}", DatePrevisionnel.Value));
            // This overload adds member data from the debit but no sale options.
            _InfoMembreToCustomReportOptions(MetierDebit, ref opt);
            rep.BuildAndRender(Source, null, opt, null, MetierDebit.GetLigVteNoLigVte().Value.ToString()).Print(PrinterName);
        }

        public override void PrintBandeCaisse(RepGestionBase.ContexteMetier Source, TLigVte LigVte, OptionVente OptionVente)
        {
            // Same guard as the receipt: an empty internal number skips the cash tape.
            if ((LigVte.No_Interne == null)  || (LigVte.No_Interne == "")) return ;
            var opt = new CustomReportOptions() ;
            _OptionVentesToCustomReportOptions(OptionVente, ref opt);
            new CustomReport(Source, "BANDE_CAISSE_DEFAUT").BuildAndRender(Source, null, opt, null, LigVte.No_Interne).Print(PrinterName);
        }

        public override void PrintBandeCaisse(RepGestionBase.ContexteMetier Source, MetierDebit MetierDebit)
        {
            if (MetierDebit.GetLigVteNoLigVte() == null) return;
            var opt = new CustomReportOptions();
            // The debit overload passes an empty bag, so the tape template gets no sale values.
            new CustomReport(Source, "BANDE_CAISSE_DEFAUT").BuildAndRender(Source, null, opt, null, MetierDebit.GetLigVteNoLigVte().Value.ToString()).Print(PrinterName);
        }

        public override void PrintCheque(RepGestionBase.ContexteMetier Source, OptionCheque OptionCheque)
        {
            var opt = new CustomReportOptions();
            // Cheque fields: short-date date, amount, payee and city; "0" is passed as the key.
            opt.Set("date", string.Format("{0:d}", OptionCheque.Date));
            opt.Set("montant", OptionCheque.Montant);
            opt.Set("ordre", OptionCheque.OrdreCheque);
            opt.Set("ville", OptionCheque.Ville);
            new CustomReport(Source, "CHEQUE_CAISSE_DEFAUT").BuildAndRender(Source, null, opt, null, "0").Print(PrinterName);
        }

        public override void PrintFacturette(RepGestionBase.ContexteMetier Source, TLigVte LigVte, OptionVente OptionVente)
        {
            // Invoice slip follows the receipt pattern: guard on the internal number, sale values,
            // then the template keyed by that number.
            if ((LigVte.No_Interne == null)  || (LigVte.No_Interne == "")) return ;
            var opt = new CustomReportOptions();
             _OptionVentesToCustomReportOptions(OptionVente, ref opt);
            new CustomReport(Source, "FACTURETTE_CAISSE_DEFAUT").BuildAndRender(Source, null, opt, null, LigVte.No_Interne).Print(PrinterName);
        }

        /// <summary>
        /// The Z report uses the BrouillardCaisse edition, not a CustomReport; it starts from
        /// VENTES_EDITION and ORs in one flag per true switch.
        /// </summary>
        public override void PrintZ(RepGestionBase.ContexteMetier Source, DateTime DateDeb, DateTime DateFin, List<String> ListMags, bool TouteCaisse, int CaisseDeb, int CaisseFin, bool RemiseBanque, bool Bons, bool RemiseEs)
        {
            var edt = new EditionsSpec.Brouillard.BrouillardCaisse(Parametre.CurrentUser.Params);
            // Plain assignment replaces any earlier flags, so every call starts from
            // VENTES_EDITION alone.
            edt.BrouillardOptions = RepGestionBase.Utilitaire.TacheCron.CronArgsBrouillard.BrouillardOptions.VENTES_EDITION;
            if (Bons) edt.BrouillardOptions |= RepGestionBase.Utilitaire.TacheCron.CronArgsBrouillard.BrouillardOptions.BONS_EDITION;
            if (RemiseBanque) edt.BrouillardOptions |= RepGestionBase.Utilitaire.TacheCron.CronArgsBrouillard.BrouillardOptions.REMISE_BANQUE_EDITION;
            if (RemiseEs) edt.BrouillardOptions |= RepGestionBase.Utilitaire.TacheCron.CronArgsBrouillard.BrouillardOptions.REMISE_ESPECES_EDITION;
            // Always added. Example: Bons=true, RemiseBanque=false, RemiseEs=true gives VENTES |
            // BONS | REMISE_ESPECES | VENT_EDT_NON_DEF_TICJ.
            edt.BrouillardOptions |= RepGestionBase.Utilitaire.TacheCron.CronArgsBrouillard.BrouillardOptions.VENT_EDT_NON_DEF_TICJ;
            // Filter covers the date range, all registers or CaisseDeb..CaisseFin, and the store
            // list, using the current user's parameters.
            edt.Filters = FilterComponent.CreateForEntvte(SGBDM.ListeConnexions, Parametre.CurrentUser.Params, DateDeb, DateFin, TouteCaisse, CaisseDeb, CaisseFin, ListMags);
            // Renders with the current culture and prints to PrinterName, reporting progress
            // through Source.
            VReporter.BuildAndPrintTicket(Source.ProgressTraitment, edt, LoadResources.LoadPack.CurrentCulture, PrinterName);
        }

        protected override void OpenTiroirCode(RepGestionBase.ContexteMetier Source)
        {
            // Sends a one-page job whose PrintPage handler draws nothing to PrinterName.
            var doc = new PrintDocument();
            doc.PrinterSettings.PrinterName = PrinterName;
            doc.PrintPage += delegate { };
            // IsValid is false when PrinterName names no installed printer (for example the
            // default "Aucune"), and then no job is sent.
            if (doc.PrinterSettings.IsValid) doc.Print();
        }

        /// <summary>
        /// Joins the characters in order, so ('A','B') gives "AB" and no arguments give "".
        /// </summary>
        string stringCode(params char[] codes)
        {
            string s = "";
            foreach (var c in codes) s += c;
            return s;
        }

        public override void PrintMessageTiroir(RepGestionBase.ContexteMetier Source)
        {
            // Drawer message needs no values: null options and an empty key.
            new CustomReport(Source, "MSG_TIROIR_CAISSE_DEFAUT").BuildAndRender(Source, null, null, null, "").Print(PrinterName);
        }

        public override void PrintFondCaisse(RepGestionBase.ContexteMetier Source, MetierJourneeVente.UMsgLogFondCaisse UMsgLogFondCaisse)
        {
            // Float change ticket: register, store code, short date, new and old amounts and
            // currency symbol, with an empty key.
            var opts = new CustomReportOptions();
            opts.Set("caisse", UMsgLogFondCaisse.Caisse);
            opts.Set("code_mag", UMsgLogFondCaisse.CodeMagasin);
            opts.Set("datefond", string.Format("{0:d}", UMsgLogFondCaisse.Date));
            opts.Set("new_fond", UMsgLogFondCaisse.NewFondCaisse);
            opts.Set("old_fond", UMsgLogFondCaisse.OldFondCaisse);
            opts.Set("symbole_monnaie", UMsgLogFondCaisse.SymboleMonnaire);

            new CustomReport(Source, "FOND_CAISSE_DEFAUT").BuildAndRender(Source, null, opts, null, "").Print(PrinterName);
        }

        /// <summary>
        /// Only card sales add data: member identity from the card client, then the first client
        /// code, formatted as a barcode, as code_client.
        /// </summary>
        void _InfoMembreToCustomReportOptions(MetierDebit Vte, ref CustomReportOptions Opts) 
        {
            if (Vte.IsCarte())
            {
                _InfoMembre2ToCustomReportOptions(Vte.MetierCarteClient, ref Opts);
                // With no codes, code_client stays unset and the bag keeps only what the member
                // helper added.
                if (Vte.MetierCarteClient.GetCodes().Count > 0) Opts.Set("code_client", Vte.MetierCarteClient.GetCodes()[0].Code.FormatageCodeBarre());
            }
        }

        /// <summary>
        /// Legacy TLigVte path; the card must be non-null and read successfully before anything is
        /// added.
        /// </summary>
        [Obsolete("Utiliser MetierDebit à la place de TLigVte")]
        void _InfoMembreToCustomReportOptions(TLigVte Vte, ref CustomReportOptions Opts)
        {
            if ((Vte.Carte != null) && Vte.Carte.ReadOk())
            {
                _InfoMembre2ToCustomReportOptions(Vte.Carte.Membre, ref Opts);
                // Uses the first entry of CodeCartes, formatted as a barcode, like the debit
                // overload.
                if (Vte.Carte.CodeCartes.Count > 0) Opts.Set("code_client", Vte.Carte.CodeCartes[0].Code.Code.FormatageCodeBarre());
            }
        }

        void _InfoMembre2ToCustomReportOptions(torbeZo.MetierCarteClient Membre, ref CustomReportOptions Opts)
        {
            // Adds ident, nom and prenom only when the card has a member; otherwise the bag is
            // left as it was.
            if (Membre.IsMembre())
            {
                Opts.Set("ident", Membre.GetMembreIdent());
                Opts.Set("nom", Membre.GetMembreNom());
                Opts.Set("prenom", Membre.GetMembrePrenom());
            }
        }

        /// <summary>
        /// Legacy LMembre path; a null or unread member leaves the bag unchanged.
        /// </summary>
        [Obsolete("Utiliser MetierCarteClient à la place de LMembre")]
        void _InfoMembre2ToCustomReportOptions(LMembre Membre, ref CustomReportOptions Opts)
        {
            if ((Membre != null) && Membre.ReadOk())
            {
                Opts.Set("ident", Membre.Ident);
                Opts.Set("nom", Membre.Nom);
                Opts.Set("prenom", Membre.Prenom);
            }
        }
        /// <summary>
        /// A null OptionVente adds nothing, so templates then see none of these keys.
        /// </summary>
        static void _OptionVentesToCustomReportOptions(OptionVente OptionVente, ref CustomReportOptions Opts)
        {
            if (OptionVente != null)
            {
                Opts.Set("caisse", OptionVente.Caisse);
                Opts.Set("code_magasin", OptionVente.Code_Magasin);
                Opts.Set("code_vendeur", OptionVente.Code_Vendeur);
                Opts.Set("date", string.Format("{0:d}", OptionVente.Date_Vte));
                // devise is set only when a currency exists; otherwise the key is absent.
                if (OptionVente.Devise != null)
                    Opts.Set("devise", OptionVente.Devise.Symbole);
                Opts.Set("duplicata", OptionVente.Duplicata);
                Opts.Set("n_debit", OptionVente.N_Debit);
                Opts.Set("no_magasin", OptionVente.No_Magasin);
                // no_facture is always present: the invoice number, or 0 when it is null.
                if (OptionVente.NoFacture != null)
                    Opts.Set("no_facture", OptionVente.NoFacture);
                else
                    Opts.Set("no_facture", 0);
                Opts.Set("nom_magasin", OptionVente.NomMagasin);
                Opts.Set("nom_monnaie", OptionVente.NomMonnaies);
                Opts.Set("nom_monnaie2", OptionVente.NomMonnaies2);
                Opts.Set("nom_societe", OptionVente.NomSociete);
                Opts.Set("sans_prix", OptionVente.SansPrix);
                Opts.Set("symbole_monnaie", OptionVente.SymboleMonnaies);
                Opts.Set("symbole_monnaie2", OptionVente.SymboleMonnaies2);
                Opts.Set("tva", OptionVente.TVA);
                Opts.Set("ville_magasin", OptionVente.VilleMagasin);
            }
        }

        /// <summary>
        /// Bank deposit slip: amount, previous amount and currencies plus sale values, keyed "0".
        /// </summary>
        public override void PrintRemiseBanque(RepGestionBase.ContexteMetier Source, decimal Montant, decimal Ancien, string Monnaies, OptionVente OptionVente)
        {
            var opt = new CustomReportOptions();
            opt.Set("montant", Montant);
            opt.Set("ancien", Ancien);
            opt.Set("monnaies", Monnaies);
            _OptionVentesToCustomReportOptions(OptionVente, ref opt);
            new CustomReport(Source, "REMISE_BANQUE_DEFAUT").BuildAndRender(Source, null, opt, null, "0").Print(PrinterName);
        }

        /// <summary>
        /// Does nothing for this port.
        /// </summary>
        public override void DebutTicket(RepGestionBase.ContexteMetier Source)
        {
        }

        /// <summary>
        /// Same bag as the bank deposit plus the payment type, printed with the blind-count
        /// template.
        /// </summary>
        public override void PrintAveugle(RepGestionBase.ContexteMetier Source, decimal Montant, decimal Ancien, string reglement, string Monnaies, OptionVente OptionVente)
        {
            var opt = new CustomReportOptions();
            opt.Set("montant", Montant);
            opt.Set("ancien", Ancien);
            opt.Set("reglement", reglement);
            opt.Set("monnaies", Monnaies);
            _OptionVentesToCustomReportOptions(OptionVente, ref opt);
            new CustomReport(Source, "REMISE_AVEUGLE_DEFAUT").BuildAndRender(Source, null, opt, null, "0").Print(PrinterName);
        }

        /// <summary>
        /// The options built here are passed to BuildAndRender for the template. After
        /// printing on Bon support, bit 0 of Flag marks the voucher as printed, and the update is
        /// replicated so it is not treated as unprinted again; the voucher's other bits are kept.
        /// </summary>
        public override void PrintBon(RepGestionBase.ContexteMetier Source, TBon Bon, TMembre Membre, TemplateObjet.ParamsControl.TypeParametre.OptionsBon OptionsBon, OptionVente OptionVente)
        {
            // An empty internal number returns before printing, so the voucher flag is not
            // touched.
            if ((Bon.No_Interne == null)  || (Bon.No_Interne == "")) return ;
            var opt = new CustomReportOptions();
            _OptionVentesToCustomReportOptions(OptionVente, ref opt);
            new CustomReport(Source, "BON_CAISSE_DEFAUT").BuildAndRender(Source, null, opt, null, Bon.No_Interne).Print(PrinterName);
            // Example: Flag 0x6 on Bon support becomes 0x7 and is sent on; Flag 0x7, or any other
            // support, sends nothing.
            if (((OptionsBon.Support == TemplateObjet.ParamsControl.TypeParametre.OptionsBon.TSupport.Bon) && ((Bon.Flag & 0x1) == 0)))
            {
                Bon.Flag |= 1;
                // mise a jour du bon
                var I = Bon.InstructionWrite();
                // The written instruction goes out with Synchro priority as a Web job.
                Source.SendToReplicateur(I, RepCommon.Constantes.RepPriorities.Synchro, RepCommon.Constantes.JobTypes.Web);
            }
        }

        /// <summary>
        /// Legacy deferred-cheque voucher: sale values, member identity only when card and member
        /// both exist and read OK, raw amount, short-date deferred date, key "0".
        /// </summary>
        public override void PrintBonCD(RepGestionBase.ContexteMetier Source, TModReg ModReg, OptionVente OptionVente, LCarte Carte)
        {
            var opt = new CustomReportOptions();
            _OptionVentesToCustomReportOptions(OptionVente, ref opt);
            if ((Carte != null) && Carte.ReadOk() && (Carte.Membre != null) && Carte.Membre.ReadOk())
                _InfoMembre2ToCustomReportOptions(Carte.Membre, ref opt);
            opt.Set("montant", ModReg.Rg);
            opt.Set("date_diff", string.Format("{0:d}", ModReg.Date_Dif));
            new CustomReport(Source, "BON_CHEQUEDIFF_CAISSE_DEFAUT").BuildAndRender(Source, null, opt, null, "0").Print(PrinterName);
        }

        public override void PrintBonCD(RepGestionBase.ContexteMetier Source, MetierDebit.ModReg ModReg)
        {
            var opt = new CustomReportOptions();
            // Member identity only for member debits; unlike the legacy overload, no sale options
            // are added.
            if (ModReg.MetierDebit.IsMembre())
                _InfoMembre2ToCustomReportOptions(ModReg.MetierDebit.MetierCarteClient, ref opt);
            // Amount is text in "{0:n}" form, using the group and decimal separators of the day's
            // number format.
            opt.Set("montant", string.Format(ModReg.MetierDebit.MetierJourneeVente.GetNumberFormatInfo(), "{0:n}", ModReg.Rg));
            opt.Set("date_diff", string.Format("{0:d}", ModReg.Date_Dif));
            // Keyed by the payment's No_ModReg value rather than "0".
            new CustomReport(Source, "BON_CHEQUEDIFF_CAISSE_DEFAUT").BuildAndRender(Source, null, opt, null, ModReg.No_ModReg.Value.ToString()).Print(PrinterName);
        }

        public override void PrintSaisieBarre(RepGestionBase.ContexteMetier Source, Params.OptionSaisieBarre Params)
        {
            // No header numbers, null or empty, means nothing to print.
            if (Params.No_Entetes == null || Params.No_Entetes.Count <= 0)
                return;

            string rep_name = "";
            // Maps the entry type to its template; a type not listed keeps the empty name.
            switch (Params.TypeSaisie)
            {
                case TypeSaisie.ChangementPrix:
                    rep_name = "SAISIE_BARRE_PRIX_CAISSE_DEFAUT";
                    break;

                case TypeSaisie.Inventaire:
                    rep_name = "SAISIE_BARRE_INV_CAISSE_DEFAUT";
                    break;

                case TypeSaisie.Livraison:
                    rep_name = "SAISIE_BARRE_REC_CAISSE_DEFAUT";
                    break;

                case TypeSaisie.RetourFournisseur:
                    rep_name = "SAISIE_BARRE_MVT_CAISSE_DEFAUT";
                    break;

                case TypeSaisie.Transfert:
                    rep_name = "SAISIE_BARRE_TRA_CAISSE_DEFAUT";
                    break;
            }
            var rep = new CustomReport(Source, rep_name);
            var opt = new CustomReportOptions();
            _SetParamsBar(Params.OptionsEdition, ref opt);
            // Each header number becomes text, and the array is the key, so one report covers
            // several entries.
            rep.BuildAndRender(Source, null, opt, null, Params.No_Entetes.ConvertAll(n => n.ToString()).ToArray()).Print(PrinterName);
        }

        void _SetParamsBar(Params.ParametrageEditionSaisieBarre ParamsBar, ref CustomReportOptions Opts)
        {
            // Enum settings are passed as their int values; the display flags go in unchanged.
            Opts.Set("crit", (int)ParamsBar.AffichageCriteres);
            Opts.Set("code_modele", ParamsBar.AfficherCodeModele);
            Opts.Set("lib_modele", ParamsBar.AfficherLibelleModele);
            Opts.Set("tri", (int)ParamsBar.TriCriteres);
        }

        /// <summary>
        /// Label printing does nothing on this port, as do the two label methods that follow.
        /// </summary>
        public override void PrintEtiquetteBon(RepGestionBase.ContexteMetier Source, OptionBons OptionsBons)
        {
        }

        public override void PrintEtiquetteClient(RepGestionBase.ContexteMetier Source, OptionClients OptionClients)
        {
        }

        public override void PrintEtiquetteCarteInterne(RepGestionBase.ContexteMetier Source, string No_CP_Carte)
        {
        }

        /// <summary>
        /// Sales report: each filter argument becomes a named value, keyed "0".
        /// </summary>
        public override void EditionDesVente(RepGestionBase.ContexteMetier Source, DateTime DateDeb, DateTime DateFin, List<String> ListMags, bool TouteCaisse, int CaisseDeb, int CaisseFin, bool EditLibelle, bool FiltreH, DateTime HeureDeb, DateTime HeureFin, bool FiltreD, long CodeDeb, long CodeFin)
        {
            var opt = new CustomReportOptions();
            opt.Set("date_deb", string.Format("{0:d}", DateDeb));
            opt.Set("date_fin", string.Format("{0:d}", DateFin));
            // Store codes are passed as an array rather than a list.
            opt.Set("mags", ListMags.ToArray());
            opt.Set("toute_caisse", TouteCaisse);
            opt.Set("caisse_deb", CaisseDeb);
            opt.Set("caisse_fin", CaisseFin);
            opt.Set("edit_lib", EditLibelle);
            opt.Set("filtre_h", FiltreH);
            // Times use the 24-hour "HH:mm" form, so 2:05 PM gives "14:05".
            opt.Set("heure_deb", string.Format("{0:HH:mm}", HeureDeb));
            opt.Set("heure_fin", string.Format("{0:HH:mm}", HeureFin));
            opt.Set("filtre_d", FiltreD);
            opt.Set("code_deb", CodeDeb);
            opt.Set("code_fin", CodeFin);
            new CustomReport(Source, "VENTES_CAISSE_DEFAUT").BuildAndRender(Source, null, opt, null, "0").Print(PrinterName);
        }

        /// <summary>
        /// Defective-item slip carrying the message and the code, keyed "0".
        /// </summary>
        public override void MessageDefectueur(RepGestionBase.ContexteMetier Source, string Message, string Code)
        {
            var opt = new CustomReportOptions();
            opt.Set("message", Message);
            opt.Set("code", Code);
            new CustomReport(Source, "MSG_DEFECTUEUX_CAISSE_DEFAUT").BuildAndRender(Source, null, opt, null, "0").Print(PrinterName);
        }

        public override void TestImpressionTicket(RepGestionBase.ContexteMetier Source)
        {
            // The key is a query text that selects the highest no_ligvte, not a line number.
            new CustomReport(Source, "TICKET_CAISSE_DEFAUT").BuildAndRender(Source, null, null, null, "SELECT no_ligvte FROM ligvte ORDER BY no_ligvte DESC LIMIT 1").Print(PrinterName);
        }

        /// <summary>
        /// Does nothing on this port.
        /// </summary>
        public override void TestImpressionEltron(RepGestionBase.ContexteMetier Source)
        {
        }

        public override void ImpressionTransfert(RepGestionBase.ContexteMetier Source, Params.OptionSaisieBarre OptionSaisieBarre)
        {
            // Transfer ticket; unlike PrintSaisieBarre, No_Entetes is not checked for null or
            // empty before use.
            var rep = new CustomReport(Source, "TRANSFERT_TICKET_DEFAUT");
            var opt = new CustomReportOptions();
            _SetParamsBar(OptionSaisieBarre.OptionsEdition, ref opt);
            rep.BuildAndRender(Source, null, opt, null, OptionSaisieBarre.No_Entetes.ConvertAll(n => n.ToString()).ToArray()).Print(PrinterName);
        }
    }
}
