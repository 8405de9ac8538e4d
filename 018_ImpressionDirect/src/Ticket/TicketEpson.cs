using System;
using System.Collections.Generic;
using System.Text;
using Port;
using System.Linq;
using System.IO;
using GestionBase.ClassWrite;
using System.Globalization;
using LoadResources;
using TemplateObjet.API;
using evroBex;
using RepCommon;
using logger;

namespace ImpressionDirect.Ticket
{
	/// <summary>
	/// Receipt printer for the IEditPort contract. Output goes through the inherited Open, Command,
	/// WriteLn and WriteSomme helpers. The static members build and cache the shop header shared by
	/// every instance.
	/// </summary>
	public class TicketEpson : TEpson, IEditPort
	{
		public TicketEpson()
		{

		}

		#region Méthode d'interface

		/// <summary>
		/// Entry point. If donnees[0] is a TLigVte, donnees[1] must be an OptionVente. Otherwise
		/// donnees[0] is cast to MetierDebit and donnees[1] to bool, which gives the price-free
		/// flag. Wrong types throw InvalidCastException, and fewer than two items throw
		/// IndexOutOfRangeException.
		/// </summary>
		public void Print(RepGestionBase.ContexteMetier ContexteMetier, params object[] donnees)
		{
			// A null first item fails the is test and is cast to a null MetierDebit, so the second
			// overload then throws its port/parameter exception.
			if (donnees[0] is TLigVte)
				_Print(ContexteMetier, (TLigVte)donnees[0], (OptionVente)donnees[1]);
			else
				_Print(ContexteMetier, (MetierDebit)donnees[0], (bool)donnees[1]);
		}
        #endregion

        #region Ticket Paramétrage NF525

