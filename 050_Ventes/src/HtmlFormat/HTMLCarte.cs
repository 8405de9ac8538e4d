/*
 * Builds an HTML table that summarises a customer loyalty card for the current sale, and returns
 * it as a list of strings from MiniHtmlWriter.GenerationBody. AddCSS supplies style rules keyed by
 * the ids that the table cells carry, so a renamed cell id needs a matching rule change. Two
 * rendering paths exist: one reads a MetierDebit and a MetierCarteClient, and the other, marked
 * Obsolete, reads an LCarte with InfoVente and an optional TLigVte. Both emit rows in the same
 * order: status, card code, expiry and shop warnings, validity, discount and gift rows, last
 * visit, a card-type row, count and sales rows, gift amount and creation date. Row labels come
 * from the Description attributes of eCarte through EnumDescription.ReturnDescription.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using GestionBase.ClassWrite;
using LoadResources;
using Parametre;
using torbeZo;
using evroBex;
using RepCommon;
using TemplateObjet;
using ComponentModel = System.ComponentModel;


namespace Ventes.HtmlFormat
{
	/// <summary>
	/// Stateless: each call builds its own MiniHtmlWriter, so calls do not share output.
	/// </summary>
	internal class HTMLCarte
	{
		/// <summary>
		/// Each member name does two jobs: its ToString text is the cell id (a "th_" prefix marks
		/// the header cell), and its Description is the row label. Invalide and Perime have no
		/// Description because they are only used as cell ids for the full-width warning rows. The
		/// Total_ members are only used as cell ids, so repeating their labels has no visible
		/// effect.
		/// </summary>
		enum eCarte
		{
			[ComponentModel.Description("Carte de fidélisation")]
			Carte,
			[ComponentModel.Description("Nombre d'articles")]
			N_Article,
			[ComponentModel.Description("Nombre de passages")]
			N_Passage,
			[ComponentModel.Description("Ventes totales")]
			Vente,
			[ComponentModel.Description("Nombre d'articles")]
			Total_Article,
			[ComponentModel.Description("Ventes totales")]
			Total_Vente,
			[ComponentModel.Description("Nombre de passages")]
			Total_Passage,
			[ComponentModel.Description("Date de validité")]
			DateValide,
			[ComponentModel.Description("Date de création")]
			DateEmit,
			[ComponentModel.Description("Date du dernier passage")]
			DateDernier,
			[ComponentModel.Description("Nombre de points")]
			Point,
			[ComponentModel.Description("Pourcentage de remise")]
			P100Rem,
			[ComponentModel.Description("Montant en cadeaux")]
			MontantCadeaux,
			Invalide,
			Perime,
			[ComponentModel.Description("Remise accordée")]
			Remise,
			[ComponentModel.Description("Montant des bons cadeaux accordé")]
			BonCadeaux,
			[ComponentModel.Description("Articles en cadeaux accordés")]
			Cadeaux,
			[ComponentModel.Description("Message")]
			Message,
			[ComponentModel.Description("Points cadeaux")]
			PointCadeaux,
			[ComponentModel.Description("Status de la carte")]
			status
		}

		/// <summary>
		/// Appends rules to the caller's list and does not clear it; the numeric cells are
		/// right-aligned by id.
		/// </summary>
		public void AddCSS(List<string> CSS)
		{
			CSS.Add("#n_article {text-align: right;}");
			CSS.Add("#n_passage {text-align: right;}");
			CSS.Add("#vente {text-align: right;}");
			CSS.Add("#total_article {text-align: right;}");
			CSS.Add("#total_passage {text-align: right;}");
			CSS.Add("#total_vente {text-align: right;}");
			CSS.Add("#point {text-align: right;}");
			CSS.Add("#p100rem {text-align: right;}");
			CSS.Add("#montantcadeaux {text-align: right;}");
			// The two column-title widths apply to the Cumule and Total header cells written for
			// fidelite cards.
			CSS.Add("#th_Titre1 {width: 30%;}");
			CSS.Add("#th_Titre2 {width: 30%;}");
			// The expired and invalid-shop rows render as a red, bold, centred banner across the
			// table.
			CSS.Add("#perime {width: 100%;background-color: #ff0000;color:White;font-weight: bold;text-align: center;}");
			CSS.Add("#invalide {width: 100%;background-color: #ff0000;color:White;font-weight: bold;text-align: center;}");
			// The discount, voucher, gift and message rows use the theme's third alert colour,
			// converted to an HTML colour string; the doubled braces are literal braces for
			// string.Format.
			CSS.Add(string.Format("#remise {{color: {0};}}", TemplateObjet.API.HTML.CouleurToHtml(CurrentUser.Params.Theme.ParamsCouleurAlert3Html)));
			CSS.Add(string.Format("#bonCadeaux {{color: {0};}}", TemplateObjet.API.HTML.CouleurToHtml(CurrentUser.Params.Theme.ParamsCouleurAlert3Html)));
			CSS.Add(string.Format("#cadeaux {{color: {0};}}", TemplateObjet.API.HTML.CouleurToHtml(CurrentUser.Params.Theme.ParamsCouleurAlert3Html)));
			CSS.Add(string.Format("#message {{color: {0};}}", TemplateObjet.API.HTML.CouleurToHtml(CurrentUser.Params.Theme.ParamsCouleurAlert3Html)));
		}

		/// <summary>
		/// Uses the card attached to the debit. A null debit yields an empty list and no table.
		/// </summary>
		public List<string> Generation(MetierDebit MetierDebit)
		{
			if (MetierDebit == null)
				return new List<string>();

			return Generation(MetierDebit, MetierDebit.MetierCarteClient);
		}

		/// <summary>
		/// The card comes from the parameter, not from MetierDebit.MetierCarteClient. A null debit
		/// returns an empty list before anything is read.
		/// </summary>
		public List<string> Generation(MetierDebit MetierDebit, MetierCarteClient MetierCarteClient)
		{
			if (MetierDebit == null)
				return new List<string>();

			// The sale day supplies the sale date, the store number and the NumberFormatInfo used
			// by every {0:c} cell below.
			MetierJourneeVente entVte = MetierDebit.MetierJourneeVente;
			MetierCarteClient Carte = MetierCarteClient;
			MiniHtmlWriter html = new MiniHtmlWriter();
			NumberFormatInfo format = entVte.GetNumberFormatInfo();

			// points starts as the floating points remaining on the sale date, and is shown for
			// Point cards. In the fidelite branch, gift points already spent in this debit are
			// subtracted from pointsCadeaux before it is shown.
			int points = Carte.GetPointFlottantRestant(entVte.GetEntVteDateVte());
			int pointsCadeaux = MetierDebit.FPoint;

			html.Table();

			// Declared before the table is opened, but only assigned when the discount row is
			// reached.
			MetierDebit.ModReg mreg = null;
			// The status row appears only when the card has a Card, and it shows that card's title
			// inside a blink element.
			if (Carte.Card != null)
			{
				html.Tr();
				html.Th("th_" + eCarte.status.ToString());
				html.AddBody(EnumDescription.ReturnDescription(eCarte.status));
				html.ThFin();
				html.Td(eCarte.status.ToString(), 2);
				html.AddBody("<blink>" + Carte.Card.title + "</blink>");
				html.TdFin();
				html.TrFin();
			}

			html.Tr();
			html.Th("th_" + eCarte.Carte.ToString());
			html.AddBody(EnumDescription.ReturnDescription(eCarte.Carte));
			html.ThFin();
			// The table has three columns: a header and two data cells. A span of 2 makes a single
			// value fill both data columns.
			html.Td(eCarte.Carte.ToString(), 2);

			List<MetierCarteClient.CodeCarte> listCodeCarte = Carte.GetCodes();
			// Only the first code is shown, formatted as a barcode; with no codes the cell shows
			// the translated "Inconnue".
			if (listCodeCarte.Count > 0)
			{
				html.AddBody(TemplateObjet.API.FormatString.FormatageCodeBarre(listCodeCarte[0].Code));
			}
			else
			{
				html.AddBody(LoadPack.Translate("Inconnue"));
			}
			html.TdFin();
			html.TrFin();

			// The expired banner appears only when a validity date is set and falls before the
			// sale date. For example, a validity date one day before the sale date adds the Périmé
			// row.
			if (Carte.GetCarteClientDateValidite() < entVte.GetEntVteDateVte()
				&& Carte.GetCarteClientDateValidite() != null)
			{
				html.Tr();
				// Warning rows have no header cell; their single cell spans all three columns.
				html.Td(eCarte.Perime.ToString(), 3);
				html.AddBody("<blink>" + LoadPack.Translate("Périmé") + "</blink>");
				html.TrFin();
			}

			// The invalid-shop banner is added when the card type is not valid for the store where
			// the sale takes place.
			if (!Carte.MetierTypeCarteClient.IsMagasin(entVte.GetEntVteNoMagasin()))
			{
				html.Tr();
				html.Td(eCarte.Invalide.ToString(), 3);
				html.AddBody("<blink>" + LoadPack.Translate("Invalide dans ce magasin") + "</blink>");
				html.TrFin();
			}

			// The validity row is independent of the expiry test, so an expired card shows both
			// the banner and its date.
			if (Carte.GetCarteClientDateValidite() != null)
			{
				html.Tr();
				html.Th("th_" + eCarte.DateValide.ToString());
				html.AddBody(EnumDescription.ReturnDescription(eCarte.DateValide));
				html.ThFin();
				html.Td(eCarte.DateValide.ToString(), 2);
				html.AddBody(Carte.GetCarteClientDateValidite().ToString("d"));
				html.TdFin();
				html.TrFin();
			}

			// The discount row shows the amount Rg of the payment entry found with the Remise
			// behaviour, as currency in the sale format. The format string passes through
			// LoadPack.Translate first.
			mreg = MetierDebit.RechercherRemise(ComportementReglement.Remise);
			if (mreg != null)
			{
				html.Tr();
				html.Th("th_" + eCarte.Remise.ToString());
				html.AddBody(EnumDescription.ReturnDescription(eCarte.Remise));
				html.ThFin();
				html.Td(eCarte.Remise.ToString(), 2);
				html.AddBody(string.Format(format, LoadPack.Translate("{0:c}"), mreg.Rg));
				html.TdFin();
				html.TrFin();
			}

			// Voucher, gift-article and message rows are considered only for Point and fidelite
			// card types. The two totals start at zero, and a total that is still zero hides its
			// row.
			if (Carte.MetierTypeCarteClient.GetOptionCarte().ActionCarte == TypeCarte.Point
				|| Carte.MetierTypeCarteClient.GetOptionCarte().ActionCarte == TypeCarte.fidelite)
			{
				decimal montantBonCadeaux = 0;
				int articleEnCadeaux = 0;

				switch (Carte.MetierTypeCarteClient.GetOptionCarte().ActionCarte)
				{
					case TypeCarte.fidelite:
						var fidelite = Carte.MetierTypeCarteClient.GetOptionFidelite();

						// The voucher total is taken only when the fidelite option allows vouchers
						// (Cheque) and the debit is not flagged Cadeaux.
						if (fidelite.Cheque && !MetierDebit.Cadeaux)
						{
							montantBonCadeaux = montantBonCadeaux + MetierDebit.GetTotalMontanBonCadeaux();
						}

						articleEnCadeaux = articleEnCadeaux + MetierDebit.GetTotalArticleCadeaux();

						// Example: 120 gift points, with 30 spent on gift articles, leaves
						// pointsCadeaux at 90, which is the value shown in the gift-points row.
						pointsCadeaux = pointsCadeaux - MetierDebit.GetTotalPointCadeaux(false);

						// The gift-points row is written inside the switch, so when the Cadeau
						// option is on it comes before the voucher and gift-article rows.
						if (fidelite.Cadeau)
						{
							html.Tr();
							html.Th("th_" + eCarte.PointCadeaux.ToString());
							html.AddBody(EnumDescription.ReturnDescription(eCarte.PointCadeaux));
							html.ThFin();
							html.Td(eCarte.PointCadeaux.ToString(), 2);
							html.AddBody(
								string.Format(
									format,
									LoadPack.Translate("{0}"), pointsCadeaux
								)
							);
							html.TdFin();
							html.TrFin();
						}
						break;

					// In this overload, Point cards leave both totals at zero, so they get no
					// voucher or gift-article rows here.
					case TypeCarte.Point:
						break;
				}

				if (montantBonCadeaux != 0)
				{
					html.Tr();
					html.Th("th_" + eCarte.BonCadeaux.ToString());
					html.AddBody(EnumDescription.ReturnDescription(eCarte.BonCadeaux));
					html.ThFin();
					html.Td(eCarte.BonCadeaux.ToString(), 2);
					html.AddBody(
						string.Format(
							format,
							LoadPack.Translate("{0:c}"), montantBonCadeaux
						)
					);
					html.TdFin();
					html.TrFin();
				}

				if (articleEnCadeaux != 0)
				{
					html.Tr();
					html.Th("th_" + eCarte.Cadeaux.ToString());
					html.AddBody(EnumDescription.ReturnDescription(eCarte.Cadeaux));
					html.ThFin();
					html.Td(eCarte.Cadeaux.ToString(), 2);
					html.AddBody(
						string.Format(
							format,
							LoadPack.Translate("{0}"), articleEnCadeaux
						)
					);
					html.TdFin();
					html.TrFin();
				}

				// The message row only states "Activé" when the debit's line label is non-empty;
				// the label text itself is not shown.
				if (MetierDebit.GetLigVteLibelle() != "")
				{
					html.Tr();
					html.Th("th_" + eCarte.Message.ToString());
					html.AddBody(EnumDescription.ReturnDescription(eCarte.Message));
					html.ThFin();
					html.Td(eCarte.Message.ToString(), 2);
					html.AddBody(LoadPack.Translate("Activé"));
					html.TdFin();
					html.TrFin();
				}
			}

			// The last-visit row appears only when the card has a recorded visit date.
			if (Carte.GetCarteClientDatePassage() != null)
			{
				html.Tr();
				html.Th("th_" + eCarte.DateDernier.ToString());
				html.AddBody(EnumDescription.ReturnDescription(eCarte.DateDernier));
				html.ThFin();
				html.Td(eCarte.DateDernier.ToString(), 2);
				html.AddBody(Carte.GetCarteClientDatePassage().ToString("d"));
				html.TdFin();
				html.TrFin();
			}

			// One row depends on the card type. Point shows the remaining points computed at the
			// top; Roulette shows the discount rate; fidelite writes the column titles (empty,
			// Cumule, Total) for the two-value rows that follow. Other types add nothing here.
			switch (Carte.MetierTypeCarteClient.GetOptionCarte().ActionCarte)
			{
				case TypeCarte.Point:
					html.Tr();
					html.Th("th_" + eCarte.Point.ToString());
					html.AddBody(EnumDescription.ReturnDescription(eCarte.Point));
					html.ThFin();
					html.Td(eCarte.Point.ToString(), 2);
					html.AddBody(points.ToString());
					html.TdFin();
					html.TrFin();
					break;

				case TypeCarte.Roulette:
					html.Tr();
					html.Th("th_" + eCarte.P100Rem.ToString());
					html.AddBody(EnumDescription.ReturnDescription(eCarte.P100Rem));
					html.ThFin();
					html.Td(eCarte.P100Rem.ToString(), 2);
					// The stored rate is a whole percentage, and the "P" format multiplies by 100,
					// hence the division. For example, 15 becomes 0.15 and prints as 15 percent in
					// the current culture's style, not the sale's format.
					html.AddBody((Carte.GetCarteClientPRemise() / (decimal)100).ToString("P"));
					html.TdFin();
					html.TrFin();
					break;

				case TypeCarte.fidelite:
					html.Tr();
					html.Th("th_Titre0");
					html.AddBody("");
					html.ThFin();
					html.Th("th_Titre1");
					html.AddBody(LoadPack.Translate("Cumule"));
					html.ThFin();
					html.Th("th_Titre2");
					html.AddBody(LoadPack.Translate("Total"));
					html.ThFin();
					html.TrFin();
					break;
			}

			html.Tr();
			html.Th("th_" + eCarte.N_Article.ToString());
			html.AddBody(EnumDescription.ReturnDescription(eCarte.N_Article));
			html.ThFin();
			// For fidelite cards the row has two cells, the cumulated count under Cumule and the
			// lifetime total under Total. Other types show only the total across both columns. The
			// passage and sales rows below follow the same pattern.
			if (Carte.MetierTypeCarteClient.GetOptionCarte().ActionCarte == TypeCarte.fidelite)
			{
				html.Td(eCarte.N_Article.ToString());
				html.AddBody(Carte.GetCarteClientNArticle().ToString());
				html.TdFin();
				html.Td(eCarte.Total_Article.ToString());
			}
			else
			{
				html.Td(eCarte.Total_Article.ToString(), 2);
			}
			html.AddBody(Carte.GetCarteClientTotalArticle().ToString());
			html.TdFin();
			html.TrFin();

			html.Tr();
			html.Th("th_" + eCarte.N_Passage.ToString());
			html.AddBody(EnumDescription.ReturnDescription(eCarte.N_Passage));
			html.ThFin();
			if (Carte.MetierTypeCarteClient.GetOptionCarte().ActionCarte == TypeCarte.fidelite)
			{
				html.Td(eCarte.N_Passage.ToString());
				html.AddBody(Carte.GetCarteClientNPassage().ToString());
				html.TdFin();
				html.Td(eCarte.Total_Passage.ToString());
			}
			else
			{
				html.Td(eCarte.Total_Passage.ToString(), 2);
			}
			html.AddBody(Carte.GetCarteClientTotalPassage().ToString());
			html.TdFin();
			html.TrFin();

			html.Tr();
			html.Th("th_" + eCarte.Vente.ToString());
			html.AddBody(EnumDescription.ReturnDescription(eCarte.Vente));
			html.ThFin();
			if (Carte.MetierTypeCarteClient.GetOptionCarte().ActionCarte == TypeCarte.fidelite)
			{
				html.Td(eCarte.Vente.ToString());
				// Sales amounts use the untranslated "{0:c}" pattern with the sale's number
				// format.
				html.AddBody(
					string.Format(format, "{0:c}"
						, Carte.GetCarteClientVente()
				));
				html.TdFin();
				html.Td(eCarte.Total_Vente.ToString());
			}
			else
			{
				html.Td(eCarte.Total_Vente.ToString(), 2);
			}
			html.AddBody(
				string.Format(format, "{0:c}"
					, Carte.GetCarteClientTotalVente()
			));
			html.TdFin();
			html.TrFin();

			// The accumulated gift amount is shown only for fidelite cards.
			if (Carte.MetierTypeCarteClient.GetOptionCarte().ActionCarte == TypeCarte.fidelite)
			{
				html.Tr();
				html.Th("th_" + eCarte.MontantCadeaux.ToString());
				html.AddBody(EnumDescription.ReturnDescription(eCarte.MontantCadeaux));
				html.ThFin();
				html.Td(eCarte.MontantCadeaux.ToString(), 2);
				html.AddBody(
					string.Format(format, "{0:c}"
						, Carte.GetCarteClientMontantCadeaux()
				));
				html.TdFin();
				html.TrFin();
			}

			// The creation date row is always written, whatever the card type.
			html.Tr();
			html.Th("th_" + eCarte.DateEmit.ToString());
			html.AddBody(EnumDescription.ReturnDescription(eCarte.DateEmit));
			html.ThFin();
			html.Td(eCarte.DateEmit.ToString(), 2);
			html.AddBody(Carte.GetCarteClientDateEmit().ToString("d"));
			html.TdFin();
			html.TrFin();

			html.TableFin();

			// Only the table body is returned; the caller adds the AddCSS rules separately.
			return html.GenerationBody();
		}

		/// <summary>
		/// Older data model. LigVte may be null, in which case the discount and gift sections are
		/// skipped and the points are not adjusted by a line.
		/// </summary>
		[Obsolete]
		public List<string> Generation(LCarte Carte, InfoVente InfoVente, TLigVte LigVte)
		{
			MiniHtmlWriter html = new MiniHtmlWriter();

			// The culture's number format is cloned so that setting the sale's currency symbol and
			// the user's decimal count leaves the shared culture unchanged.
			NumberFormatInfo format = (NumberFormatInfo)LoadPack.CurrentCulture.NumberFormat.Clone();
			format.CurrencySymbol = InfoVente.SymboleMonetaire;
			format.CurrencyDecimalDigits = CurrentUser.Params.Comportement.TailleDecimal;

			// When a line exists, its N_Point is added to the card's points, and its gift points
			// become the difference from the previous line. For example, an FPoint of 150 with 100
			// on LigVteAvant leaves 50.
			int points = Carte.GetNPoint(InfoVente.Date_Vte, LigVte == null ? null : LigVte.LigVteAvant);
			int pointsCadeaux = 0;

			if (LigVte != null)
			{
				points = points + LigVte.N_Point;
				pointsCadeaux = LigVte.FPoint;
				if (LigVte.LigVteAvant != null)
				{
					pointsCadeaux = pointsCadeaux - LigVte.LigVteAvant.FPoint;
				}
			}

			html.Table();

			if (Carte.Card != null)
			{
				html.Tr();
				html.Th("th_" + eCarte.status.ToString());
				html.AddBody(EnumDescription.ReturnDescription(eCarte.status));
				html.ThFin();
				html.Td(eCarte.status.ToString(), 2);
				html.AddBody("<blink>" + Carte.Card.title + "</blink>");
				html.TdFin();
				html.TrFin();
			}

			html.Tr();
			html.Th("th_" + eCarte.Carte.ToString());
			html.AddBody(EnumDescription.ReturnDescription(eCarte.Carte));
			html.ThFin();
			html.Td(eCarte.Carte.ToString(), 2);

			if (Carte.CodeCartes.Count > 0)
			{
				html.AddBody(TemplateObjet.API.FormatString.FormatageCodeBarre(Carte.CodeCartes[0].Code.Code));
			}
			else
			{
				html.AddBody(LoadPack.Translate("Inconnue"));
			}
			html.TdFin();
			html.TrFin();

			// Here DateTime.MinValue means the card has no validity date, so it plays the role of
			// the null test in the other overload.
			if (Carte.Date_Validite < InfoVente.Date_Vte
				&& Carte.Date_Validite != DateTime.MinValue)
			{
				html.Tr();
				html.Td(eCarte.Perime.ToString(), 3);
				html.AddBody("<blink>" + LoadPack.Translate("Périmé") + "</blink>");
				html.TrFin();
			}

			if (!Carte.TypeCarte.CarteMagasins.MagasinExist(InfoVente.No_Magasin))
			{
				html.Tr();
				html.Td(eCarte.Invalide.ToString(), 3);
				html.AddBody("<blink>" + LoadPack.Translate("Invalide dans ce magasin") + "</blink>");
				html.TrFin();
			}

			if (Carte.Date_Validite != DateTime.MinValue)
			{
				html.Tr();
				html.Th("th_" + eCarte.DateValide.ToString());
				html.AddBody(EnumDescription.ReturnDescription(eCarte.DateValide));
				html.ThFin();
				html.Td(eCarte.DateValide.ToString(), 2);
				html.AddBody(Carte.Date_Validite.ToString("d"));
				html.TdFin();
				html.TrFin();
			}

			if (LigVte != null)
			{
				// A discount whose quarantine state is QED is treated as absent, so no discount
				// row is shown.
				TModReg mreg = LigVte.ModRegs.RechercherRemise(ComportementReglement.Remise);
				if (mreg != null && mreg.Quarantaine == TypeQuarantaine.QED)
				{
					mreg = null;
				}

				if (mreg != null)
				{
					html.Tr();
					html.Th("th_" + eCarte.Remise.ToString());
					html.AddBody(EnumDescription.ReturnDescription(eCarte.Remise));
					html.ThFin();
					html.Td(eCarte.Remise.ToString(), 2);
					html.AddBody(string.Format(format, LoadPack.Translate("{0:c}"), mreg.Rg));
					html.TdFin();
					html.TrFin();
				}

				if (Carte.TypeCarte.OptionCarte.ActionCarte == TypeCarte.Point
					|| Carte.TypeCarte.OptionCarte.ActionCarte == TypeCarte.fidelite)
				{
					decimal montantBonCadeaux = 0;
					int articleEnCadeaux = 0;

					switch (Carte.TypeCarte.OptionCarte.ActionCarte)
					{
						case TypeCarte.fidelite:
							TFidelite fidelite = (TFidelite)Carte.TypeCarte.OptionCarte;
							// An entry with an amount and no article number counts as a voucher
							// worth Montant × Qte (2 × 10 gives 20), but only if Cheque is set and
							// the line is not Cadeaux. An entry with an article number adds Qte
							// articles and removes Point × Qte from the gift points. An entry
							// without an article that fails the voucher test counts nowhere.
							foreach (TLigVte.TInfoCadeaux i in LigVte.ListCadeaux.Values)
							{
								if (fidelite.Cheque && !LigVte.Cadeaux && i.Montant != 0 && i.No_Article == "")
								{
									montantBonCadeaux = montantBonCadeaux + (i.Montant * i.Qte);
								}
								else if (i.No_Article != "")
								{
									articleEnCadeaux = articleEnCadeaux + i.Qte;
									pointsCadeaux = pointsCadeaux - i.Point * i.Qte;
								}
							}

							if (fidelite.Cadeau)
							{
								html.Tr();
								html.Th("th_" + eCarte.PointCadeaux.ToString());
								html.AddBody(EnumDescription.ReturnDescription(eCarte.PointCadeaux));
								html.ThFin();
								html.Td(eCarte.PointCadeaux.ToString(), 2);
								html.AddBody(
									string.Format(
										format,
										LoadPack.Translate("{0}"), pointsCadeaux
									)
								);
								html.TdFin();
								html.TrFin();
							}
							break;

						case TypeCarte.Point:
							// Same split as for fidelite but without the Cadeaux check. Every
							// entry's Point × Qte is taken off the card's points, so the Point row
							// shows the balance after gifts: 200 points and one 100-point voucher
							// leave 100.
							TPoint point = (TPoint)Carte.TypeCarte.OptionCarte;
							foreach (TLigVte.TInfoCadeaux i in LigVte.ListCadeaux.Values)
							{
								if (point.Cheque && i.Montant != 0 && i.No_Article == "")
								{
									montantBonCadeaux = montantBonCadeaux + (i.Montant * i.Qte);
								}
								else if (i.No_Article != "")
								{
									articleEnCadeaux = articleEnCadeaux + i.Qte;
								}

								points = points - i.Point * i.Qte;
							}
							break;
					}

					if (montantBonCadeaux != 0)
					{
						html.Tr();
						html.Th("th_" + eCarte.BonCadeaux.ToString());
						html.AddBody(EnumDescription.ReturnDescription(eCarte.BonCadeaux));
						html.ThFin();
						html.Td(eCarte.BonCadeaux.ToString(), 2);
						html.AddBody(
							string.Format(
								format,
								LoadPack.Translate("{0:c}"), montantBonCadeaux
							)
						);
						html.TdFin();
						html.TrFin();
					}

					if (articleEnCadeaux != 0)
					{
						html.Tr();
						html.Th("th_" + eCarte.Cadeaux.ToString());
						html.AddBody(EnumDescription.ReturnDescription(eCarte.Cadeaux));
						html.ThFin();
						html.Td(eCarte.Cadeaux.ToString(), 2);
						html.AddBody(
							string.Format(
								format,
								LoadPack.Translate("{0}"), articleEnCadeaux
							)
						);
						html.TdFin();
						html.TrFin();
					}

					// As in the other overload, a non-empty message only produces the "Activé"
					// marker.
					if (LigVte.Message != "")
					{
						html.Tr();
						html.Th("th_" + eCarte.Message.ToString());
						html.AddBody(EnumDescription.ReturnDescription(eCarte.Message));
						html.ThFin();
						html.Td(eCarte.Message.ToString(), 2);
						html.AddBody(LoadPack.Translate("Activé"));
						html.TdFin();
						html.TrFin();
					}
				}
			}

			// DateTime.MinValue here stands for no recorded visit.
			if (Carte.Date_Passage != DateTime.MinValue)
			{
				html.Tr();
				html.Th("th_" + eCarte.DateDernier.ToString());
				html.AddBody(EnumDescription.ReturnDescription(eCarte.DateDernier));
				html.ThFin();
				html.Td(eCarte.DateDernier.ToString(), 2);
				html.AddBody(Carte.Date_Passage.ToString("d"));
				html.TdFin();
				html.TrFin();
			}

			switch (Carte.TypeCarte.OptionCarte.ActionCarte)
			{
				case TypeCarte.Point:
					html.Tr();
					html.Th("th_" + eCarte.Point.ToString());
					html.AddBody(EnumDescription.ReturnDescription(eCarte.Point));
					html.ThFin();
					html.Td(eCarte.Point.ToString(), 2);
					html.AddBody(points.ToString());
					html.TdFin();
					html.TrFin();
					break;

				case TypeCarte.Roulette:
					html.Tr();
					html.Th("th_" + eCarte.P100Rem.ToString());
					html.AddBody(EnumDescription.ReturnDescription(eCarte.P100Rem));
					html.ThFin();
					html.Td(eCarte.P100Rem.ToString(), 2);
					// P_Rem is a whole percentage and is divided by 100 before the "P" format, as
					// in the other overload.
					html.AddBody((Carte.P_Rem / (decimal)100).ToString("P"));
					html.TdFin();
					html.TrFin();
					break;

				case TypeCarte.fidelite:
					html.Tr();
					html.Th("th_Titre0");
					html.AddBody("");
					html.ThFin();
					html.Th("th_Titre1");
					html.AddBody(LoadPack.Translate("Cumule"));
					html.ThFin();
					html.Th("th_Titre2");
					html.AddBody(LoadPack.Translate("Total"));
					html.ThFin();
					html.TrFin();
					break;
			}

			html.Tr();
			html.Th("th_" + eCarte.N_Article.ToString());
			html.AddBody(EnumDescription.ReturnDescription(eCarte.N_Article));
			html.ThFin();
			// From here on, rows mirror the other overload, reading LCarte fields directly instead
			// of the MetierCarteClient getters.
			if (Carte.TypeCarte.OptionCarte.ActionCarte == TypeCarte.fidelite)
			{
				html.Td(eCarte.N_Article.ToString());
				html.AddBody(Carte.N_Article.ToString());
				html.TdFin();
				html.Td(eCarte.Total_Article.ToString());
			}
			else
			{
				html.Td(eCarte.Total_Article.ToString(), 2);
			}
			html.AddBody(Carte.Total_Article.ToString());
			html.TdFin();
			html.TrFin();

			html.Tr();
			html.Th("th_" + eCarte.N_Passage.ToString());
			html.AddBody(EnumDescription.ReturnDescription(eCarte.N_Passage));
			html.ThFin();
			if (Carte.TypeCarte.OptionCarte.ActionCarte == TypeCarte.fidelite)
			{
				html.Td(eCarte.N_Passage.ToString());
				html.AddBody(Carte.N_Passage.ToString());
				html.TdFin();
				html.Td(eCarte.Total_Passage.ToString());
			}
			else
			{
				html.Td(eCarte.Total_Passage.ToString(), 2);
			}
			html.AddBody(Carte.Total_Passage.ToString());
			html.TdFin();
			html.TrFin();

			html.Tr();
			html.Th("th_" + eCarte.Vente.ToString());
			html.AddBody(EnumDescription.ReturnDescription(eCarte.Vente));
			html.ThFin();
			if (Carte.TypeCarte.OptionCarte.ActionCarte == TypeCarte.fidelite)
			{
				html.Td(eCarte.Vente.ToString());
				html.AddBody(
					string.Format(format, "{0:c}"
						, Carte.Vente
				));
				html.TdFin();
				html.Td(eCarte.Total_Vente.ToString());
			}
			else
			{
				html.Td(eCarte.Total_Vente.ToString(), 2);
			}
			html.AddBody(
				string.Format(format, "{0:c}"
					, Carte.Total_Vente
			));
			html.TdFin();
			html.TrFin();

			// As in the other overload, the gift amount row is shown only for fidelite cards.
			if (Carte.TypeCarte.OptionCarte.ActionCarte == TypeCarte.fidelite)
			{
				html.Tr();
				html.Th("th_" + eCarte.MontantCadeaux.ToString());
				html.AddBody(EnumDescription.ReturnDescription(eCarte.MontantCadeaux));
				html.ThFin();
				html.Td(eCarte.MontantCadeaux.ToString(), 2);
				html.AddBody(
					string.Format(format, "{0:c}"
						, Carte.Montant_Cadeaux
				));
				html.TdFin();
				html.TrFin();
			}

			html.Tr();
			html.Th("th_" + eCarte.DateEmit.ToString());
			html.AddBody(EnumDescription.ReturnDescription(eCarte.DateEmit));
			html.ThFin();
			html.Td(eCarte.DateEmit.ToString(), 2);
			html.AddBody(Carte.Date_Emit.ToString("d"));
			html.TdFin();
			html.TrFin();

			html.TableFin();

			// Returns the body lines only, like the other overload; styling comes from AddCSS.
			return html.GenerationBody();
		}
	}
}
