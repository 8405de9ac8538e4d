/*
 * Prints a deferred-cheque receipt on the ticket printer: title, store line, sale header, optional
 * customer name, then the deferred amount and its due date. Print chooses between two flows by the
 * type of the first data item. A TModReg, with its OptionVente and LCarte, goes to the method
 * marked Obsolete. Anything else is cast to MetierDebit.ModReg and read through its MetierDebit
 * and MetierJourneeVente. Each flow sets _NumberFormatInfo before the amount line and opens and
 * closes the port around printing in try/finally.
 */
using System;
using System.Globalization;
using Port;
using GestionBase.ClassWrite;
using RepCommon;
using RepGestionBase;
using evroBex;
using Parametre;
using logger;
using LoadResources;
using RepGestionBase.Replication;
using RepCommon.Constantes;
using LienSGBDM;
using GestionBase.ClassWrite.StuctureTable;
using sydaZo.GestionCdes;
using TemplateObjet.API;
using VReport;

namespace ImpressionDirect.Ticket
{
    public class PBonCD : CodePos, Port.IEditPort
    {
        /// <summary>
        /// Currency format for the amount line. The current flow takes it from the sales day, and
        /// the older flow builds it from the culture.
        /// </summary>
        private NumberFormatInfo _NumberFormatInfo;

        public PBonCD()
            : base()
        {
        }

        // ==================================================================
        /// <summary>
        /// Implémentation de l'interface <see cref="Port.IEditPort"/>.
        /// </summary>
        /// <param name="ContexteMetier"></param>
        /// <param name="donnees">
        ///     Modèle d'encaissement : <see cref="GestionBase.ClassWrite.TModReg"/>
        ///     puis les options de vente : <see cref="Port.OptionVente"/> et le
        ///     réglement en cours : <see cref="GestionBase.ClassWrite.LCarte"/>.
        /// </param>
        public void Print(ContexteMetier ContexteMetier, params object[] donnees)
        {
            // A TModReg first item requires an OptionVente at index 1 and an LCarte at index 2.
            // Any other first item, including null, falls through to the cast to
            // MetierDebit.ModReg, which throws InvalidCastException for an unrelated type.
            if (donnees[0] is TModReg)
            {
                this._Print(ContexteMetier,
                    (TModReg)donnees[0],
                    (OptionVente)donnees[1],
                    (LCarte)donnees[2]);
                return;
            }

            this._Print(ContexteMetier, (MetierDebit.ModReg)donnees[0]);
        }

        // ==================================================================
        /// <summary>
        /// Pour imprimer un recu de différé.
        /// </summary>
        /// <param name="ContexteMetier"></param>
        private void _Print(
            ContexteMetier ContexteMetier,
            MetierDebit.ModReg ModReg)
        {
            // The port test comes first, so an unavailable port throws before any sales objects
            // are read.
            if (!this.IsPort())
            {
                throw new UEG_Exception(150994989,
                                        LoadPack.Translate(": Erreur de paramétrage sur le port ou le port n'est pas disponible"));
            }

            // All sale context comes from the payment. Its debit supplies the debit number,
            // cashier and customer, and the debit's sales day supplies store, till, sale date and
            // number format.
            MetierDebit MetierDebit = ModReg.MetierDebit;
            MetierJourneeVente MetierJourneeVente = MetierDebit.MetierJourneeVente;

            _NumberFormatInfo = MetierJourneeVente.GetNumberFormatInfo();

            try
            {
                this.Open();

                this.Command(CodePos.InitPrint);

                CommandCodePage();

                this.Command(CodePos.SelectTicket);
                this.Command(CodePos.FontANormal);

                this.WriteLn(LoadPack.Translate("Bon de chèque différé"));

                this.Command(CodePos.SautLigne);

                this.WriteLn(ProcedureFormatage.PMagasin(CurrentUser.Params, null, MetierJourneeVente.GetCodeMagasin(), MetierJourneeVente.GetNomMagasin(), MetierJourneeVente.GetVilleMagasin(), MetierJourneeVente.GetNomSociete()));

                // The header line carries the cashier's vendor code as {4}, store code {0}, till
                // {1}, formatted debit number {3}, sale date {2} and current time {5}.
                this.WriteLn(LoadPack.StringLangFormat(LoadPack.CurrentCulture,
                                                        "V{4}M{0}C{1}D{3} {2:d} {5:t}",
                                                        MetierJourneeVente.GetCodeMagasin(),
                                                        MetierJourneeVente.GetEntVteCaisse(),
                                                        MetierJourneeVente.GetEntVteDateVte(),
                                                        ProcedureFormatage.PCode(CurrentUser.Params, null, Convert.ToInt64(MetierDebit.GetLigVteNDebit())),
                                                        MetierDebit.GetCaissier().Code_Vendeur,
                                                        DateTime.Now));

                // The customer line needs both a member on the debit and the EditeClient option.
                // Customer codes are not printed in this receipt.
                if (MetierDebit.IsMembre() && ParamIDirect.OptionIDirect.EditeClient)
                {
                    torbeZo.MetierCarteClient LCarte = MetierDebit.MetierCarteClient;
                    string Client = LCarte.GetMembreIdent().ToUpper() + " " + ProcedureFormatage.PMembre(CurrentUser.Params, null, LCarte.GetMembreNom(), LCarte.GetMembrePrenom());

                    this.WriteLn(Client.Trim());
                }

                // Prints the payment amount Rg with the currency format, followed by the deferred
                // date Date_Dif in short-date form.
                this.WriteLn(string.Format(_NumberFormatInfo, "{0:c} {1:d}",
                                                        ModReg.Rg,
                                                        ModReg.Date_Dif));

                this.Command(CodePos.SautLigne);

                // In this flow, FinTicket is called without sale options.
                TicketEpson.FinTicket(ContexteMetier, this);

                CutTicket();
            }
            finally
            {
                this.Close();
            }
        }