        /// <summary>
        /// Prints the receipt from a TLigVte. Sale lines in quarantine are skipped. All amounts
        /// pass through OptionVente.ToConvert and are formatted with OptionVente.Culture, so the
        /// total, the subtotals and the tax sums use the same converted values that are printed.
        /// </summary>
        [Obsolete]
        void _Print(RepGestionBase.ContexteMetier ContexteMetier, TLigVte LigVte, OptionVente OptionVente)
		{
			// Checked before the try block, so nothing has been opened when this exception is
			// thrown and Close is not called.
			if (!this.IsPort() || LigVte == null)
				throw new UEG_Exception(150994989, LoadPack.Translate(": Erreur de paramétrage sur le port ou le port n'est pas disponible"));
            
            try
			{
				// Open is inside the try so that the finally block closes the port even if any
				// later step throws.
				this.Open();

				// Sent first because DebutTicket issues the printer init, code page and
				// ticket-select commands. It may also feed and cut a pending previous ticket
				// before this one begins.
				TicketEpson.DebutTicket(ContexteMetier, this, OptionVente);
                
				if (OptionVente.SansPrix == true)
					_SSomme = "";

				// A foreign currency on the sale wins over the shop's own currency symbol. The
				// chosen symbol is also used later by WriteModReg and the tax table.
				if (OptionVente.Devise == null)
					_Symbole = OptionVente.SymboleMonnaies.Trim();
				else
					_Symbole = OptionVente.Devise.Symbole.Trim();

				// Works on a clone so that setting the symbol, group separator and digits neither
				// changes the culture's shared format object nor fails on a read-only one.
				_NumberFormatInfo = (NumberFormatInfo)OptionVente.Culture.NumberFormat.Clone();
				_NumberFormatInfo.CurrencySymbol = _Symbole.Trim();
				// An empty group separator keeps amounts narrow. For example, 1234.5 prints
				// without a thousands mark, as 1234 plus the decimals.
				_NumberFormatInfo.CurrencyGroupSeparator = "";
				_NumberFormatInfo.CurrencyDecimalDigits = Parametre.CurrentUser.Params.Comportement.TailleDecimal;

				// Keyed by the line's Taxe1 value. Each entry adds up the TTC and HT amounts for
				// that rate, and these sums feed the tax summary printed near the end.
				Dictionary<decimal, cTva> Tva = new Dictionary<decimal, cTva>();
				this.Command(CodePos.FontBNormal);
				this.SeparateurTiketB();

				// Uses the time of the first detail in its stored order, because sorting happens
				// on a copy later. With no details, the print time is used instead.
				DateTime heure = DateTime.Now;
				if (LigVte.DetVtes.Count > 0)
					heure = LigVte.DetVtes[0].Heure;
				
				// The arguments map as {0} shop code, {1} till, {2} sale date, {3} formatted debit
				// number, {4} vendor code and {5} time. With vendor 12, shop 3, till 1 and a
				// formatted debit of 456, the line starts V12M3C1D456, followed by the date and
				// time.
				this.WriteLn(LoadPack.StringLangFormat(OptionVente.Culture, "V{4}M{0}C{1}D{3} {2:d} {5:t}", OptionVente.Code_Magasin, OptionVente.Caisse, OptionVente.Date_Vte, ProcedureFormatage.PCode(Parametre.CurrentUser.Params, null, Convert.ToInt64(LigVte.N_Debit)), LigVte.Vendeur.Code_Vendeur, heure));

				// The customer block appears only when a card is loaded and readable and client
				// printing is enabled in the options.
				if (LigVte.Carte != null && LigVte.Carte.ReadOk() && ParamIDirect.OptionIDirect.EditeClient == true)
				{
					if (LigVte.Carte.Membre != null && LigVte.Carte.Membre.ReadOk())
					{
                        LMembre Membre = LigVte.Carte.Membre;
						string membre = Membre.Ident.ToUpper() + " " + ProcedureFormatage.PMembre(Parametre.CurrentUser.Params, null, Membre.Nom, Membre.Prenom);
						this.WriteLn(membre.Trim());
					}

                    if (OptionVente.SansPrix == false)
                    {
                        // The card type's end message is a template. Its translated tags become
                        // format items {0} to {4} and are then filled by string.Format, so any
                        // other braces in the configured text would be read as format items.
                        string MessageCarte = LigVte.Carte.TypeCarte.OptionCarte.MessageFin;
                        if (MessageCarte.Trim().Length > 0)
                        {
                            MessageCarte = MessageCarte.Replace(LoadResources.LoadPack.Translate("<NombresPassages>"), "{0}");
                            MessageCarte = MessageCarte.Replace(LoadResources.LoadPack.Translate("<NombresArticles>"), "{1}");
                            MessageCarte = MessageCarte.Replace(LoadResources.LoadPack.Translate("<MontantVentes>"), "{2:c}");
                            MessageCarte = MessageCarte.Replace(LoadResources.LoadPack.Translate("<PourcentageRemise>"), "{3:p}");
                            MessageCarte = MessageCarte.Replace(LoadResources.LoadPack.Translate("<NombresPoints>"), "{4}");
                            // P_Rem is divided by 100 because the p format multiplies by 100, so a
                            // stored 15 prints as 15 %. Points are computed as of the sale date.
                            MessageCarte = string.Format(_NumberFormatInfo, MessageCarte, LigVte.Carte.N_Passage, LigVte.Carte.N_Article, LigVte.Carte.Vente, LigVte.Carte.P_Rem / 100, LigVte.Carte.GetNPoint(OptionVente.Date_Vte, null));
                            this.WriteLn(MessageCarte.Trim());
                        }
                    }
				}

                // Collects the customer orders linked to this sale line. Each one found prints one
                // code line, and no rows means no lines.
                List<string> listno_si_entcdecli = new List<string>();

                ContexteMetier.SQLReader("SELECT no_si_entcdecli FROM ligvtecdecli AS l " +
                                      " WHERE l.no_ligvte IN (" + LigVte.No_Interne + ")",
                  (data) =>
                  {
                      listno_si_entcdecli.Add(data.DataReader.GetString(0));

                  });
                
                foreach (var no_si_entcdecli in listno_si_entcdecli)
				{
                    sydaZo.GestionCdes.CommandeClient commandeClient =  sydaZo.GestionCdes.CommandeClient.CreateFromNoCdeClient(ContexteMetier, no_si_entcdecli);

					string formatcde = "";
                    // Quotes, reservations and orders/appointments each get their own label. Any
                    // other type leaves the format empty, so an empty line is written.
                    switch (commandeClient.CdeClient)
					{
						case RepCommon.TypeCdeClient.Devis:
							formatcde = LoadPack.Translate("Code de devis : {0}");
							break;
						case RepCommon.TypeCdeClient.Reservation:
							formatcde = LoadPack.Translate("Code de réservation : {0}");
							break;
						case RepCommon.TypeCdeClient.Commande:
						case RepCommon.TypeCdeClient.Rendezvous:
							formatcde = LoadPack.Translate("Code de commande : {0}");
							break;
					}
					this.WriteLn(string.Format(formatcde, commandeClient.CodeCdeFormated));
					
				}

				
				// A blank line separates the header and customer block from the item lines.
				this.Command(CodePos.SautLigne);
				decimal Somme = 0;
				int nb = 0;
				// ToList makes a new list, so the sorts below change the print order without
				// reordering LigVte.DetVtes.
				List<TDetVte> listeDetVtes = LigVte.DetVtes.ToList();
				Dictionary<string, string> nosMarque = null;
				// When grouping is on, brand names are needed for the comparer and the group
				// headers. The dictionary first holds each distinct brand number of non-RFS lines
				// with an empty name, then the query fills in the names found.
				if (ParamIDirect.OptionIDirect.TypeRegroupement != TypeRegroupementTicket.AucuneRegroupement)
				{
					nosMarque = new Dictionary<string, string>();

					foreach (TDetVte DetVte in LigVte.DetVtes)
						if (DetVte.IsVteRFS == false && nosMarque.ContainsKey(DetVte.Critmod.Modele.No_Marque) == false)
							nosMarque.Add(DetVte.Critmod.Modele.No_Marque, "");

                    ContexteMetier.SQLReader("SELECT no_marque, nom FROM marque WHERE no_marque IN (" + StringSQL.GenerationIN(nosMarque.Keys) + ")",
                        (data) =>
                        {
                            nosMarque[data.DataReader.GetString(0)] = data.DataReader.GetString(1);
                        });
					// The comparer receives the brand names so it can order lines by the
					// configured grouping.
					TDetVteComparer comparer = new TDetVteComparer(ParamIDirect.OptionIDirect.TypeRegroupement, nosMarque);

					listeDetVtes.Sort(comparer);
				}
				else
				{					
					// Without grouping, lines are ordered by TDetVteEdit.
					listeDetVtes.Sort(new TDetVteEdit());
				}
                // Loop state: libMarqueRfs is the current group header and groupeRfsMarque the
                // previous one, so a header prints only when it changes. groupeEdit is the last
                // edit group, starting at 0, and prixSousTot is the running subtotal of that
                // group.
                string libMarqueRfs = "";
                string groupeRfsMarque = "";
                byte groupeEdit = 0;
                decimal prixSousTot = 0;
                // True when the payments include an entry of the RemiseSurVente kind. Only then is
                // a per-line "Remise article" printed.
                bool EditeRemiseArticle = LigVte.ModRegs.RechercherRemise(ComportementReglement.RemiseSurVente) != null;
                foreach (TDetVte DetVte in listeDetVtes)
				{
                    // Quarantined lines are ignored completely: they are not printed, counted or
                    // added to any total.
                    if (DetVte.Quarantaine != TypeQuarantaine.Quarantaine)
                    {
                        if (OptionVente.SansPrix == false)
                        {
                            // A change of edit group closes the previous group with a "sous TOTAL"
                            // block. For edit groups 0,0,1 the block appears before the third line
                            // and holds the sum of the first two. If the first line is already in
                            // group 1, a subtotal of 0 is printed before it.
                            if (groupeEdit != DetVte.GroupeEdit)
                            {
                                this.BarTotalisationTiketB();
                                this.Command(CodePos.FontAGras);
                                this.WriteSommeTiketA(LoadPack.StringLangFormat(OptionVente.Culture, "sous TOTAL"), prixSousTot);
                                this.Command(CodePos.FontBNormal);
                                this.BarTotalisationTiketB();
                                prixSousTot = 0;
                            }
                            groupeEdit = DetVte.GroupeEdit;
                        }

                        // Only positive quantities add to the article count, so returned lines are
                        // not counted. A line sold in a unit other than Unite counts 1 whatever
                        // its quantity, so a weighed line with QT_Vte 250 adds 1, while 3 pieces
                        // add 3.
                        if (DetVte.QT_Vte > 0)
                        {
                            if (DetVte.Critmod.ReadOk() == true)
                            {
                                if (DetVte.Critmod.Modele.Unite != SystemeMetrique.Unite)
                                    nb++;	// Ajout pour le catering
                                else
                                    nb += DetVte.QT_Vte;
                            }
                            else
                                nb += DetVte.QT_Vte;
                        }

                        // Reset on each line, so with grouping off the header stays empty and
                        // nothing is printed.
                        libMarqueRfs = "";
                        if (ParamIDirect.OptionIDirect.TypeRegroupement != TypeRegroupementTicket.AucuneRegroupement)
                        {
                            // In brand mode, RFS lines fall back to their sub-family label because
                            // they were left out of the brand lookup. RFS mode always uses the
                            // sub-family label.
                            if (ParamIDirect.OptionIDirect.TypeRegroupement == TypeRegroupementTicket.Marque)
                            {
                                if (DetVte.IsVteRFS == false)
                                    libMarqueRfs = nosMarque[DetVte.Critmod.Modele.No_Marque];
                                else
                                    libMarqueRfs = DetVte.Critmod.Modele.Sous_Famille.Libelle;
                            }
                            else if (ParamIDirect.OptionIDirect.TypeRegroupement == TypeRegroupementTicket.RFS)
                                libMarqueRfs = DetVte.Critmod.Modele.Sous_Famille.Libelle;
                            libMarqueRfs = FormatString.Style(libMarqueRfs);
                            // The header is printed in bold only when it differs from the previous
                            // line's header, so consecutive lines of one group share a single
                            // header.
                            if ((groupeRfsMarque == "" || groupeRfsMarque != libMarqueRfs))
                            {
                                this.Command(CodePos.FontBGras);
                                this.WriteLn(libMarqueRfs);
                                this.Command(CodePos.FontBNormal);
                            }
                        }
                        groupeRfsMarque = libMarqueRfs;

                        string libArticle = "";
                        byte decalage = 4;
                        // The line has a discount when the undiscounted amount QT_Vte × PV is
                        // larger in size than PVT. Only then does the label go through
                        // StringLangFormat with the sale culture.
                        if (Math.Abs(DetVte.QT_Vte * DetVte.PV) > Math.Abs(DetVte.PVT))
                            libArticle = LoadPack.StringLangFormat(OptionVente.Culture, "{0}", ParamIDirect.ReturnLibelleArticle(DetVte));
                        else
                            libArticle = ParamIDirect.ReturnLibelleArticle(DetVte);

                        // The converted line total is printed and added to both the ticket sum and
                        // the group subtotal, so the printed figures add up.
                        this.WriteSommeTiketB(libArticle, OptionVente.ToConvert(DetVte.PVT));
                        Somme += OptionVente.ToConvert(DetVte.PVT);
                        prixSousTot += OptionVente.ToConvert(DetVte.PVT);

                        // The first line seen with a given Taxe1 creates its bucket. Later lines
                        // with the same rate add into it.
                        if (!Tva.ContainsKey(DetVte.Taxe1))
                            Tva.Add(DetVte.Taxe1, new cTva(DetVte.Taxe1));
                        cTva tva = Tva[DetVte.Taxe1];
                        tva.TTC += OptionVente.ToConvert(DetVte.PVTTC_Reel);
                        tva.HT += OptionVente.ToConvert(DetVte.PVHT_Reel);

                        if (ParamIDirect.OptionIDirect.InfoArticle == true)
                        {
                            string strCrit = "";
                            // The info line is indented by the article code length plus one, with
                            // a right margin of 11. The passed label is empty, so only category
                            // labels can appear.
                            PrintInfoArt(DetVte.Code.Trim().Length + 1, 11, strCrit, DetVte.Critmod);
                        }

                        // Used when the article cannot be read: unit system 0 and size 1 are
                        // passed to the quantity formatters.
                        SystemeMetrique systeme = 0;
                        int taille = 1;
                        if (DetVte.Critmod.ReadOk() == true)
                        {
                            systeme = DetVte.Critmod.Modele.Unite;
                            taille = DetVte.Critmod.Modele.TailleEnVente;
                        }

                        if (OptionVente.SansPrix == false)
                        {

                            // Round-trips PV through the "n" format, which uses the culture's
                            // number digits. If the value changes, PV has more decimals than
                            // shown, and this line's prices use 4 currency digits. For example,
                            // with 2 digits, 1.2345 reads back as 1.23 and switches to 4 digits,
                            // while 1.5 reads back equal.
                            if (Convert.ToDecimal(DetVte.PV.ToString("n", _NumberFormatInfo), _NumberFormatInfo) != DetVte.PV)
                                _NumberFormatInfo.CurrencyDecimalDigits = 4;
                            else
                                _NumberFormatInfo.CurrencyDecimalDigits = Parametre.CurrentUser.Params.Comportement.TailleDecimal;

                            // The discount rate is one minus the paid share of the full price. PV
                            // 10, quantity 2 and PVT 15 give 1 − 0.75 = 0.25, which prints as 25
                            // %. A zero price or quantity leaves it at 1.
                            decimal remise = 1;
                            if (DetVte.PV != 0 && DetVte.QT_Vte != 0)
                                remise = 1 - Math.Abs(DetVte.PVT / DetVte.PV / DetVte.QT_Vte);
                            string formatRemise = "";
                            // The rate is argument {2} in the status lines below and appears only
                            // when this option adds " à {2:p}". Otherwise the argument is passed
                            // but unused.
                            if (ParamIDirect.OptionIDirect.EditePourcentageRemise)
                                formatRemise = " à {2:p}";

                            // En promo
                            if (DetVte.Statut == StatutVte.Promo)
                                this.WriteLn(string.Format(_NumberFormatInfo, "".PadRight(decalage + 1) + "{0:c} x {1} En promo" + formatRemise, OptionVente.ToConvert(DetVte.PV), ConvertionMetrique.AfficheQte(systeme, DetVte.QT_Vte, taille), remise));
                            // En solde
                            else if (DetVte.Statut == StatutVte.Solde)
                                this.WriteLn(string.Format(_NumberFormatInfo, "".PadRight(decalage + 1) + "{0:c} x {1} En solde" + formatRemise, OptionVente.ToConvert(DetVte.PV), ConvertionMetrique.AfficheQte(systeme, DetVte.QT_Vte, taille), remise));
                            // Remise article
                            else if (DetVte.Statut == StatutVte.Remise)
                                this.WriteLn(string.Format(_NumberFormatInfo, "".PadRight(decalage + 1) + "{0:c} x {1} En remise" + formatRemise, OptionVente.ToConvert(DetVte.PV), ConvertionMetrique.AfficheQte(systeme, DetVte.QT_Vte, taille), remise));
                            else if (DetVte.QT_Vte != 1 || (DetVte.Critmod.ReadOk() && DetVte.Critmod.Modele.Unite != SystemeMetrique.Unite))
                            {
                                if (OptionVente.SansPrix == false)
                                {
                                    // Reached only for lines with no promo, sale or discount
                                    // status whose quantity is not 1 or whose unit is not Unite. A
                                    // single unit at the normal price gets no detail line.
                                    this.WriteLn(string.Format(_NumberFormatInfo, "".PadRight(decalage + 1) + "{0}", ConvertionMetrique.AfficheQtePV(_NumberFormatInfo, systeme, DetVte.QT_Vte, taille, OptionVente.ToConvert(DetVte.PV))));
                                }
                            }
                            // The per-line discount amount is shown only when the sale also
                            // carries a RemiseSurVente payment, as tested before the loop.
                            if (DetVte.Remise != 0 & EditeRemiseArticle == true)
                                this.WriteLn(string.Format(_NumberFormatInfo, "".PadRight(decalage + 1) + "Remise article {0:c}", OptionVente.ToConvert(DetVte.Remise)));

                            // Restores the configured digits so that a 4-digit switch for one line
                            // does not carry over to the next line, the totals or WriteModReg.
                            _NumberFormatInfo.CurrencyDecimalDigits = Parametre.CurrentUser.Params.Comportement.TailleDecimal;
                        }
                        else if (DetVte.QT_Vte != 1 || (DetVte.Critmod.ReadOk() && DetVte.Critmod.Modele.Unite != SystemeMetrique.Unite))
                        {
                            // In price-free mode only the quantity is printed, indented by the
                            // article code length plus one.
                            this.WriteLn(string.Format(_NumberFormatInfo, "".PadRight(DetVte.Code.Trim().Length + 1) + "x {0}", ConvertionMetrique.AfficheQte(systeme, DetVte.QT_Vte, taille)));
                        }
                    }
                }

				if (OptionVente.SansPrix == false)
				{
                    // Closes the last group after the loop. A group still at 0 means no group
                    // change ever happened, so no closing subtotal is printed.
                    if (groupeEdit != 0)
                    {
                        this.BarTotalisationTiketB();
                        this.Command(CodePos.FontAGras);
                        this.WriteSommeTiketA(LoadPack.StringLangFormat(OptionVente.Culture, "sous TOTAL"), prixSousTot);
                        this.Command(CodePos.FontBNormal);
                        prixSousTot = 0;
                    }
                    // Sale-level discounts are subtracted from the sum and printed as negative
                    // lines. They are kept in _Remise so that the payment list below does not
                    // repeat them.
                    List<TModReg> _Remise = LigVte.ModRegs.RechercherRemises(false);
                    foreach (TModReg Remise in _Remise)
					{
						Somme -= OptionVente.ToConvert(Remise.Rg);
						this.WriteSommeTiketB(FormatString.Style(Remise.Reglement.LibelleCourt), -OptionVente.ToConvert(Remise.Rg));
					}

                    // Commercial discounts are handled only when the option is on and its
                    // activation date is on or before the sale date, comparing dates without
                    // times. A payment qualifies when its RemiseSurVente bits equal
                    // RemiseCommercialsurVente and its quarantine state is Identique.
                    if (Parametre.CurrentUser.Params.Comportement.RbRemise && Parametre.CurrentUser.Params.Comportement.DateDActivation.Date <= OptionVente.Date_Vte.Date)
                    {
                        foreach (TModReg ModReg in LigVte.ModRegs)
                            if ((ModReg.Reglement.ComportementReglement & ComportementReglement.RemiseSurVente) == ComportementReglement.RemiseCommercialsurVente
                                && ModReg.Quarantaine == TypeQuarantaine.Identique)
                            {
                                Somme -= OptionVente.ToConvert(ModReg.Rg);
                                this.WriteSommeTiketB(FormatString.Style(ModReg.Reglement.LibelleCourt), -OptionVente.ToConvert(ModReg.Rg));
                                // Added to _Remise so that this payment is treated as a discount
                                // and left out of the payment lines.
                                _Remise.Add(ModReg);
                            }
                    }

                    // The grand total is printed in double-size bold font B. The font is set back
                    // to normal B right after.
                    this.BarTotalisationTiketB();
                    this.Command(CodePos.FontBGrasX2);
                    this.WriteSommeTiketBX2(LoadPack.StringLangFormat(OptionVente.Culture, "TOTAL"), Somme);
                    this.Command(CodePos.FontBNormal);

                    // Payment lines skip quarantined entries, entries already printed as discounts
                    // (found by IndexOf) and zero amounts.
                    foreach (TModReg ModReg in LigVte.ModRegs)
                    {
                        if(ModReg.Quarantaine != TypeQuarantaine.Quarantaine)
                            if (_Remise.IndexOf(ModReg) < 0)
                                if (ModReg.Rg != 0)
                                {
                                    // The short label may contain {0}, which is replaced by the
                                    // second currency name. The symbol is the second currency's
                                    // when the payment has the Monnaie2 flag, and otherwise the
                                    // payment currency's own symbol.
                                    this.WriteModReg(string.Format(FormatString.Style(ModReg.Reglement.LibelleCourt), OptionVente.NomMonnaies2), ModReg.Date_Dif, ModReg.ValeurDevise, (ModReg.Reglement.ComportementReglement & ComportementReglement.Monnaie2) != 0 ? OptionVente.SymboleMonnaies2 : ModReg.Reglement.Monnaies.Symbole, OptionVente.ToConvert(ModReg.Rg));
                                    // For commercial discounts on articles, the sale line's label
                                    // is printed indented under the payment.
                                    if ((ModReg.Reglement.ComportementReglement & ComportementReglement.RemiseSurVente) ==
                                        ComportementReglement.RemiseCommercialsurArticle)
                                    {
                                        this.WriteDecaleTiketB(LigVte.Libelle);
                                    }
                                }
                    }
                }
                // The article count is printed in both priced and price-free modes.
                this.WriteLn(LoadPack.StringLangFormat(OptionVente.Culture, "Nombre d'articles : {0}", nb));

                // {0:d} and {0:t} both format the same print time, giving the date and the hour of
                // the reprint.
                if (OptionVente.Duplicata == true)
				{
					this.WriteLn(LoadPack.StringLangFormat(OptionVente.Culture, "Duplicata du ticket {0:d} {0:t}", DateTime.Now));
				}

				if (OptionVente.SansPrix == false)
				{

					// The tax table prints when either the global option or the sale option asks
					// for it, sorted by CompTva. Its currency format is built from
					// LoadPack.CurrentCulture rather than the sale culture.
					if (ParamIDirect.OptionIDirect.EditeTVA == true || OptionVente.TVA == true)
					{
						List<cTva> ltva = new List<cTva>();
						ltva.AddRange(Tva.Values);
						ltva.Sort(new CompTva());
						NumberFormatInfo strMonaie = (NumberFormatInfo)LoadPack.CurrentCulture.NumberFormat.Clone();
						strMonaie.CurrencySymbol = _Symbole.Trim();
						strMonaie.CurrencyGroupSeparator = "";
						strMonaie.CurrencyDecimalDigits = Parametre.CurrentUser.Params.Comportement.TailleDecimal;
						this.Command(CodePos.FontBGras);
						foreach (cTva tva in ltva)
							this.WriteLn(string.Format("{0} {1}", FormatString.PadRight(LoadPack.StringLangFormat(OptionVente.Culture, "TVA:{0:p} : {1}", tva.Taux - 1, string.Format(strMonaie, "{0:c}", tva.TTC - tva.HT)), ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceB - 10 - 8), FormatString.PadLeft(LoadPack.StringLangFormat(OptionVente.Culture, "HT : {0}", string.Format(strMonaie, "{0:c}", tva.HT)), 17)));
						this.Command(CodePos.FontBNormal);
					}
				}

				// Separates the totals area from the closing lines.
				this.SeparateurTiketB();

				if (ParamIDirect.OptionIDirect.EditeTCaissier == true)
				{
					string Caissier = ProcedureFormatage.PVendeur(Parametre.CurrentUser.Params, null, LigVte.Vendeur.Code_Vendeur, LigVte.Vendeur.Nom, LigVte.Vendeur.Prenom);
					string Message = LoadPack.StringLangFormat(OptionVente.Culture, "Vous avez été servi par  : ");
					// If the message and the cashier name fit on one line together, the message is
					// padded so that the name ends at the right edge. With width 42 and a
					// 10-character name, the message takes 32 characters. Otherwise the message
					// and the right-aligned name go on two lines.
					if (Caissier.Length + Message.Length <= ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceB)
						this.WriteLn(FormatString.PadRight(Message, ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceB - Caissier.Length) + Caissier);
					else
					{
						this.WriteLn(Message);
						this.WriteLn(FormatString.PadLeft(Caissier, ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceB));
					}
				}
				// The sale's own message is printed as it is, before the configured end-of-ticket
				// message.
				if (LigVte.Message != "")
					this.WriteLn(LigVte.Message);
				// The configured closing text is printed centered, one printer line per text line.
				if (ParamIDirect.OptionIDirect.MessageDeFinDeTicket != "")
					this._printMessageB(ParamIDirect.OptionIDirect.MessageDeFinDeTicket);
				this.Command(CodePos.SautLigne);
				// FinTicket runs before the cut. In economic mode it prints the top of the next
				// header ahead of the cut, and otherwise it only feeds blank lines.
				TicketEpson.FinTicket(ContexteMetier, this, OptionVente);
				this.CutTicket();
            }
			finally
			{
				// Runs whether printing succeeded or threw, so the port is not left open.
				this.Close();
			}
		}

		/// <summary>
		/// Prints the same receipt layout from a MetierDebit. Amounts are used without conversion,
		/// text follows LoadPack.CurrentCulture, brand and sub-family labels come from each detail,
		/// and the tax summary is always printed when prices are shown. A test banner appears in
		/// testing mode, and a reprint counter above 1 adds a duplicate notice with the copy
		/// number.
		/// </summary>
		void _Print(RepGestionBase.ContexteMetier ContexteMetier, evroBex.MetierDebit MetierDebit, bool SansPrix)
		{
			// Checked before the try block, so a null debit or an unusable port throws without
			// opening or closing anything.
			if (!this.IsPort() || MetierDebit == null)
				throw new logger.UEG_Exception(150994989, LoadResources.LoadPack.Translate(": Erreur de paramétrage sur le port ou le port n'est pas disponible"));

			try
			{
				this.Open();

				// The header is chosen by the sale's shop number, passed as text to the string
				// overload.
				TicketEpson.DebutTicket(ContexteMetier, this, MetierDebit.MetierJourneeVente.GetEntVteNoMagasin().ToString());

				if (SansPrix == true)
					_SSomme = "";

				// The symbol and number format come from the sales day. WriteModReg uses both
				// later, and the per-line decimal switch below changes the digit count of this
				// format object.
				_Symbole = MetierDebit.MetierJourneeVente.GetSymboleMonnaire().Trim();
				_NumberFormatInfo = MetierDebit.MetierJourneeVente.GetNumberFormatInfo();
				
				Dictionary<decimal, cTva> Tva = new Dictionary<decimal, cTva>();
				this.Command(CodePos.FontBNormal);
				this.SeparateurTiketB();

				DateTime heure = DateTime.Now;
				// Fetched once. The first detail's time is read here, before the list is sorted in
				// place below.
				List<MetierDebit.DetVte> DetVtes = MetierDebit.GetDetVtes();
				if (DetVtes.Count > 0)
					heure = DetVtes[0].Heure;

				// The arguments map as {0} shop code, {1} till, {2} sale date, {3} formatted debit
				// number, {4} cashier code and {5} time, so the line reads
				// V<cashier>M<shop>C<till>D<debit> followed by the date and time.
				this.WriteLn(LoadResources.LoadPack.StringLangFormat(LoadResources.LoadPack.CurrentCulture, "V{4}M{0}C{1}D{3} {2:d} {5:t}", MetierDebit.MetierJourneeVente.GetCodeMagasin(), MetierDebit.MetierJourneeVente.GetEntVteCaisse(), MetierDebit.MetierJourneeVente.GetEntVteDateVte(), ProcedureFormatage.PCode(Parametre.CurrentUser.Params, null, MetierDebit.GetLigVteNDebit()), MetierDebit.GetCaissier().Code_Vendeur, heure));

				// The customer block appears only when the debit has a card and client printing is
				// enabled.
				if (MetierDebit.IsCarte() && ParamIDirect.OptionIDirect.EditeClient == true)
				{
					if (MetierDebit.IsMembre())
					{
						string membre = MetierDebit.MetierCarteClient.GetMembreIdent().ToUpper() + " " + ProcedureFormatage.PMembre(Parametre.CurrentUser.Params, null, MetierDebit.MetierCarteClient.GetMembreNom(), MetierDebit.MetierCarteClient.GetMembrePrenom());
						this.WriteLn(membre.Trim());
					}
                    if (SansPrix == false)
                    {
                        // The end message template gets its translated tags turned into format
                        // items {0} to {4}. The remise percentage is divided by 100 to suit the p
                        // format, and the remaining points are taken as of the sale date.
                        string MessageCarte = MetierDebit.MetierCarteClient.MetierTypeCarteClient.GetOptionCarte().MessageFin;
                        if (MessageCarte.Trim().Length > 0)
                        {
                            MessageCarte = MessageCarte.Replace(LoadResources.LoadPack.Translate("<NombresPassages>"), "{0}");
                            MessageCarte = MessageCarte.Replace(LoadResources.LoadPack.Translate("<NombresArticles>"), "{1}");
                            MessageCarte = MessageCarte.Replace(LoadResources.LoadPack.Translate("<MontantVentes>"), "{2:c}");
                            MessageCarte = MessageCarte.Replace(LoadResources.LoadPack.Translate("<PourcentageRemise>"), "{3:p}");
                            MessageCarte = MessageCarte.Replace(LoadResources.LoadPack.Translate("<NombresPoints>"), "{4}");
                            MessageCarte = string.Format(_NumberFormatInfo, MessageCarte, MetierDebit.MetierCarteClient.GetCarteClientNPassage(), MetierDebit.MetierCarteClient.GetCarteClientNArticle(), MetierDebit.MetierCarteClient.GetCarteClientVente(), MetierDebit.MetierCarteClient.GetCarteClientPRemise() / 100, MetierDebit.MetierCarteClient.GetPointFlottantRestant(MetierDebit.MetierJourneeVente.GetEntVteDateVte()));
                            this.WriteLn(MessageCarte.Trim());
                        }
                    }
				}

                // Collects the customer orders linked to this sale line. One code line is printed
                // per order found.
                List<string> listno_si_entcdecli = new List<string>();

                ContexteMetier.SQLReader("SELECT no_si_entcdecli FROM ligvtecdecli AS l " +
                                      " WHERE l.no_ligvte IN (" + MetierDebit.GetLigVteNoLigVte() + ")",
                  (data) =>
                  {
                      listno_si_entcdecli.Add(data.DataReader.GetString(0));

                  });

                foreach (var no_si_entcdecli in listno_si_entcdecli)
				{
                    sydaZo.GestionCdes.CommandeClient commandeClient = sydaZo.GestionCdes.CommandeClient.CreateFromNoCdeClient(ContexteMetier, no_si_entcdecli);

					string formatcde = "";
					// Any order type not listed leaves the format empty, which prints an empty
					// line.
					switch (commandeClient.CdeClient)
					{
						case RepCommon.TypeCdeClient.Devis:
							formatcde = LoadPack.Translate("Code de devis : {0}");
							break;
						case RepCommon.TypeCdeClient.Reservation:
							formatcde = LoadPack.Translate("Code de réservation : {0}");
							break;
						case RepCommon.TypeCdeClient.Commande:
						case RepCommon.TypeCdeClient.Rendezvous:
							formatcde = LoadPack.Translate("Code de commande : {0}");
							break;
					}
					this.WriteLn(string.Format(formatcde, commandeClient.CodeCdeFormated));
				}

				// A blank line before the item lines.
				this.Command(CodePos.SautLigne);
				decimal Somme = 0;
				int nb = 0;
				// The NF525 comparers need only the grouping type because each detail already
				// carries its brand and sub-family labels.
				if (ParamIDirect.OptionIDirect.TypeRegroupement != TypeRegroupementTicket.AucuneRegroupement)
				{
					TDetVteComparerNF525 comparer = new TDetVteComparerNF525(ParamIDirect.OptionIDirect.TypeRegroupement);
					DetVtes.Sort(comparer);
				}
				else
				{
					DetVtes.Sort(new TDetVteEditNF525());
				}
				string libMarqueRfs = "";
				string groupeRfsMarque = "";
                // groupeEdit starts at 0 and prixSousTot holds the current group's running sum, so
                // a subtotal block is printed each time the edit group changes.
                byte groupeEdit = 0;
                decimal prixSousTot = 0;
                // Controls whether the per-line "Remise article" amounts are printed below.
                bool EditeRemiseArticle = MetierDebit.RechercherRemise(ComportementReglement.RemiseSurVente) != null;
                foreach (MetierDebit.DetVte DetVte in DetVtes)
				{
					// In price-free mode group subtotals are not tracked at all.
					if (SansPrix == false)
					{
                        if (groupeEdit != DetVte.GroupeEdit)
                        {
                            this.BarTotalisationTiketB();
                            this.Command(CodePos.FontAGras);
                            this.WriteSommeTiketA(LoadPack.StringLangFormat(LoadPack.CurrentCulture, "sous TOTAL"), prixSousTot);
                            this.Command(CodePos.FontBNormal);
                            this.BarTotalisationTiketB();
                            prixSousTot = 0;
                        }
                        groupeEdit = DetVte.GroupeEdit;
					}
					// Only positive quantities count. Lines in a non-Unite system count 1 per
					// line, and lines without an article description add their full quantity.
					if (DetVte.QT_Vte > 0)
					{
						if (DetVte.IsCritMod == true)
						{
							if (DetVte.SystemeMetrique != SystemeMetrique.Unite)
								nb++;	// Ajout pour le catering
							else
								nb += DetVte.QT_Vte;
						}
						else 
							nb += DetVte.QT_Vte;
					}

					libMarqueRfs = "";
					// The header label comes straight from the detail. Brand mode uses LibMarque,
					// except for RFS lines, which use LibelleRFS.
					if (ParamIDirect.OptionIDirect.TypeRegroupement != TypeRegroupementTicket.AucuneRegroupement)
					{
						if (ParamIDirect.OptionIDirect.TypeRegroupement == TypeRegroupementTicket.Marque)
						{
							if (DetVte.IsVteRFS == false)
								libMarqueRfs = DetVte.LibMarque;
							else
								libMarqueRfs = DetVte.LibelleRFS;
						}
						else if (ParamIDirect.OptionIDirect.TypeRegroupement == TypeRegroupementTicket.RFS)
							libMarqueRfs = DetVte.LibelleRFS;

						libMarqueRfs = FormatString.Style(libMarqueRfs);
						// The header prints only when it differs from the previous line's, so each
						// run of lines with the same label gets one bold header.
						if ((groupeRfsMarque == "" || groupeRfsMarque != libMarqueRfs))
						{
							this.Command(CodePos.FontBGras);
							this.WriteLn(libMarqueRfs);
							this.Command(CodePos.FontBNormal);
						}
					}
					groupeRfsMarque = libMarqueRfs;
					
					string libArticle = "";
					byte decalage = 4;
					// A line whose full price QT_Vte × PV is larger in size than its total PVT,
					// that is a discounted line, has its descriptive label passed through
					// StringLangFormat.
					if (Math.Abs(DetVte.QT_Vte * DetVte.PV) > Math.Abs(DetVte.PVT))
						libArticle = LoadResources.LoadPack.StringLangFormat(LoadResources.LoadPack.CurrentCulture, "{0}", DetVte.FormatDescriptif());
					else
						libArticle = DetVte.FormatDescriptif();

					// PVT is printed and added unconverted to both the ticket sum and the current
					// group subtotal.
					this.WriteSommeTiketB(libArticle, DetVte.PVT);
					Somme += DetVte.PVT;
                    prixSousTot += DetVte.PVT;

					// One bucket per Taxe1 rate, created on first sight, adds up the real TTC and
					// HT amounts for the summary.
					if (!Tva.ContainsKey(DetVte.Taxe1))
						Tva.Add(DetVte.Taxe1, new cTva(DetVte.Taxe1));
					cTva tva = Tva[DetVte.Taxe1];
					tva.TTC += DetVte.PVTTC_Reel;
					tva.HT += DetVte.PVHT_Reel;

					if (ParamIDirect.OptionIDirect.InfoArticle == true)
					{
						string strCrit = "";
						// Prints the category labels from the detail itself, indented by the
						// article code length plus one, with a right margin of 11.
						PrintInfoArt(DetVte.Code.Trim().Length + 1, 11, strCrit, DetVte);
					}

					SystemeMetrique systeme = DetVte.SystemeMetrique;
					int taille = DetVte.TailleEnVente;
					if (SansPrix == false)
					{

						// Uses 4 currency digits for this line when PV has more decimals than the
						// "n" format shows. For example, 2.125 at 2 digits reads back as 2.13 and
						// differs, so 4 digits are used.
						if (Convert.ToDecimal(DetVte.PV.ToString("n", _NumberFormatInfo), _NumberFormatInfo) != DetVte.PV)
							_NumberFormatInfo.CurrencyDecimalDigits = 4;
						else
							_NumberFormatInfo.CurrencyDecimalDigits = Parametre.CurrentUser.Params.Comportement.TailleDecimal;

						// One minus the paid share of the full price. PV 8, quantity 1 and PVT 6
						// give 0.25, printed as 25 % when the percentage option is on. A zero PV
						// or quantity leaves 1.
						decimal remise = 1;
						if (DetVte.PV != 0 && DetVte.QT_Vte != 0)
							remise = 1 - Math.Abs(DetVte.PVT / DetVte.PV / DetVte.QT_Vte);
						string formatRemise = "";
						if (ParamIDirect.OptionIDirect.EditePourcentageRemise)
							formatRemise = " à {2:p}";

						// En promo
						if (DetVte.Statut == StatutVte.Promo)
							this.WriteLn(string.Format(_NumberFormatInfo, "".PadRight(decalage + 1) + "{0:c} x {1} En promo" + formatRemise, DetVte.PV, ConvertionMetrique.AfficheQte(systeme, DetVte.QT_Vte, taille), remise));
						// En solde
						else if (DetVte.Statut == StatutVte.Solde)
							this.WriteLn(string.Format(_NumberFormatInfo, "".PadRight(decalage + 1) + "{0:c} x {1} En solde" + formatRemise, DetVte.PV, ConvertionMetrique.AfficheQte(systeme, DetVte.QT_Vte, taille), remise));
						// Remise article
						else if (DetVte.Statut == StatutVte.Remise)
							this.WriteLn(string.Format(_NumberFormatInfo, "".PadRight(decalage + 1) + "{0:c} x {1} En remise" + formatRemise, DetVte.PV, ConvertionMetrique.AfficheQte(systeme, DetVte.QT_Vte, taille), remise));
						else if (DetVte.QT_Vte != 1 || (DetVte.IsCritMod && DetVte.SystemeMetrique != SystemeMetrique.Unite))
						{
							if (SansPrix == false)
							{
								// Reached for normal-status lines with a quantity other than 1 or
								// a non-Unite unit. It shows the quantity together with the unit
								// price.
								this.WriteLn(string.Format(_NumberFormatInfo, "".PadRight(decalage + 1) + "{0}", ConvertionMetrique.AfficheQtePV(_NumberFormatInfo, systeme, DetVte.QT_Vte, taille, DetVte.PV)));
							}
						}

						if (DetVte.Remise != 0 & EditeRemiseArticle == true)
							this.WriteLn(string.Format(_NumberFormatInfo, "".PadRight(decalage + 1) + "Remise article {0:c}", DetVte.Remise));

						// Restores the configured digit count so that the next line and the totals
						// are not left at 4 digits.
						_NumberFormatInfo.CurrencyDecimalDigits = Parametre.CurrentUser.Params.Comportement.TailleDecimal;
					}
					else if (DetVte.QT_Vte != 1 || (DetVte.IsCritMod && DetVte.SystemeMetrique != SystemeMetrique.Unite))
					{
						// Price-free mode shows only the quantity, indented by the article code
						// length plus one.
						this.WriteLn(string.Format(_NumberFormatInfo, "".PadRight(DetVte.Code.Trim().Length + 1) + "x {0}", ConvertionMetrique.AfficheQte(systeme, DetVte.QT_Vte, taille)));
					}
				}

				// In testing mode a four-line banner is printed after the items and before the
				// totals.
				if (ContexteMetier.TestingMode)
				{
					this.WriteLn("**************************");
					this.WriteLn("TEST DE TICKET");
					this.WriteLn("CE TICKET EST UN PROTOTYPE");
					this.WriteLn("**************************");
				}

				if (SansPrix == false)
				{
                    // Prints the subtotal of the last group when the loop ended inside a non-zero
                    // edit group.
                    if (groupeEdit != 0)
                    {
                        this.BarTotalisationTiketB();
                        this.Command(CodePos.FontAGras);
                        this.WriteSommeTiketA(LoadPack.StringLangFormat(LoadResources.LoadPack.CurrentCulture, "sous TOTAL"), prixSousTot);
                        this.Command(CodePos.FontBNormal);
                        prixSousTot = 0;
                    }
                    // Each discount returned is subtracted from the sum and printed as a negative
                    // line before the total.
                    List<MetierDebit.ModReg> Remises = MetierDebit.GetRemises();
					foreach (MetierDebit.ModReg Remise in Remises)
					{
						Somme -= Remise.Rg;
						this.WriteSommeTiketB(FormatString.Style(Remise.LibelleCourtReg), -Remise.Rg);
					}

					this.BarTotalisationTiketB();
					this.Command(CodePos.FontBGrasX2);
					this.WriteSommeTiketBX2(LoadPack.StringLangFormat(LoadResources.LoadPack.CurrentCulture, "TOTAL"), Somme);
					this.Command(CodePos.FontBNormal);

					// Every non-discount payment returned is printed; no zero or quarantine filter
					// is applied here.
					List<MetierDebit.ModReg> notRemises = MetierDebit.GetNotRemises();
					foreach (MetierDebit.ModReg ModReg in notRemises)
					{
						// The label's {0} becomes the second currency name. The symbol is the
						// second currency's when the Monnaie2 flag is set, and otherwise the
						// symbol of the payment's currency number.
						this.WriteModReg(string.Format(FormatString.Style(ModReg.LibelleCourtReg), MetierDebit.MetierJourneeVente.GetSecondeNomMonnaire()), ModReg.Date_Dif, ModReg.ValeurDevise, (ModReg.ComportementReglement & ComportementReglement.Monnaie2) != 0 ? MetierDebit.MetierJourneeVente.GetSecondeSymboleMonnaire() : MetierDebit.MetierJourneeVente.GetSymboleMonnaire(ModReg.No_Monnaies), ModReg.Rg);
						if ((ModReg.ComportementReglement & ComportementReglement.RemiseSurVente) == ComportementReglement.RemiseCommercialsurArticle)
						{
							WriteDecaleTiketB(MetierDebit.GetLigVteLibelle());
						}
					}
				}

				// The article count is printed whether or not prices are shown.
				this.WriteLn(LoadPack.StringLangFormat(LoadResources.LoadPack.CurrentCulture, "Nombre d'articles : {0}", nb));


				//====================== NF525
				if (MetierDebit.GetLigVteTicket() > 1)
				{
					// Appears only when the ticket counter is above 1. A counter of 3 prints the
					// duplicate line with the current date and time and then "Numéro de copie :
					// 3".
					this.WriteLn(LoadPack.StringLangFormat(LoadResources.LoadPack.CurrentCulture, "Duplicata du ticket {0:d} {0:t}", DateTime.Now));
					this.WriteLn(LoadPack.StringLangFormat(LoadResources.LoadPack.CurrentCulture, "Numéro de copie : {0}", MetierDebit.GetLigVteTicket()));
				}
				//====================== FIN NF525

				if (SansPrix == false)
				{
					// With prices shown, the tax summary is always printed here, sorted by
					// CompTva. Each line has the rate as a percentage of Taux − 1, the tax amount
					// TTC − HT and the right-aligned HT amount.
					List<cTva> ltva = new List<cTva>();
					ltva.AddRange(Tva.Values);
					ltva.Sort(new CompTva());
					NumberFormatInfo strMonaie = (NumberFormatInfo)LoadPack.CurrentCulture.NumberFormat.Clone();
					strMonaie.CurrencySymbol = _Symbole.Trim();
					strMonaie.CurrencyGroupSeparator = "";
					strMonaie.CurrencyDecimalDigits = Parametre.CurrentUser.Params.Comportement.TailleDecimal;
					this.Command(CodePos.FontBGras);
					foreach (cTva tva in ltva)
						this.WriteLn(string.Format("{0} {1}", FormatString.PadRight(LoadResources.LoadPack.StringLangFormat(LoadResources.LoadPack.CurrentCulture, "TVA:{0:p} : {1}", tva.Taux - 1, string.Format(strMonaie, "{0:c}", tva.TTC - tva.HT)), ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceB - 10 - 8), FormatString.PadLeft(LoadResources.LoadPack.StringLangFormat(LoadResources.LoadPack.CurrentCulture, "HT : {0}", string.Format(strMonaie, "{0:c}", tva.HT)), 17)));
					this.Command(CodePos.FontBNormal);
				}

				this.SeparateurTiketB();

				if (ParamIDirect.OptionIDirect.EditeTCaissier == true)
				{
					// The cashier line fits on one line when the message and the name together fit
					// the B width. Otherwise the name goes on its own right-aligned line.
					string Caissier = ProcedureFormatage.PVendeur(Parametre.CurrentUser.Params, null, MetierDebit.GetCaissier().Code_Vendeur, MetierDebit.GetCaissier().Nom, MetierDebit.GetCaissier().Prenom);
					string Message = LoadResources.LoadPack.StringLangFormat(LoadResources.LoadPack.CurrentCulture, "Vous avez été servi par  : ");
					if (Caissier.Length + Message.Length <= ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceB)
						this.WriteLn(FormatString.PadRight(Message, ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceB - Caissier.Length) + Caissier);
					else
					{
						this.WriteLn(Message);
						this.WriteLn(FormatString.PadLeft(Caissier, ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceB));
					}
				}
				// The debit's own message, when not empty, comes before the configured closing
				// text.
				if (MetierDebit.Message != "")
					this.WriteLn(MetierDebit.Message);
				if (ParamIDirect.OptionIDirect.MessageDeFinDeTicket != "")
					this._printMessageB(ParamIDirect.OptionIDirect.MessageDeFinDeTicket);
				this.Command(CodePos.SautLigne);
				// This overload only feeds the configured number of blank lines; it never prints
				// the next header.
				TicketEpson.FinTicket(ContexteMetier, this);
				this.CutTicket();
			}
			finally
			{
				// Always closes the port opened in the try block.
				this.Close();
			}
		}