        // ==================================================================
        /// <summary>
        /// Pour imprimer un recu de différé.
        /// </summary>
        /// <param name="ContexteMetier"></param>
        [Obsolete]
        private void _Print(
            ContexteMetier ContexteMetier,
            TModReg ModReg,
            OptionVente OptionVente,
            LCarte Carte)
        {
            // Formatage
            this._NumberFormatInfo = (NumberFormatInfo)LoadPack.CurrentCulture.NumberFormat.Clone();
            // Without sale options the culture's own currency symbol stays. Grouping is still
            // removed and the decimals still come from user settings. In this flow the format is
            // built before the port check.
            if (OptionVente != null)
            {
                this._NumberFormatInfo.CurrencySymbol = OptionVente.SymboleMonnaies.Trim();
            }
            this._NumberFormatInfo.CurrencyGroupSeparator = "";
            this._NumberFormatInfo.CurrencyDecimalDigits = CurrentUser.Params.Comportement.TailleDecimal;

            if (!this.IsPort())
            {
                throw new UEG_Exception(150994989, LoadPack.Translate(": Erreur de paramétrage sur le port ou le port n'est pas disponible"));
            }

            try
            {
                this.Open();

                this.Command(CodePos.InitPrint);

                CommandCodePage();

                this.Command(CodePos.SelectTicket);
                this.Command(CodePos.FontANormal);

                this.WriteLn(LoadPack.Translate("Bon de chèque différé"));

                this.Command(CodePos.SautLigne);

                // With sale options, the store line and sale header come from OptionVente. Without
                // them, only the current date and time are printed, centred.
                if (OptionVente != null)
                {
                    this.WriteLn(ProcedureFormatage.PMagasin(CurrentUser.Params, null, OptionVente.Code_Magasin, OptionVente.NomMagasin, OptionVente.VilleMagasin, OptionVente.NomSociete));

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

                // All five conditions must hold: a card that reads, the EditeClient option, and a
                // member on that card that also reads.
                if (Carte != null
                    && Carte.ReadOk()
                    && ParamIDirect.OptionIDirect.EditeClient
                    && Carte.Membre != null
                    && Carte.Membre.ReadOk())
                {
                    LMembre Cli = Carte.Membre;
                    string Client = Cli.Ident.ToUpper() + " " + ProcedureFormatage.PMembre(CurrentUser.Params, null, Cli.Nom, Cli.Prenom);

                    this.WriteLn(Client.Trim());
                }

                this.WriteLn(string.Format(_NumberFormatInfo, "{0:c} {1:d}",
                                                        ModReg.Rg,
                                                        ModReg.Date_Dif));

                this.Command(CodePos.SautLigne);

                // FinTicket receives OptionVente exactly as passed in, which may be null here.
                TicketEpson.FinTicket(ContexteMetier, this, OptionVente);

                CutTicket();
            }
            finally
            {
                // The port is closed even when formatting or writing throws.
                this.Close();
            }
        }
    }
}