        #region Affichage des caractéristiques pour les petites impressions

        /// <summary>
        /// Prints one line of up to four category labels for a detail, indented by decalage. Label
        /// lengths plus the indent plus 4 must stay within the B width minus MargeDroite, or the
        /// labels are shortened first.
        /// </summary>
        void PrintInfoArt(int decalage, int MargeDroite, string libMarqueRFS, MetierDebit.DetVte DetVte)
		{
			string cat1 = "";
			string cat2 = "";
			string cat3 = "";
			string cat4 = "";
			
			// Details without an article description keep empty categories, so with an empty
			// libMarqueRFS nothing is printed.
			if (DetVte.IsCritMod == true)
			{
				cat1 = DetVte.Categorie1;
				cat2 = DetVte.Categorie2;
				cat3 = DetVte.Categorie3;
				cat4 = DetVte.Categorie4;
			}

			// Adds 4 to the label lengths and indent before comparing with the limit. With width
			// 42 and margin 11 the limit is 31. An indent of 6 and labels of 10, 8, 6 and 5 give
			// 39, so nb = 39 − 42 + 11 + 1 = 9 characters are removed.
			int size = libMarqueRFS.Length + cat1.Length + cat2.Length + cat3.Length + cat4.Length + decalage + 4;

			if (size > ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceB - MargeDroite)
			{
				int nb = size - ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceB + MargeDroite + 1;
				this.TronqueLibelles(nb, ref libMarqueRFS, ref cat1, ref cat2, ref cat3, ref cat4);
			}

			// Labels are styled after shortening, so the styling does not affect the length count.
			libMarqueRFS = FormatString.StylePrenom(libMarqueRFS);
			cat1 = FormatString.StylePrenom(cat1);
			cat2 = FormatString.StylePrenom(cat2);
			cat3 = FormatString.StylePrenom(cat3);
			cat4 = FormatString.StylePrenom(cat4);

			string buf = FormatString.SansChaineVide(libMarqueRFS, cat1, cat2, cat3, cat4);
			buf = buf.Trim();
			// A line is written only if the combined text is non-empty after trimming.
			if (buf != "")
				this.WriteLn("".PadRight(decalage) + buf);
		}


		/// <summary>
		/// Same layout as the MetierDebit overload, with categories read from the four Niveau
		/// labels of a readable Critmod.
		/// </summary>
		[Obsolete]
		void PrintInfoArt(int decalage, int MargeDroite, string libMarqueRFS, LCritmod Critmod)
		{
			string cat1 = "";
			string cat2 = "";
			string cat3 = "";
			string cat4 = "";


			if (Critmod.ReadOk() == true)
			{
				cat1 = Critmod.Niveau1.Libelle;
				cat2 = Critmod.Niveau2.Libelle;
				cat3 = Critmod.Niveau3.Libelle;
				cat4 = Critmod.Niveau4.Libelle;
			}

			int size = libMarqueRFS.Length + cat1.Length + cat2.Length + cat3.Length + cat4.Length + decalage + 4;

			if (size > ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceB - MargeDroite)
			{
				int nb = size - ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceB + MargeDroite + 1;
				this.TronqueLibelles(nb, ref libMarqueRFS, ref cat1, ref cat2, ref cat3, ref cat4);
			}

			libMarqueRFS = FormatString.StylePrenom(libMarqueRFS);
			cat1 = FormatString.StylePrenom(cat1);
			cat2 = FormatString.StylePrenom(cat2);
			cat3 = FormatString.StylePrenom(cat3);
			cat4 = FormatString.StylePrenom(cat4);

			string buf = FormatString.SansChaineVide(libMarqueRFS, cat1, cat2, cat3, cat4);
			buf = buf.Trim();
			if (buf != "")
				this.WriteLn("".PadRight(decalage) + buf);
		}

		/// <summary>
		/// Shortens labels one character at a time until nb is used up. Each pass first trims the
		/// longer of the label pairs chosen by comparing cat1 to cat2 and then to cat3, and then
		/// the other categories, and trims libMarqueRFS last. For nb 2 with "Chaussures", "Homme",
		/// "Cuir" and an empty cat4, the pass gives "Chaussur." and "Hom." and stops.
		/// </summary>
		void TronqueLibelles(int nb, ref string libMarqueRFS, ref string cat1, ref string cat2, ref string cat3, ref string cat4)
		{
			// The loop repeats full passes while nb is positive. Steps reached after nb hits 0 in
			// a pass leave their labels as they are, because tronque returns 0.
			while (nb > 0)
			{
				if (cat1.Length > cat2.Length)
				{
					if (cat1.Length > cat3.Length)
					{
						if (cat1.Length > cat4.Length)
						{
							nb -= tronque(ref cat1, nb);
							nb -= tronque(ref cat4, nb);
						}
						else
						{
							nb -= tronque(ref cat4, nb);
							nb -= tronque(ref cat1, nb);
						}
						nb -= tronque(ref cat2, nb);
						nb -= tronque(ref cat3, nb);
					}
					else
					{
						if (cat3.Length > cat4.Length)
						{
							nb -= tronque(ref cat3, nb);
							nb -= tronque(ref cat4, nb);
						}
						else
						{
							nb -= tronque(ref cat4, nb);
							nb -= tronque(ref cat3, nb);
						}
						nb -= tronque(ref cat1, nb);
						nb -= tronque(ref cat2, nb);
					}
				}
				else
				{
					if (cat2.Length > cat3.Length)
					{
						if (cat2.Length > cat4.Length)
						{
							nb -= tronque(ref cat2, nb);
							nb -= tronque(ref cat4, nb);
						}
						else
						{
							nb -= tronque(ref cat4, nb);
							nb -= tronque(ref cat2, nb);
						}
						nb -= tronque(ref cat1, nb);
						nb -= tronque(ref cat3, nb);
					}
					else
					{
						if (cat3.Length > cat4.Length)
						{
							nb -= tronque(ref cat3, nb);
							nb -= tronque(ref cat4, nb);
						}
						else
						{
							nb -= tronque(ref cat4, nb);
							nb -= tronque(ref cat3, nb);
						}
						nb -= tronque(ref cat1, nb);
						nb -= tronque(ref cat2, nb);
					}
				}
				nb -= tronque(ref libMarqueRFS, nb);
			}
		}

		/// <summary>
		/// Removes one character from the label when characters are still owed, and returns how
		/// many it counted. When nothing is owed it leaves the label alone and returns 0.
		/// </summary>
		int tronque(ref string chaine, int restant)
		{
			if (restant > 0)
			{
				return this.tronqueLib(ref chaine, 1);
			}
			else
				return 0;
		}
		
		/// <summary>
		/// For labels longer than longueur + 2, cuts longueur + 1 characters and adds a dot. With
		/// longueur 1, "Homme" becomes "Hom.", one character shorter, and 1 is returned. A
		/// three-character label becomes its first two characters plus a dot and returns 0. Labels
		/// of one character or none are left as they are.
		/// </summary>
		int tronqueLib(ref string lib, int longueur)
		{
			if (longueur > 0)
			{
				if (longueur + 2 < lib.Length)
				{
					lib = lib.Substring(0, lib.Length - longueur - 1);
					lib = lib + ".";
					return longueur;
				}
				else if (lib.Length > 1)
				{
					int ret = lib.Length;
					lib = lib.Substring(0, 2);
					// On enlève 3 partout sinon le compteur déborde
					lib = lib + ".";
					// Returns the original length minus 3, the length of the
					// two-character-plus-dot result. For a three-character label that is 0.
					return ret - 3;
				}
				else
					return 0;
			}
			else
				return 0;
		}

		#endregion


		#region Message fin de ticket

		/// <summary>
		/// Splits on '\n' only, so a '\r' from CRLF text stays at the end of each line. The
		/// centering command is sent again before every line.
		/// </summary>
		void _printMessageB(string message)
		{
            string[] split = message.Split('\n');
			//Affichage du message contenue dans les Paramétrages
            foreach (string buf in split)
			{
				// On centre les message du ticket
				this.Command(CodePos.Centrer);
				this.WriteLn(buf);
			}
		}

		#endregion


		/// <summary>
		/// Prints one payment line. The amount is always formatted with the ticket's
		/// _NumberFormatInfo and _Symbole. A non-zero currency amount adds a column formatted with
		/// its own symbol, and a non-empty date adds a 10-character date column before the amounts.
		/// </summary>
		public void WriteModReg(string libelle, DateTime? DataARemettre, decimal? Devise, string Symbole, decimal Montant)
		{
			// A missing symbol, an empty one or the "%nil%" value is shown as "?".
			if (Symbole == null || Symbole == "" || Symbole == "%nil%")
				Symbole = "?";
			Symbole = Symbole.Trim();

			// A null Devise (a payment saved without a currency amount) is a single-currency payment.
			if (Devise == null || Devise == 0)
			{
				// DateTime.MinValue counts as no date. With width 42 and a one-character ticket
				// symbol, the dated line is 19 + 1 + 10 + 1 + 11 = 42 characters and the undated
				// line is 30 + 1 + 11 = 42.
				if (DataARemettre != null && DataARemettre != DateTime.MinValue)
					this.WriteLn(string.Format("{0} {2} {1}", FormatString.PadRight(libelle.ToString(), ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceB - 10 - 12 - _Symbole.Length), FormatString.PadLeft(string.Format(_NumberFormatInfo, "{0:c}", Montant), 10 + _Symbole.Length), FormatString.PadLeft(string.Format("{0:d}", DataARemettre), 10)));
				else
					this.WriteLn(string.Format("{0} {1}", FormatString.PadRight(libelle.ToString(), ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceB - 10 - 1 - _Symbole.Length), FormatString.PadLeft(string.Format(_NumberFormatInfo, "{0:c}", Montant), 10 + _Symbole.Length)));
			}
			else
			{
				// A separate format built from the current culture shows the currency amount with
				// the payment's own symbol and the configured digits. The ticket format is left
				// untouched.
				System.Globalization.NumberFormatInfo _NumberFormatInfoMoniae2 = (NumberFormatInfo)LoadPack.CurrentCulture.NumberFormat.Clone();
				_NumberFormatInfoMoniae2.CurrencySymbol = Symbole.Trim();
				_NumberFormatInfoMoniae2.CurrencyGroupSeparator = "";
				_NumberFormatInfoMoniae2.CurrencyDecimalDigits = Parametre.CurrentUser.Params.Comportement.TailleDecimal;
				if (DataARemettre != null && DataARemettre != DateTime.MinValue)
					this.WriteLn(string.Format("{0} {3} {2} {1}", FormatString.PadRight(libelle.ToString(), ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceB - 20 - 12 - Symbole.Length - _Symbole.Length), FormatString.PadLeft(string.Format(_NumberFormatInfo, "{0:c}", Montant), 10 + _Symbole.Length), FormatString.PadLeft(string.Format(_NumberFormatInfoMoniae2, "{0:c}", Devise), 10 + Symbole.Length), FormatString.PadLeft(string.Format("{0:d}", DataARemettre), 10)));
				else
					this.WriteLn(string.Format("{0} {2} {1}", FormatString.PadRight(libelle.ToString(), ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceB - 20 - 2 - Symbole.Length - _Symbole.Length), FormatString.PadLeft(string.Format(_NumberFormatInfo, "{0:c}", Montant), 10 + _Symbole.Length), FormatString.PadLeft(string.Format(_NumberFormatInfoMoniae2, "{0:c}", Devise), 10 + Symbole.Length)));
			}
		}
		
		#endregion

		/// <summary>
		/// Cached header data for one shop. Lecture becomes true after the first header is built,
		/// and No_Magasin names the shop the cache belongs to. CalculBufferEntete reloads the
		/// fields and the logo when either is out of date.
		/// </summary>
		internal class InfoTicket
		{
			public bool Lecture = false;
			public string No_Magasin = "";
			public string Nom = "";
			public string Adresss1 = "";
			public string Adresss2 = "";
			public string Adresss3 = "";

			public string Code_Postal = "";
			public string Ville = "";
			public string Tel = "";
			public string Fax = "";
			public string Mail = "";
			public string Web = "";
			public string Pays = "";
			public string Province = "";
			public string SocieteNom = "";
			public string Siret = "";
			public string NAF = "";


            public ImpressionDirect.PrintImage.LogoEpson LogoEpson;
        }

		/// <summary>
		/// Static, so every TicketEpson instance and every ticket shares one header cache.
		/// </summary>
		internal static InfoTicket _InfoTicket = new InfoTicket();

		/// <summary>
		/// A relative file name, so it is resolved against the process working directory. It holds
		/// one line: "0", or a shop number whose header was left pending.
		/// </summary>
		const string NameFile = "Buffer Ticket.INT";


		/// <summary>
		/// Starts a ticket. It reads the saved shop number (an unreadable file gives "0"), builds
		/// the header lines and sends init, code page and ticket select. It then prints the part of
		/// the header the previous ticket left owed and saves the new pending number. An empty file
		/// makes ReadLine return null, which is treated as not "0".
		/// </summary>
		[Obsolete]
		public static void DebutTicket(RepGestionBase.ContexteMetier ContexteMetier, CodePos CodePos, OptionVente OptionVente)
		{
			string _No_Pied_Pourec = "0"; 

			if (System.IO.File.Exists(NameFile))
			{
				StreamReader MyFile = null;
				try
				{
					MyFile = new StreamReader(NameFile);
					_No_Pied_Pourec = MyFile.ReadLine();
				}
				catch
				{
					_No_Pied_Pourec = "0";
				}
				finally
				{
					if (MyFile != null)
						MyFile.Close();
				}
			}

			// The header is built before _InfoTicket.No_Magasin is changed below, so the cache
			// check uses the shop of the previous header.
			List<Ligne> lign = CalculBufferEntete(ContexteMetier, CodePos, OptionVente);
			CodePos.Command(ImpressionDirect.CodePos.InitPrint);
			CodePos.CommandCodePage();
			CodePos.Command(ImpressionDirect.CodePos.SelectTicket);

			// Economic mode splits each header at the height SautFin × HauteurLigneNormal. The
			// previous ticket's FinTicket printed the part above that height before its cut, and
			// this call prints the rest.
			if (ParamIDirect.OptionIDirect.Economique == true)
			{
				// Setting the cached shop to the saved one makes a following FinTicket rebuild the
				// header when the shop has changed.
				_InfoTicket.No_Magasin = _No_Pied_Pourec;

				// Appel du pied de ticket d'un changement de Magasin
				if (OptionVente.No_Magasin != _InfoTicket.No_Magasin)
				{
					// A shop change means the pending header top belonged to another shop, so it
					// is closed and cut before this ticket starts.
					FinTicket(ContexteMetier, CodePos, OptionVente);
					CodePos.CutTicket();
				}

				// Calcul de la place ou il faut mettre en-tête et corps du texte
				int taille = 0;
				foreach (Ligne buf in lign)
				{
					taille += buf.Taille;
				}

				// Si il faut rajouter des lignes pour le sauvetage du scotch
				if (taille >= ParamIDirect.OptionIDirect.InformationEpson.SautFin * ParamIDirect.OptionIDirect.InformationEpson.HauteurLigneNormal)
				{
					taille = 0;
					foreach (Ligne buf in lign)
					{
						taille += buf.Taille;
						// Prints only the lines whose cumulative height passes the limit. With a
						// limit of 150 and heights 80, 60, 30, 30 and 30, the cumulative values
						// are 80, 140, 170, 200 and 230, so the last three lines print here.
						if (taille > ParamIDirect.OptionIDirect.InformationEpson.SautFin * ParamIDirect.OptionIDirect.InformationEpson.HauteurLigneNormal)
							CodePos.Write(buf.Donnee);
					}
				}
				// Saves the current shop as pending, so the next ticket knows a header top was
				// printed for it.
				_No_Pied_Pourec = OptionVente.No_Magasin;
			}
			else
			{
				// A pending number means the previous ticket still owes its end feed. The feed and
				// cut are done now and no header is printed for this ticket.
				if (_No_Pied_Pourec != "0")
				{
					// Effectue les saut du scotch qui n'ont pas pu etre effectué avant
					for (int i = 0; i < ParamIDirect.OptionIDirect.InformationEpson.SautFin; i++)
						CodePos.WriteLn("");
					CodePos.CutTicket();
				}
				else
				{
					foreach (Ligne buf in lign)
					{
						CodePos.Write(buf.Donnee);
					}
				}
				// Outside economic mode nothing is left pending after this call.
				_No_Pied_Pourec = "0";
			}
			// Marks the cache as loaded for this shop so the next header for the same shop skips
			// the database.
			_InfoTicket.No_Magasin = OptionVente.No_Magasin;
			_InfoTicket.Lecture = true;
			StreamWriter Buff = null;
			try
			{
				// Overwrites the file rather than appending, so it always holds a single value.
				Buff = new StreamWriter(NameFile, false);
				Buff.WriteLine(_No_Pied_Pourec);
			}
			finally
			{
				if (Buff != null)
					Buff.Close();
			}
		}

		/// <summary>
		/// Starts a ticket for the given shop without the economic split. If the saved value is not
		/// "0", it feeds SautFin lines and cuts instead of printing the header. Otherwise it prints
		/// the full header. Either way it stores "0" afterwards.
		/// </summary>
		public static void DebutTicket(RepGestionBase.ContexteMetier ContexteMetier, CodePos CodePos, string no_magasin)
		{
			string _No_Pied_Pourec = "0";

			if (System.IO.File.Exists(NameFile))
			{
				StreamReader MyFile = null;
				try
				{
					MyFile = new StreamReader(NameFile);
					_No_Pied_Pourec = MyFile.ReadLine();
				}
				catch
				{
					_No_Pied_Pourec = "0";
				}
				finally
				{
					if (MyFile != null)
						MyFile.Close();
				}
			}

			// Built before the cache is updated, so a new shop number triggers a database reload
			// and a new logo.
			List<Ligne> lign = CalculBufferEntete(ContexteMetier, CodePos, no_magasin);
			CodePos.Command(ImpressionDirect.CodePos.InitPrint);
			CodePos.CommandCodePage();
			CodePos.Command(ImpressionDirect.CodePos.SelectTicket);

			if (_No_Pied_Pourec != "0")
			{
				// Effectue les saut du scotch qui n'ont pas pu etre effectué avant
				for (int i = 0; i < ParamIDirect.OptionIDirect.InformationEpson.SautFin; i++)
					CodePos.WriteLn("");
				CodePos.CutTicket();
			}
			else
			{
				foreach (Ligne buf in lign)
				{
					CodePos.Write(buf.Donnee);
				}
			}
			_No_Pied_Pourec = "0";

			// The cache now belongs to this shop, so later headers for it reuse the stored data.
			_InfoTicket.No_Magasin = no_magasin;
			_InfoTicket.Lecture = true;
			StreamWriter Buff = null;
			try
			{
				Buff = new StreamWriter(NameFile, false);
				Buff.WriteLine(_No_Pied_Pourec);
			}
			finally
			{
				if (Buff != null)
					Buff.Close();
			}
		}

		/// <summary>
		/// Stores "0" so that the next DebutTicket prints a full header instead of a feed and cut.
		/// </summary>
		public static void AnnuleBufferEntete()
		{
			StreamWriter Buff = null;
			try
			{
				Buff = new StreamWriter(NameFile, false);
				Buff.WriteLine("0");
			}
			finally
			{
				if (Buff != null)
					Buff.Close();
			}
		}


		/// <summary>
		/// Ends a ticket. In economic mode it pads with blank lines up to the split height, then
		/// prints the header lines that fit within that height, so the next ticket's top is already
		/// above the cut. Otherwise it feeds SautFin blank lines.
		/// </summary>
		[Obsolete]
		public static void FinTicket(RepGestionBase.ContexteMetier ContexteMetier, CodePos CodePos, OptionVente OptionVente)
		{
			if (ParamIDirect.OptionIDirect.Economique == true)
			{
				// Rebuilds the header and resends init, code page and ticket select before writing
				// its top part.
				List<Ligne> lign = CalculBufferEntete(ContexteMetier, CodePos, OptionVente);
				CodePos.Command(ImpressionDirect.CodePos.InitPrint);
				CodePos.CommandCodePage();
				CodePos.Command(ImpressionDirect.CodePos.SelectTicket);

				// Calcul de la place ou il faut mettre en-tête et corps du texte
				int taille = 0;
				foreach (Ligne buf in lign)
					taille += buf.Taille;

				// Saut la place du scotch pour ne pas être assez scotché.
				if (taille < ParamIDirect.OptionIDirect.InformationEpson.SautFin * ParamIDirect.OptionIDirect.InformationEpson.HauteurLigneNormal)
				{
					int Compteur = 0;
					for (int i = 0; i < ParamIDirect.OptionIDirect.InformationEpson.SautFin; i++)
					{
						if (taille + Compteur + ParamIDirect.OptionIDirect.InformationEpson.HauteurLigneNormal > ParamIDirect.OptionIDirect.InformationEpson.SautFin * ParamIDirect.OptionIDirect.InformationEpson.HauteurLigneNormal)
							break;
						else
						{
							Compteur += ParamIDirect.OptionIDirect.InformationEpson.HauteurLigneNormal;
							CodePos.WriteLn("");
						}
					}
					// The header lines are then counted from the blank space already used, so all
					// of them fit: 30 + 100 = 130.
					taille = Compteur;
				}
				else
					taille = 0;
				// Stops at the first line that would pass the limit. The remaining lines are
				// printed by DebutTicket on the next ticket.
				foreach (Ligne buf in lign)
				{
					taille += buf.Taille;
					if (taille > ParamIDirect.OptionIDirect.InformationEpson.SautFin * ParamIDirect.OptionIDirect.InformationEpson.HauteurLigneNormal)
						return;
					CodePos.Write(buf.Donnee);
				}
			}
			else
			{
				for (int i = 0; i < ParamIDirect.OptionIDirect.InformationEpson.SautFin; i++)
					CodePos.WriteLn("");
			}
		}

		/// <summary>
		/// Feeds SautFin blank lines so that the printed content clears the cutter.
		/// </summary>
		public static void FinTicket(RepGestionBase.ContexteMetier ContexteMetier, CodePos CodePos)
		{
            for (int i = 0; i < ParamIDirect.OptionIDirect.InformationEpson.SautFin; i++)
					CodePos.WriteLn("");
		}

		/// <summary>
		/// Builds the header as Ligne buffers gated by the EditeT… options. Shop data is reloaded
		/// only when the cache is empty or belongs to another shop, with quotes doubled inside the
		/// SQL literal. If no row is found, the previous values stay in place.
		/// </summary>
		[Obsolete]
		static List<Ligne> CalculBufferEntete(RepGestionBase.ContexteMetier ContexteMetier, CodePos CodePos, OptionVente OptionVente)
		{
			if (!_InfoTicket.Lecture || _InfoTicket.No_Magasin != OptionVente.No_Magasin)
			{
                ContexteMetier.SQLReader(
					string.Format("SELECT m.no_magasin, m.nom, m.adresse1, m.adresse2, m.adresse3, m.code_postal, m.ville, m.tel1, m.fax, m.Mail1, m.web1, p.pays, p.province " +
					" FROM magasin AS m " +
					" LEFT JOIN pays AS p ON(p.no_pays = m.no_pays) " +
					" WHERE m.no_magasin = '{0}'", (OptionVente.No_Magasin ?? "").Replace("'", "''")),
					(data) => {
						_InfoTicket.Nom = data.DataReader.GetString(1);
						_InfoTicket.Adresss1 = data.DataReader.GetString(2);
						_InfoTicket.Adresss2 = data.DataReader.GetString(3);
						_InfoTicket.Adresss3 = data.DataReader.GetString(4);

						_InfoTicket.Code_Postal = data.DataReader.GetString(5);
						_InfoTicket.Ville = data.DataReader.GetString(6);
						_InfoTicket.Tel = data.DataReader.GetString(7);
						_InfoTicket.Fax = data.DataReader.GetString(8);
						_InfoTicket.Mail = data.DataReader.GetString(9);
						_InfoTicket.Web = data.DataReader.GetString(10);
						_InfoTicket.Pays = data.DataReader.GetString(11);
						_InfoTicket.Province = data.DataReader.GetString(12);
					});
			}
			
			List<Ligne> _Ligne = null;

			// The logo is rebuilt under the same condition as the data, so both are tied to the
			// cached shop number.
			if (!_InfoTicket.Lecture || _InfoTicket.No_Magasin != OptionVente.No_Magasin)
			{
				TicketEpson._InfoTicket.LogoEpson = new ImpressionDirect.PrintImage.LogoEpson();
				TicketEpson._InfoTicket.LogoEpson.CalculBuffeur(ContexteMetier, OptionVente.No_Magasin, CodePos);
			}

			// Bufferisation sous forme de Ligne des entetes
			if (ParamIDirect.OptionIDirect.EditeLogo == true)
				_Ligne = TicketEpson.BufferLogo(ImpressionDirect.PrintImage.LogoEpson.LogoTicket);
			else
				_Ligne = new List<Ligne>();

			Ligne Tampon = null;
			
			if (ParamIDirect.OptionIDirect.EditeTNomMag == true && _InfoTicket.Nom != "")
			{
				// The font is chosen from half the name length. With A width 42 and B width 56, a
				// 30-character name gives 15 < 21 and prints double-size in A. A 50-character name
				// gives 25 < 28 and prints double-size in B. A 70-character name gives 35 < 42 and
				// prints bold A. Longer names use bold B.
				int taille = _InfoTicket.Nom.Length / 2;

				// The name line counts as a normal line plus a logo line in height.
				Tampon = new Ligne(ParamIDirect.OptionIDirect.InformationEpson.HauteurLigneNormal + ParamIDirect.OptionIDirect.InformationEpson.HauteurLigneLogo);
				if (taille < ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceA / 2)
				{
					Tampon.Add(CodePos.FontAGrasX2Y2);
					Tampon.Add(FormatString.Centre(_InfoTicket.Nom.ToUpper(), ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceA / 2));
				}
				else if (taille < ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceB / 2)
				{
					Tampon.Add(CodePos.FontBGrasX2Y2);
					Tampon.Add(FormatString.Centre(_InfoTicket.Nom.ToUpper(), ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceB / 2));
				}
				else if(taille < ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceA)
				{
					Tampon.Add(CodePos.FontAGras);
					Tampon.Add(FormatString.Centre(_InfoTicket.Nom, ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceA));
				}
				else
				{
					Tampon.Add(CodePos.FontBGras);
					Tampon.Add(FormatString.Centre(_InfoTicket.Nom, ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceB));
				}
				Tampon.Add(CodePos.SautLigne);

				_Ligne.Add(Tampon);
			}

			if (ParamIDirect.OptionIDirect.EditeTAdresseMag == true)
			{
				if (_InfoTicket.Adresss1 != "")
				{
					Tampon = new Ligne(ParamIDirect.OptionIDirect.InformationEpson.HauteurLigneNormal);
					Tampon.Add(CodePos.FontBNormal);
					Tampon.Add(FormatString.Centre(FormatString.Style(_InfoTicket.Adresss1), ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceB));
					Tampon.Add(CodePos.SautLigne);
					_Ligne.Add(Tampon);
				}
				if (_InfoTicket.Adresss2 != "")
				{
					Tampon = new Ligne(ParamIDirect.OptionIDirect.InformationEpson.HauteurLigneNormal);
					Tampon.Add(CodePos.FontBNormal);
					Tampon.Add(FormatString.Centre(FormatString.Style(_InfoTicket.Adresss2), ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceB));
					Tampon.Add(CodePos.SautLigne);
					_Ligne.Add(Tampon);
				}
				if (_InfoTicket.Adresss3 != "")
				{
					Tampon = new Ligne(ParamIDirect.OptionIDirect.InformationEpson.HauteurLigneNormal);
					Tampon.Add(CodePos.FontBNormal);
					Tampon.Add(FormatString.Centre(FormatString.Style(_InfoTicket.Adresss3), ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceB));
					Tampon.Add(CodePos.SautLigne);
					_Ligne.Add(Tampon);
				}

				// The postcode and city share one line, printed when either is present.
				if (_InfoTicket.Ville != "" || _InfoTicket.Code_Postal != "")
				{
					Tampon = new Ligne(ParamIDirect.OptionIDirect.InformationEpson.HauteurLigneNormal);
					Tampon.Add(CodePos.FontBNormal);
					Tampon.Add(FormatString.Centre(_InfoTicket.Code_Postal.ToUpper() + " " + FormatString.Style(_InfoTicket.Ville), ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceB));
					Tampon.Add(CodePos.SautLigne);
					_Ligne.Add(Tampon);
				}
			}

			if (ParamIDirect.OptionIDirect.EditeTPaysMag == true)
			{
				// Province, when set, is appended to the country after a comma.
				string Compose = "";
				if (_InfoTicket.Province != "")
					Compose = FormatString.Style(_InfoTicket.Pays) + ", " + FormatString.Style(_InfoTicket.Province);
				else
					Compose = FormatString.Style(_InfoTicket.Pays);

				if (Compose != "")
				{
					Tampon = new Ligne(ParamIDirect.OptionIDirect.InformationEpson.HauteurLigneNormal);
					Tampon.Add(CodePos.FontBNormal);
					Tampon.Add(FormatString.Centre(Compose, ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceB));
					Tampon.Add(CodePos.SautLigne);
					_Ligne.Add(Tampon);
				}

			}

			if (ParamIDirect.OptionIDirect.EditeTTelFaxMag == true)
			{
				string Compose = "";
				// Tel and Fax share one line. Trim removes the leading space when only the fax
				// exists.
				if (_InfoTicket.Tel != "")
					Compose += LoadResources.LoadPack.StringLangFormat(OptionVente.Culture, "Tel: " + _InfoTicket.Tel);
				if (_InfoTicket.Fax != "")
					Compose += LoadResources.LoadPack.StringLangFormat(OptionVente.Culture, " Fax: " + _InfoTicket.Fax);
				Compose = Compose.Trim();

				if (Compose != "")
				{
					Tampon = new Ligne(ParamIDirect.OptionIDirect.InformationEpson.HauteurLigneNormal);
					Tampon.Add(CodePos.FontBNormal);
					Tampon.Add(FormatString.Centre(Compose, ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceB));
					Tampon.Add(CodePos.SautLigne);
					_Ligne.Add(Tampon);
				}
			}

			if (ParamIDirect.OptionIDirect.EditeTMailMag == true && _InfoTicket.Mail != "")
			{
				Tampon = new Ligne(ParamIDirect.OptionIDirect.InformationEpson.HauteurLigneNormal);
				Tampon.Add(CodePos.FontBNormal);
				Tampon.Add(FormatString.Centre(FormatString.Style(_InfoTicket.Mail), ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceB));
				Tampon.Add(CodePos.SautLigne);
				_Ligne.Add(Tampon);
			}

			if (ParamIDirect.OptionIDirect.EditeTWebMag == true && _InfoTicket.Web != "")
			{
				Tampon = new Ligne(ParamIDirect.OptionIDirect.InformationEpson.HauteurLigneNormal);
				Tampon.Add(CodePos.FontBNormal);
				Tampon.Add(FormatString.Centre(_InfoTicket.Web.ToUpper(), ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceB));
				Tampon.Add(CodePos.SautLigne);
				_Ligne.Add(Tampon);
			}
			return _Ligne;
		}

		/// <summary>
		/// Same header builder for the string-shop overload. It also reads the company name, Siret
		/// and NAF. The shop name, first address, postcode/city and the three company lines are
		/// always added. The country is added when non-empty, and only tel/fax, mail and web stay
		/// gated by options.
		/// </summary>
		static List<Ligne> CalculBufferEntete(RepGestionBase.ContexteMetier ContexteMetier, CodePos CodePos, string no_magasin)
		{
			if (!_InfoTicket.Lecture || _InfoTicket.No_Magasin != no_magasin)
			{
                ContexteMetier.SQLReader(
					string.Format("SELECT m.no_magasin, m.nom, m.adresse1, m.adresse2, m.adresse3, m.code_postal, m.ville, m.tel1, m.fax, m.Mail1, m.web1, p.pays, p.province, so.nom, so.siret, so.code_naf " +
					" FROM magasin AS m " +
					" LEFT JOIN pays AS p ON(p.no_pays = m.no_pays) " + 
					" LEFT JOIN societe as so USING(no_societe)" +
					" WHERE m.no_magasin = '{0}'", (no_magasin ?? "").Replace("'", "''")),
					(data) => {
						_InfoTicket.Nom = data.DataReader.GetString(1);
						_InfoTicket.Adresss1 = data.DataReader.GetString(2);
						_InfoTicket.Adresss2 = data.DataReader.GetString(3);
						_InfoTicket.Adresss3 = data.DataReader.GetString(4);

						_InfoTicket.Code_Postal = data.DataReader.GetString(5);
						_InfoTicket.Ville = data.DataReader.GetString(6);
						_InfoTicket.Tel = data.DataReader.GetString(7);
						_InfoTicket.Fax = data.DataReader.GetString(8);
						_InfoTicket.Mail = data.DataReader.GetString(9);
						_InfoTicket.Web = data.DataReader.GetString(10);
						_InfoTicket.Pays = data.DataReader.GetString(11);
						_InfoTicket.Province = data.DataReader.GetString(12);
						_InfoTicket.SocieteNom = data.DataReader.GetString(13);
						_InfoTicket.Siret = data.DataReader.GetString(14);
						_InfoTicket.NAF = data.DataReader.GetString(15);
					});
			}

			List<Ligne> _Ligne = null;

			if (!_InfoTicket.Lecture || _InfoTicket.No_Magasin != no_magasin)
			{
                TicketEpson._InfoTicket.LogoEpson = new ImpressionDirect.PrintImage.LogoEpson();
				TicketEpson._InfoTicket.LogoEpson.CalculBuffeur(ContexteMetier, no_magasin, CodePos);
			}

			// Bufferisation sous forme de Ligne des entetes
			if (ParamIDirect.OptionIDirect.EditeLogo == true)
				_Ligne = TicketEpson.BufferLogo(ImpressionDirect.PrintImage.LogoEpson.LogoTicket);
			else
				_Ligne = new List<Ligne>();

			Ligne Tampon = null;

			// An empty name gives 0, which selects the double-size A font and centers an empty
			// string.
			int taille = _InfoTicket.Nom.Length / 2;

			Tampon = new Ligne(ParamIDirect.OptionIDirect.InformationEpson.HauteurLigneNormal + ParamIDirect.OptionIDirect.InformationEpson.HauteurLigneLogo);
			if (taille < ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceA / 2)
			{
				Tampon.Add(CodePos.FontAGrasX2Y2);
				Tampon.Add(FormatString.Centre(_InfoTicket.Nom.ToUpper(), ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceA / 2));
			}
			else if (taille < ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceB / 2)
			{
				Tampon.Add(CodePos.FontBGrasX2Y2);
				Tampon.Add(FormatString.Centre(_InfoTicket.Nom.ToUpper(), ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceB / 2));
			}
			else if (taille < ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceA)
			{
				Tampon.Add(CodePos.FontAGras);
				Tampon.Add(FormatString.Centre(_InfoTicket.Nom, ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceA));
			}
			else
			{
				Tampon.Add(CodePos.FontBGras);
				Tampon.Add(FormatString.Centre(_InfoTicket.Nom, ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceB));
			}

			Tampon.Add(CodePos.SautLigne);
			_Ligne.Add(Tampon);

			Tampon = new Ligne(ParamIDirect.OptionIDirect.InformationEpson.HauteurLigneNormal);
			Tampon.Add(CodePos.FontBNormal);
			Tampon.Add(FormatString.Centre(FormatString.Style(_InfoTicket.Adresss1), ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceB));
			Tampon.Add(CodePos.SautLigne);
			_Ligne.Add(Tampon);

			if (_InfoTicket.Adresss2 != "")
			{
				Tampon = new Ligne(ParamIDirect.OptionIDirect.InformationEpson.HauteurLigneNormal);
				Tampon.Add(CodePos.FontBNormal);
				Tampon.Add(FormatString.Centre(FormatString.Style(_InfoTicket.Adresss2), ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceB));
				Tampon.Add(CodePos.SautLigne);
				_Ligne.Add(Tampon);
			}

			if (_InfoTicket.Adresss3 != "")
			{
				Tampon = new Ligne(ParamIDirect.OptionIDirect.InformationEpson.HauteurLigneNormal);
				Tampon.Add(CodePos.FontBNormal);
				Tampon.Add(FormatString.Centre(FormatString.Style(_InfoTicket.Adresss3), ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceB));
				Tampon.Add(CodePos.SautLigne);
				_Ligne.Add(Tampon);
			}

			Tampon = new Ligne(ParamIDirect.OptionIDirect.InformationEpson.HauteurLigneNormal);
			Tampon.Add(CodePos.FontBNormal);
			Tampon.Add(FormatString.Centre(_InfoTicket.Code_Postal.ToUpper() + " " + FormatString.Style(_InfoTicket.Ville), ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceB));
			Tampon.Add(CodePos.SautLigne);
			_Ligne.Add(Tampon);

			string Compose = "";
			if (_InfoTicket.Province != "")
				Compose = FormatString.Style(_InfoTicket.Pays) + ", " + FormatString.Style(_InfoTicket.Province);
			else
				Compose = FormatString.Style(_InfoTicket.Pays);

			if (Compose != "")
			{
				Tampon = new Ligne(ParamIDirect.OptionIDirect.InformationEpson.HauteurLigneNormal);
				Tampon.Add(CodePos.FontBNormal);
				Tampon.Add(FormatString.Centre(Compose, ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceB));
				Tampon.Add(CodePos.SautLigne);
				_Ligne.Add(Tampon);
			}

			if (ParamIDirect.OptionIDirect.EditeTTelFaxMag == true)
			{
				Compose = "";
				if (_InfoTicket.Tel != "")
					Compose += LoadResources.LoadPack.StringLangFormat(LoadResources.LoadPack.CurrentCulture, "Tel: " + _InfoTicket.Tel);
				if (_InfoTicket.Fax != "")
					Compose += LoadResources.LoadPack.StringLangFormat(LoadResources.LoadPack.CurrentCulture, " Fax: " + _InfoTicket.Fax);
				Compose = Compose.Trim();

				if (Compose != "")
				{
					Tampon = new Ligne(ParamIDirect.OptionIDirect.InformationEpson.HauteurLigneNormal);
					Tampon.Add(CodePos.FontBNormal);
					Tampon.Add(FormatString.Centre(Compose, ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceB));
					Tampon.Add(CodePos.SautLigne);
					_Ligne.Add(Tampon);
				}
			}

			if (ParamIDirect.OptionIDirect.EditeTMailMag == true && _InfoTicket.Mail != "")
			{
				Tampon = new Ligne(ParamIDirect.OptionIDirect.InformationEpson.HauteurLigneNormal);
				Tampon.Add(CodePos.FontBNormal);
				Tampon.Add(FormatString.Centre(FormatString.Style(_InfoTicket.Mail), ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceB));
				Tampon.Add(CodePos.SautLigne);
				_Ligne.Add(Tampon);
			}

			if (ParamIDirect.OptionIDirect.EditeTWebMag == true && _InfoTicket.Web != "")
			{
				Tampon = new Ligne(ParamIDirect.OptionIDirect.InformationEpson.HauteurLigneNormal);
				Tampon.Add(CodePos.FontBNormal);
				Tampon.Add(FormatString.Centre(_InfoTicket.Web.ToUpper(), ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceB));
				Tampon.Add(CodePos.SautLigne);
				_Ligne.Add(Tampon);
			}

			// The last three lines always print, even when the joined company columns are empty.
			Tampon = new Ligne(ParamIDirect.OptionIDirect.InformationEpson.HauteurLigneNormal);
			Tampon.Add(CodePos.FontBNormal);
			Tampon.Add(FormatString.Centre(_InfoTicket.SocieteNom, ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceB));
			Tampon.Add(CodePos.SautLigne);
			_Ligne.Add(Tampon);

			Tampon = new Ligne(ParamIDirect.OptionIDirect.InformationEpson.HauteurLigneNormal);
			Tampon.Add(CodePos.FontBNormal);
			Tampon.Add(FormatString.Centre(string.Format("Siret : {0}", _InfoTicket.Siret), ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceB));
			Tampon.Add(CodePos.SautLigne);
			_Ligne.Add(Tampon);

			Tampon = new Ligne(ParamIDirect.OptionIDirect.InformationEpson.HauteurLigneNormal);
			Tampon.Add(CodePos.FontBNormal);
			Tampon.Add(FormatString.Centre(string.Format("Code NAF : {0}", _InfoTicket.NAF), ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceB));
			Tampon.Add(CodePos.SautLigne);
			_Ligne.Add(Tampon);

			return _Ligne;
		}

		/// <summary>
		/// Turns each row of the logo table into one Ligne. Each Ligne sets the line spacing to the
		/// logo height, sends the raster command with the row length as two little-endian bytes and
		/// then the row bytes, and finally feeds a line and restores the default spacing. A null
		/// logo gives an empty list.
		/// </summary>
		private static List<Ligne> BufferLogo(byte[,] LogoTicket)
		{
			List<Ligne> _Buff = new List<Ligne>();
			// Cas du sans logo
			if (LogoTicket == null)
				return _Buff;

			Ligne Tampon;

			// Inscription des donnees dans les lignes
			int Longueur = LogoTicket.GetLength(1);
			// On ajoute les commandes d'impression
            for (int i = 0; i < LogoTicket.GetLength(0); i++)
			{
				Tampon = new Ligne(ParamIDirect.OptionIDirect.InformationEpson.HauteurLigneLogo);
				Tampon.Add(CodePos.EspaceLigne);
				// The height is cast to a byte, so only values up to 255 keep their meaning.
				Tampon.Add((byte)ParamIDirect.OptionIDirect.InformationEpson.HauteurLigneLogo);

				Tampon.Add(CodePos.PrintLigneLogoNormal);
				// The low byte comes first. A 384-byte row sends 0x80 then 0x01.
				Tampon.Add((byte)(Longueur & 0xFF));
				Tampon.Add((byte)((Longueur >> 8) & 0xFF));

				for (int j = 0; j < Longueur; j++)
					Tampon.Add(LogoTicket[i, j]);

				Tampon.Add(CodePos.SautLigne);
				Tampon.Add(CodePos.EspaceDefautLigne);
				_Buff.Add(Tampon);
			}

			// On effectue un saut de ligne pour assurer le centrage
			Tampon = new Ligne(ParamIDirect.OptionIDirect.InformationEpson.HauteurLigneNormal);
			Tampon.Add(CodePos.SautLigne);
			_Buff.Add(Tampon);

			return _Buff;
		}

		/// <summary>
		/// One header line: Donnee holds the raw bytes to send, and Taille is the height used by
		/// DebutTicket and FinTicket to decide where the header is split around the cut.
		/// </summary>
		class Ligne
		{
			public int Taille = 0;

			public void Add(byte Byte)
			{
				this.Donnee.Add(Byte);
			}

			public void Add(byte[] Byte)
			{
				foreach (byte buf in Byte)
					this.Donnee.Add(buf);
			}

			/// <summary>
			/// Strings in the array go through the character conversion. Other elements become
			/// bytes with Convert.ToByte, which throws for values above 255.
			/// </summary>
			public void Add(object[] Byte)
			{
				foreach (object buf in Byte)
					if (buf is string)
						this.Add(buf as string);
					else
						this.Donnee.Add(Convert.ToByte(buf));
			}

			/// <summary>
			/// Each character is converted by CodePos.ConvertChar, and each resulting char is
			/// stored as a byte. A char above 255 makes Convert.ToByte throw.
			/// </summary>
			public void Add(string donnees)
			{
				string buffer = donnees;
				foreach (char C in buffer.ToCharArray())
				{
					string buf = CodePos.ConvertChar(C);
					foreach (char Car in buf.ToCharArray())
						this.Donnee.Add(Convert.ToByte(Car));
				}
			}

			// Stock la liste des commandes dans le rectangle
			public List<byte> Donnee = new List<byte>();

			/// <summary>
			/// A line built this way has height 0, so it never moves the split point.
			/// </summary>
			public Ligne()
			{
			}

			public Ligne(int taille)
			{
				this.Taille = taille;
			}

			/// <summary>
			/// Text lines default to the normal line height.
			/// </summary>
			public Ligne(string donnee)
			{
				this.Taille = ParamIDirect.OptionIDirect.InformationEpson.HauteurLigneNormal;
				this.Add(donnee);
			}

			public Ligne(int taille, string donnee)
			{
				this.Taille = taille;
				this.Add(donnee);
			}
		}
    }
}
