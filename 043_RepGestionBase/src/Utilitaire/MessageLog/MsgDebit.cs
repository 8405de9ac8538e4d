/*
 * Records one debit, meaning its header fields plus four lists: sold lines, payments, and the
 * lines and payments removed during entry. It renders the debit either as an HTML fragment or as a
 * list of semicolon-separated CSV rows. Callers fill the public fields and add to the lists before
 * calling a renderer, and neither renderer changes any field or list. Both outputs follow the same
 * fixed order: header, sold articles, payments, removed articles, removed payments. In HTML an
 * empty list produces no heading at all, and in CSV it produces no rows.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Text;
using RepCommon;
using TemplateObjet.ParamsControl;
using TemplateObjet.API;
using RepGestionBase;
using System.Linq;
using LoadResources;

namespace RepGestionBase.Utilitaire.MessageLog
{
	public class MsgDebit : MsgHtml
	{
		/// <summary>
		/// One sale line. When Code is empty or equals "%nil%", the HTML shows the RFS token
		/// instead of a barcode and the CSV leaves the code column empty. PVU and PVT are printed
		/// exactly as given, and nothing here checks that PVT equals Qte times PVU.
		/// </summary>
		public class MsgDetVte
		{
			public string Code = "";
			public int Qte;
			public decimal PVU;
			public decimal PVT;
			public string RFS = "";
			public int CodeVendeur = -1;
			/// <summary>
			/// Printed only when it is non-empty and differs from the debit's current No_Profil, so
			/// a line sold under the current profile shows no profile mention.
			/// </summary>
			public string No_Profil = "";
		}
		/// <summary>
		/// One payment. Rg is always printed as the amount in store currency. ValeurDevise is shown
		/// only when the behaviour flags include EtrangerRendu or EtrangerEngager, and
		/// EtrangerRendu wins when both are set.
		/// </summary>
		public class MsgReg
		{
			public string Type_Reg = "";
			public decimal Rg;
			/// <summary>
			/// Printed only when the behaviour flags include Code: as a short date in HTML and as
			/// yyyyMMdd in CSV.
			/// </summary>
			public DateTime Date_Dif = DateTime.MinValue;
			public string Code = "";
			/// <summary>
			/// Used, upper-cased, inside the currency token only in the EtrangerEngager case.
			/// </summary>
			public string Monnaies = "";
			public decimal ValeurDevise;
			public string No_Profil = "";
			/// <summary>
			/// Still read by GetComportementReglement whenever CReglement is 0.
			/// </summary>
			[Obsolete]
			public ComportementReglement ComportementReglement;
			/// <summary>
			/// Integer form of the behaviour flags. Any non-zero value replaces the obsolete enum
			/// field.
			/// </summary>
			public int CReglement;
			/// <summary>
			/// HTML prints a nested block for each voucher that is set. CSV has room for only one
			/// voucher, and MsgBonEmit takes precedence over MsgBonRetour.
			/// </summary>
			public MsgBonEmit MsgBonEmit;
			public MsgBonRetour MsgBonRetour;

			/// <summary>
			/// Example: CReglement 0 returns the ComportementReglement field, while CReglement 5
			/// returns (ComportementReglement)5 and ignores the field. A zero flag set therefore
			/// cannot be expressed through CReglement alone.
			/// </summary>
			public ComportementReglement GetComportementReglement()
			{
				if (CReglement == 0)
					return ComportementReglement;
				else
					return (ComportementReglement)CReglement;
			}
		}
		/// <summary>
		/// Voucher created by a payment. A Date_Validite of DateTime.MinValue means there is no
		/// validity date, and both outputs then omit it.
		/// </summary>
		public class MsgBonEmit
		{
			public decimal Montant;
			public string Code = "";
			public DateTime Date_Validite = DateTime.MinValue;
			public uint IdInstruction;
		}
		public class MsgBonRetour
		{
			public decimal Montant;
			public string Code = "";
			public DateTime Date_Validite = DateTime.MinValue;
		}
		/// <summary>
		/// Written through ProcedureFormatage.PCode in both outputs, and also written raw in the
		/// CSV header row.
		/// </summary>
		public long N_Debit;
		public string Nom = "";
		public string Prenom = "";
		public string Code = "";
		public int Caissier = -1;
		/// <summary>
		/// Embedded in the currency and payment tokens, so every amount is tagged with the store it
		/// belongs to.
		/// </summary>
		public int Code_Magasin = -1;
		/// <summary>
		/// Numéro de profil COURANT.
		/// </summary>
		public string No_Profil = "";

		/// <summary>
		/// Precedence in both renderers is Annulation, then DebitEnAttente, then AT. AT is only
		/// consulted when ModificationDebit is false.
		/// </summary>
		public bool DebitEnAttente;
		public bool Annulation;
		public bool ModificationDebit;
		public bool AT;
		/// <summary>
		/// The lists are exposed through getter-only properties and are created here, so they are
		/// never null. Callers add to the same instance rather than replacing it.
		/// </summary>
		private List<MsgDebit.MsgReg> _MsgRegs = new List<MsgReg>();
		public List<MsgDebit.MsgReg> MsgRegs { get { return _MsgRegs; } }
		private List<MsgDebit.MsgDetVte> _MsgDetVtes = new List<MsgDetVte>();
		public List<MsgDebit.MsgDetVte> MsgDetVtes { get { return _MsgDetVtes; } }

		/// <summary>
		/// Removed lines and payments, rendered after the kept ones under their own headings, or as
		/// SD and SR rows in CSV.
		/// </summary>
		private List<MsgDebit.MsgReg> _SupMsgRegs = new List<MsgReg>();
		public List<MsgDebit.MsgReg> SupMsgRegs { get { return _SupMsgRegs; } }
		private List<MsgDebit.MsgDetVte> _SupMsgDetVtes = new List<MsgDetVte>();
		public List<MsgDebit.MsgDetVte> SupMsgDetVtes { get { return _SupMsgDetVtes; } }

		/// <summary>
		/// Builds the HTML by appending lines with AppendLine. Sections nest inside blockquote
		/// tags, and amounts are formatted through a cloned NumberFormatInfo.
		/// </summary>
		public override string ToStringForHtml(IParamsValues UserParam)
		{
			StringBuilder sb = new StringBuilder();
			// In modification mode the number goes on the first line, and a second line without a
			// number may note the cancellation or the pending state. Example: ModificationDebit
			// and Annulation both true give two header lines. Otherwise exactly one header line is
			// written.
			if (ModificationDebit)
			{
				sb.AppendLine(LoadPack.StringFormat("<b>Modification du débit</b> : {0}<br/>", ProcedureFormatage.PCode(UserParam, null, N_Debit)));
				if (Annulation)
					sb.AppendLine(LoadPack.StringFormat("<b>Annulation du débit</b><br/>"));
				else if (DebitEnAttente)
					sb.AppendLine(LoadPack.StringFormat("<b>Débit en attente numéro</b><br/>"));
			}
			else
			{
				if (Annulation)
					sb.AppendLine(LoadPack.StringFormat("<b>Annulation du débit</b> : {0}<br/>", ProcedureFormatage.PCode(UserParam, null, N_Debit)));
				else if (DebitEnAttente)
					sb.AppendLine(LoadPack.StringFormat("<b>Débit en attente numéro</b> : {0}<br/>", ProcedureFormatage.PCode(UserParam, null, N_Debit)));
				else if (AT)
					sb.AppendLine(LoadPack.StringFormat("<b>Annulation du débit avant l'enregistrement(AT)</b><br/>"));
				else
					sb.AppendLine(LoadPack.StringFormat("<b>Débit numéro</b> : {0}<br/>", ProcedureFormatage.PCode(UserParam, null, N_Debit)));
			}

			// The customer block is always opened and closed, because the cashier line is
			// unconditional even when no other detail exists.
			sb.AppendLine("<blockquote>");
			if (No_Profil != "")
				sb.AppendLine(LoadPack.StringFormat("<i>Profil courant</i> : [(PROFIL {0})]<br/>", No_Profil));
			sb.AppendLine(LoadPack.StringFormat("<i>Caissier</i> : [(VEN {0})]<br/>", Caissier));
			// "%nil%" is treated the same as an empty card code.
			if (Code != "" && Code != "%nil%")
				sb.AppendLine(LoadPack.StringFormat("<i>Carte de fidélisation Numéro</i> : {0}<br/>", FormatString.FormatageCodeBarre(Code)));
			if (Nom != "" || Prenom != "")
				sb.AppendLine(LoadPack.StringFormat("<i>Client</i> : {0}<br/>", ProcedureFormatage.PMembre(UserParam, null, Nom, Prenom)));
			sb.AppendLine("</blockquote>");
			// The clone gives a writable copy, so changing the symbol, the grouping and the digits
			// never alters the shared culture object. Example: Code_Magasin 3 with TailleDecimal 2
			// formats 1234.5 as 1234 and 50 joined by the culture's decimal separator, with no
			// group separator, and the token "[(SYM 3-1)]" placed according to the culture's
			// currency pattern.
			NumberFormatInfo format = (NumberFormatInfo)LoadPack.CurrentCulture.NumberFormat.Clone();
			format.CurrencySymbol = String.Format("[(SYM {0}-1)]", Code_Magasin);
			format.CurrencyGroupSeparator = "";
			format.CurrencyDecimalDigits = UserParam.Comportement.TailleDecimal;

			// ARTICLE
			bool bflag = false;
			foreach (MsgDetVte msg in MsgDetVtes)
			{
				if (!bflag)
				{
					sb.AppendLine(LoadPack.Translate("<b>Articles vendus</b> :<br/>"));
					bflag = true;
					sb.AppendLine("<blockquote>");
				}
				string profil = "";
				if (msg.No_Profil != "" && msg.No_Profil != No_Profil)
					profil = LoadPack.StringFormat(" (<i>Profil utilisé</i> : [(PROFIL {0})])", msg.No_Profil);
				// Placeholder 4 is the seller and placeholder 5 is the optional profile suffix.
				// Only the identifier differs between the two branches: the RFS token or the
				// formatted barcode.
				if (msg.Code == "" || msg.Code == "%nil%") //PVU et PVT à la sauce[(RFS xxx)]
					sb.AppendLine(String.Format(format,"<i>[(VEN {4})]</i> [(RFS {0})] : {1} * {2:c} => {3:c}{5}<br/>", msg.RFS, msg.Qte, msg.PVU, msg.PVT, msg.CodeVendeur, profil));
				else
					sb.AppendLine(String.Format(format, "<i>[(VEN {4})]</i> [{0}] : {1} * {2:c} => {3:c}{5}<br/>", FormatString.FormatageCodeBarre(msg.Code), msg.Qte, msg.PVU, msg.PVT, msg.CodeVendeur, profil));
			}
			if (bflag)
				sb.AppendLine("</blockquote>");

			/// REGLEMENT
			bflag = false;
			foreach (MsgDebit.MsgReg msg in MsgRegs)
			{
				// Recreated for each payment with the same settings, because the voucher blocks
				// below reassign format within the iteration.
				format = (NumberFormatInfo)LoadPack.CurrentCulture.NumberFormat.Clone();
				format.CurrencySymbol = String.Format("[(SYM {0}-1)]", Code_Magasin);
				format.CurrencyGroupSeparator = "";
				format.CurrencyDecimalDigits = UserParam.Comportement.TailleDecimal;
				if (!bflag)
				{
					sb.AppendLine(LoadPack.Translate("<b>Règlements</b> :<br/>"));
					sb.AppendLine("<blockquote>");
					bflag = true;
				}
				string profil = "";
				if (msg.No_Profil != "" && msg.No_Profil != No_Profil)
					profil = LoadPack.StringFormat(" (<i>Profil utilisé</i> : [(PROFIL {0})])", msg.No_Profil);
				string reg = "";
				// For EtrangerRendu the payment token also carries the store code, as in "[(REG
				// X-3)]". Otherwise only the upper-cased type is used.
				if ((msg.GetComportementReglement() & ComportementReglement.EtrangerRendu) != 0)
					reg = String.Format("[(REG {0}-{1})]", msg.Type_Reg.ToUpper(), Code_Magasin);
				else
					reg = String.Format("[(REG {0})]", msg.Type_Reg.ToUpper());
				// Despite its name, this text holds the foreign amount as well as any date. Its
				// formatter uses the "-2" store token for EtrangerRendu or the Monnaies token for
				// EtrangerEngager. It keeps the culture's default decimal digits because
				// CurrencyDecimalDigits is not set.
				string date_dif = "";
				if ((msg.GetComportementReglement() & ComportementReglement.EtrangerRendu) != 0)
				{
					NumberFormatInfo format2 = (NumberFormatInfo)LoadPack.CurrentCulture.NumberFormat.Clone();
					format2.CurrencySymbol = String.Format("[(SYM {0}-2)]", Code_Magasin);
					format2.CurrencyGroupSeparator = "";
					date_dif = String.Format(format2, "{0:c}", msg.ValeurDevise);
				}
				else if ((msg.GetComportementReglement() & ComportementReglement.EtrangerEngager) != 0)
				{
					NumberFormatInfo format2 = (NumberFormatInfo)LoadPack.CurrentCulture.NumberFormat.Clone();
					format2.CurrencySymbol = String.Format("[(SYM {0})]", msg.Monnaies.ToUpper());
					format2.CurrencyGroupSeparator = "";
					date_dif = String.Format(format2, "{0:c}", msg.ValeurDevise);
				}
				// The date is appended after any foreign amount, so the line reads as type token,
				// Rg amount, foreign amount, date, then profile.
				if ((msg.GetComportementReglement() & ComportementReglement.Code) != 0)
					date_dif += String.Format(" {0:d}", msg.Date_Dif);
				sb.AppendLine(String.Format(format, "{0} {2:c} {1}{3}<br/>", reg, date_dif, msg.Rg, profil));
				if (msg.MsgBonEmit != null)
				{
					sb.AppendLine("<blockquote>");
					format = (NumberFormatInfo)LoadPack.CurrentCulture.NumberFormat.Clone();
					format.CurrencySymbol = String.Format("[(SYM {0}-1)]", Code_Magasin);
					format.CurrencyGroupSeparator = "";
					format.CurrencyDecimalDigits = UserParam.Comportement.TailleDecimal;
					// The template without a validity date has no third placeholder, so the date
					// argument passed to it is ignored.
					if (msg.MsgBonEmit.Date_Validite != DateTime.MinValue)
						sb.AppendLine(String.Format(format, LoadPack.Translate("Création du bon <b>[{0}]</b> de {1:c} valable jusqu'au {2:d}<br/>"), FormatString.FormatageCodeBarre(msg.MsgBonEmit.Code.Trim()), msg.MsgBonEmit.Montant, msg.MsgBonEmit.Date_Validite));
					else
						sb.AppendLine(String.Format(format, LoadPack.Translate("Création du  <b>[{0}]</b> de {1:c}<br/>"), FormatString.FormatageCodeBarre(msg.MsgBonEmit.Code.Trim()), msg.MsgBonEmit.Montant, msg.MsgBonEmit.Date_Validite));
					sb.AppendLine("</blockquote>");
				}
				if (msg.MsgBonRetour != null)
				{
					sb.AppendLine("<blockquote>");
					format = (NumberFormatInfo)LoadPack.CurrentCulture.NumberFormat.Clone();
					format.CurrencySymbol = String.Format("[(SYM {0}-1)]", Code_Magasin);
					format.CurrencyGroupSeparator = "";
					format.CurrencyDecimalDigits = UserParam.Comportement.TailleDecimal;
					if (msg.MsgBonRetour.Date_Validite != DateTime.MinValue)
						sb.AppendLine(String.Format(format, LoadPack.Translate("Retour du bon <b>[{0}]</b> de {1:c} valable jusqu'au {2:d}<br/>"), FormatString.FormatageCodeBarre(msg.MsgBonRetour.Code.Trim()), msg.MsgBonRetour.Montant, msg.MsgBonRetour.Date_Validite));
					else
						sb.AppendLine(String.Format(format, LoadPack.Translate("Retour du bon <b>[{0}]</b> de {1:c}<br/>"), FormatString.FormatageCodeBarre(msg.MsgBonRetour.Code.Trim()), msg.MsgBonRetour.Montant, msg.MsgBonRetour.Date_Validite));
					sb.AppendLine("</blockquote>");
				}
			}
			if (bflag)
				sb.AppendLine("</blockquote>");
			/// Article supp Pendant saisie
			format = (NumberFormatInfo)LoadPack.CurrentCulture.NumberFormat.Clone();
			format.CurrencySymbol = String.Format("[(SYM {0}-1)]", Code_Magasin);
			format.CurrencyGroupSeparator = "";
			format.CurrencyDecimalDigits = UserParam.Comportement.TailleDecimal;
			bflag = false;

			foreach (MsgDetVte msg in _SupMsgDetVtes)
			{
				if (!bflag)
				{
					sb.AppendLine(LoadPack.Translate("<b>Articles supprimés pendant la saisie</b> :<br/>"));
					bflag = true;
					sb.AppendLine("<blockquote>");
				}
				string profil = "";
				if (msg.No_Profil != "" && msg.No_Profil != No_Profil)
					profil = LoadPack.StringFormat(" (<i>Profil utilisé</i> : [(PROFIL {0})])", msg.No_Profil);
				if (msg.Code == "" || msg.Code == "%nil%") //PVU et PVT à la sauce[(RFS xxx)]
					sb.AppendLine(String.Format(format, "<i>[(VEN {4})]</i> [(RFS {0})] : {1} * {2:c} => {3:c}{5}<br/>", msg.RFS, msg.Qte, msg.PVU, msg.PVT, msg.CodeVendeur, profil));
				else
					sb.AppendLine(String.Format(format, "<i>[(VEN {4})]</i> [{0}] : {1} * {2:c} => {3:c}{5}<br/>", FormatString.FormatageCodeBarre(msg.Code), msg.Qte, msg.PVU, msg.PVT, msg.CodeVendeur, profil));
			}
			if (bflag)
				sb.AppendLine("</blockquote>");

			/// Regl supp Pendant saisie
			bflag = false;
			// Same layout as the main payment section, including the per-payment format rebuild
			// and the nested voucher blocks.
			foreach (MsgDebit.MsgReg msg in SupMsgRegs)
			{
				format = (NumberFormatInfo)LoadPack.CurrentCulture.NumberFormat.Clone();
				format.CurrencySymbol = String.Format("[(SYM {0}-1)]", Code_Magasin);
				format.CurrencyGroupSeparator = "";
				format.CurrencyDecimalDigits = UserParam.Comportement.TailleDecimal;
				if (!bflag)
				{
					sb.AppendLine(LoadPack.Translate("<b>Règlements supprimés pendant la saisie</b> :<br/>"));
					sb.AppendLine("<blockquote>");
					bflag = true;
				}
				string profil = "";
				if (msg.No_Profil != "" && msg.No_Profil != No_Profil)
					profil = LoadPack.StringFormat(" (<i>Profil utilisé</i> : [(PROFIL {0})])", msg.No_Profil);
				string reg = "";
				if ((msg.GetComportementReglement() & ComportementReglement.EtrangerRendu) != 0)
					reg = String.Format("[(REG {0}-{1})]", msg.Type_Reg.ToUpper(), Code_Magasin);
				else
					reg = String.Format("[(REG {0})]", msg.Type_Reg.ToUpper());
				string date_dif = "";
				// EtrangerRendu is tested first, so a payment flagged both ways shows the store's
				// "-2" token rather than the Monnaies token.
				if ((msg.GetComportementReglement() & ComportementReglement.EtrangerRendu) != 0)
				{
					NumberFormatInfo format2 = (NumberFormatInfo)LoadPack.CurrentCulture.NumberFormat.Clone();
					format2.CurrencySymbol = String.Format("[(SYM {0}-2)]", Code_Magasin);
					format2.CurrencyGroupSeparator = "";
					format.CurrencyDecimalDigits = UserParam.Comportement.TailleDecimal;
					date_dif = String.Format(format2, "{0:c}", msg.ValeurDevise);
				}
				else if ((msg.GetComportementReglement() & ComportementReglement.EtrangerEngager) != 0)
				{
					NumberFormatInfo format2 = (NumberFormatInfo)LoadPack.CurrentCulture.NumberFormat.Clone();
					format2.CurrencySymbol = String.Format("[(SYM {0})]", msg.Monnaies.ToUpper());
					format2.CurrencyGroupSeparator = "";
					format.CurrencyDecimalDigits = UserParam.Comportement.TailleDecimal;
					date_dif = String.Format(format2, "{0:c}", msg.ValeurDevise);
				}
				// As in the main section, the Code flag appends Date_Dif as a short date after the
				// foreign amount.
				if ((msg.GetComportementReglement() & ComportementReglement.Code) != 0)
					date_dif += String.Format(" {0:d}", msg.Date_Dif);
				sb.AppendLine(String.Format(format, "{0} {2:c} {1}{3}<br/>", reg, date_dif, msg.Rg, profil));
				if (msg.MsgBonEmit != null)
				{
					sb.AppendLine("<blockquote>");
					format = (NumberFormatInfo)LoadPack.CurrentCulture.NumberFormat.Clone();
					format.CurrencySymbol = String.Format("[(SYM {0}-1)]", Code_Magasin);
					format.CurrencyGroupSeparator = "";
					format.CurrencyDecimalDigits = UserParam.Comportement.TailleDecimal;
					if (msg.MsgBonEmit.Date_Validite != DateTime.MinValue)
						sb.AppendLine(String.Format(format, LoadPack.Translate("Création du bon <b>[{0}]</b> de {1:c} valable jusqu'au {2:d}<br/>"), FormatString.FormatageCodeBarre(msg.MsgBonEmit.Code.Trim()), msg.MsgBonEmit.Montant, msg.MsgBonEmit.Date_Validite));
					else
						sb.AppendLine(String.Format(format, LoadPack.Translate("Création du  <b>[{0}]</b> de {1:c}<br/>"), FormatString.FormatageCodeBarre(msg.MsgBonEmit.Code.Trim()), msg.MsgBonEmit.Montant, msg.MsgBonEmit.Date_Validite));
					sb.AppendLine("</blockquote>");
				}
				// A payment may show both an emitted voucher and a returned voucher here, one
				// nested block each.
				if (msg.MsgBonRetour != null)
				{
					sb.AppendLine("<blockquote>");
					format = (NumberFormatInfo)LoadPack.CurrentCulture.NumberFormat.Clone();
					format.CurrencySymbol = String.Format("[(SYM {0}-1)]", Code_Magasin);
					format.CurrencyGroupSeparator = "";
					format.CurrencyDecimalDigits = UserParam.Comportement.TailleDecimal;
					if (msg.MsgBonRetour.Date_Validite != DateTime.MinValue)
						sb.AppendLine(String.Format(format, LoadPack.Translate("Retour du bon <b>[{0}]</b> de {1:c} valable jusqu'au {2:d}<br/>"), FormatString.FormatageCodeBarre(msg.MsgBonRetour.Code.Trim()), msg.MsgBonRetour.Montant, msg.MsgBonRetour.Date_Validite));
					else
						sb.AppendLine(String.Format(format, LoadPack.Translate("Retour du bon <b>[{0}]</b> de {1:c}<br/>"), FormatString.FormatageCodeBarre(msg.MsgBonRetour.Code.Trim()), msg.MsgBonRetour.Montant, msg.MsgBonRetour.Date_Validite));
					sb.AppendLine("</blockquote>");
				}
			}
			if (bflag)
				sb.AppendLine("</blockquote>");
			return sb.ToString();
		}

		/// <summary>
		/// Magasin;O/N(debit);O/N(en attente);O/N(Modification);Profil courant;[(VEN codeVendeur)];Code;Carte de fidélisation;Client;[(SYM Magasin)]
		/// </summary>
		/// <returns></returns>
		public override List<string> ToStringForCSV(IParamsValues UserParam, DateTime datetime, Typeligne typeligne, string entete)
		{
			// The first element is the "V" header row, followed by one row per entry: "D" for sold
			// lines, "R" for payments, "SD" for removed lines and "SR" for removed payments.
			List<string> csv = new List<string>();
			StringBuilder sb = new StringBuilder();
			sb.Append("V;");
			// The timestamp is converted to local time and written as yyyyMMdd followed by the
			// culture's long time pattern. Only the first character of typeligne's name is
			// written, and entete is copied as given.
			sb.AppendFormat("{0:yyyyMMdd} {0:T};{1};{2};", datetime.ToLocalTime(), typeligne.ToString()[0], entete);
			sb.Append(ProcedureFormatage.PCode(UserParam, null, N_Debit));
			sb.Append(";");
			sb.Append(N_Debit);
			sb.Append(";");
			// Writes two columns: 1 or 0 for modification, then a letter. In modification mode the
			// letter is A, N or C. Otherwise it is F, D, E (for AT) or C, chosen with the same
			// precedence as the HTML header.
			if (ModificationDebit)
			{
				if (Annulation)
					sb.Append("1;A;");
				else if (DebitEnAttente)
					sb.Append("1;N;");
				else
					sb.Append("1;C;");
			}
			else

			{
				if (Annulation)
					sb.Append("0;F;");
				else if (DebitEnAttente)
					sb.Append("0;D;");
				else if (AT)
					sb.Append("0;E;");
				else
					sb.Append("0;C;");
			}
			// Both branches produce two columns once the following semicolon is added: the token
			// and the raw value, or two empty fields.
			if (No_Profil != "")
				sb.AppendFormat("[(PROFIL {0})];{0}", No_Profil);
			else
				sb.Append(";");
			sb.Append(";");
			// The cashier is written twice, as a token and as the raw number, which may be -1 when
			// never set.
			sb.AppendFormat("[(VEN {0})];{0};", Caissier);
			if (Code != "" && Code != "%nil%")
				sb.Append(FormatString.FormatageCodeBarre(Code));
			sb.Append(";");
			if (Nom != "" || Prenom != "")
				sb.Append(ProcedureFormatage.PMembre(UserParam, null, Nom, Prenom));
			sb.Append(";");
			// The store currency token closes the header row, followed by a trailing semicolon.
			sb.AppendFormat("[(SYM {0}-1)];", Code_Magasin);
			csv.Add(sb.ToString());

			// An empty currency symbol makes the "c" format produce a bare number with
			// TailleDecimal digits and no grouping, so CSV amounts carry no token.
			NumberFormatInfo format = (NumberFormatInfo)LoadPack.CurrentCulture.NumberFormat.Clone();
			format.CurrencySymbol = "";
			format.CurrencyGroupSeparator = "";
			format.CurrencyDecimalDigits = UserParam.Comportement.TailleDecimal;

			// ARTICLES
			foreach (MsgDetVte msg in MsgDetVtes)
			{
				sb = new StringBuilder();
				sb.Append("D;");
				// An empty code still writes its separator, so the column positions stay the same
				// for every row.
				if (msg.Code == "" || msg.Code == "%nil%")
					sb.Append(";");
				else
				{
					sb.Append(FormatString.FormatageCodeBarre(msg.Code));
					sb.Append(";");
				}
				sb.AppendFormat("[(VEN {0})];{0};", msg.CodeVendeur);
				// The RFS is always written, as a token and as the raw value, even when a barcode
				// is present, which differs from the HTML output.
				sb.AppendFormat("[(RFS {0})];{0};", msg.RFS);
				sb.AppendFormat(format, "{0};{1:c};{2:c};", msg.Qte, msg.PVU, msg.PVT);
				// Two profile columns: the token and the raw value when the profile differs from
				// the current one, otherwise two empty fields.
				if (msg.No_Profil != "" && msg.No_Profil != No_Profil)
					sb.AppendFormat("[(PROFIL {0})];{0}", msg.No_Profil);
				else
					sb.Append(";");
				sb.Append(";");
				csv.Add(sb.ToString());
			}

			// REGLEMENT
			foreach (MsgReg msg in MsgRegs)
			{
				sb = new StringBuilder();
				sb.Append("R;");
				if ((msg.GetComportementReglement() & ComportementReglement.EtrangerRendu) != 0)
					sb.AppendFormat("[(REG {0}-{1})]", msg.Type_Reg.ToUpper(), Code_Magasin);
				else
					sb.AppendFormat("[(REG {0})]", msg.Type_Reg.ToUpper());
				sb.Append(";");
				// The currency token and amount hold the foreign value for the foreign behaviours
				// and Rg otherwise. The amount is written with default decimal formatting, not
				// with format.
				if ((msg.GetComportementReglement() & ComportementReglement.EtrangerRendu) != 0)
					sb.AppendFormat("[(SYM {0}-2)];{1};", Code_Magasin, msg.ValeurDevise);
				else if ((msg.GetComportementReglement() & ComportementReglement.EtrangerEngager) != 0)
					sb.AppendFormat("[(SYM {0})];{1};", msg.Monnaies.ToUpper(), msg.ValeurDevise);
				else
					sb.AppendFormat("[(SYM {0}-1)];{1};", Code_Magasin, msg.Rg);


				// The date column holds yyyyMMdd only when the Code flag is set, and stays empty
				// otherwise.
				if ((msg.GetComportementReglement() & ComportementReglement.Code) != 0)
					sb.AppendFormat("{0:yyyyMMdd};", msg.Date_Dif);
				else
					sb.Append(";");

				// Rg is repeated here in every case, so this column always holds the
				// store-currency amount even when the previous amount was foreign.
				sb.Append(msg.Rg.ToString());
				sb.Append(";");
				if (msg.No_Profil != "" && msg.No_Profil != No_Profil)
					sb.AppendFormat("[(PROFIL {0})];{0}", msg.No_Profil);
				else
					sb.Append(";");
				sb.Append(";");
				// Four voucher columns: a kind letter (C for emitted, R for returned), the code,
				// the amount and an optional yyyyMMdd date. ";;;;" keeps the same column count
				// when no voucher exists.
				if (msg.MsgBonEmit != null)
				{
					sb.Append("C;");
					sb.Append(FormatString.FormatageCodeBarre(msg.MsgBonEmit.Code.Trim()));
					sb.Append(";");
					sb.Append(msg.MsgBonEmit.Montant.ToString());
					sb.Append(";");
					if (msg.MsgBonEmit.Date_Validite != DateTime.MinValue)
						sb.AppendFormat("{0:yyyyMMdd}", msg.MsgBonEmit.Date_Validite);
					sb.Append(";");
				}
				else if (msg.MsgBonRetour != null)
				{
					sb.Append("R;");
					sb.Append(FormatString.FormatageCodeBarre(msg.MsgBonRetour.Code.Trim()));
					sb.Append(";");
					sb.Append(msg.MsgBonRetour.Montant.ToString());
					sb.Append(";");
					if (msg.MsgBonRetour.Date_Validite != DateTime.MinValue)
						sb.AppendFormat("{0:yyyyMMdd}", msg.MsgBonRetour.Date_Validite);
					sb.Append(";");
				}
				else
					sb.Append(";;;;");
				csv.Add(sb.ToString());
			}
			// Article supp Pendant saisie
			foreach (MsgDetVte msg in _SupMsgDetVtes)
			{
				sb = new StringBuilder();
				// Same columns as a "D" row. Only the prefix marks the line as removed during
				// entry.
				sb.Append("SD;");
				if (msg.Code == "" || msg.Code == "%nil%")
					sb.Append(";");
				else
				{
					sb.Append(FormatString.FormatageCodeBarre(msg.Code));
					sb.Append(";");
				}
				sb.AppendFormat("[(VEN {0})];{0};", msg.CodeVendeur);
				sb.AppendFormat("[(RFS {0})];{0};", msg.RFS);
				sb.AppendFormat(format, "{0};{1:c};{2:c};", msg.Qte, msg.PVU, msg.PVT);
				if (msg.No_Profil != "" && msg.No_Profil != No_Profil)
					sb.AppendFormat("[(PROFIL {0})];{0}", msg.No_Profil);
				else
					sb.Append(";");
				sb.Append(";");
				csv.Add(sb.ToString());
			}
			// Regl supp Pendant saisie
			foreach (MsgReg msg in SupMsgRegs)
			{
				sb = new StringBuilder();
				// Same columns as an "R" row, including the single-voucher rule where MsgBonEmit
				// takes precedence.
				sb.Append("SR;");
				if ((msg.GetComportementReglement() & ComportementReglement.EtrangerRendu) != 0)
					sb.AppendFormat("[(REG {0}-{1})]", msg.Type_Reg.ToUpper(), Code_Magasin);
				else
					sb.AppendFormat("[(REG {0})]", msg.Type_Reg.ToUpper());
				sb.Append(";");
				if ((msg.GetComportementReglement() & ComportementReglement.EtrangerRendu) != 0)
					sb.AppendFormat("[(SYM {0}-2)];{1};", Code_Magasin, msg.ValeurDevise);
				else if ((msg.GetComportementReglement() & ComportementReglement.EtrangerEngager) != 0)
					sb.AppendFormat("[(SYM {0})];{1};", msg.Monnaies.ToUpper(), msg.ValeurDevise);
				else
					sb.AppendFormat("[(SYM {0}-1)];{1};", Code_Magasin, msg.Rg);


				if ((msg.GetComportementReglement() & ComportementReglement.Code) != 0)
					sb.AppendFormat("{0:yyyyMMdd};", msg.Date_Dif);
				else
					sb.Append(";");

				sb.Append(msg.Rg.ToString());
				sb.Append(";");
				if (msg.No_Profil != "" && msg.No_Profil != No_Profil)
					sb.AppendFormat("[(PROFIL {0})];{0}", msg.No_Profil);
				else
					sb.Append(";");
				sb.Append(";");
				if (msg.MsgBonEmit != null)
				{
					sb.Append("C;");
					sb.Append(FormatString.FormatageCodeBarre(msg.MsgBonEmit.Code.Trim()));
					sb.Append(";");
					sb.Append(msg.MsgBonEmit.Montant.ToString());
					sb.Append(";");
					if (msg.MsgBonEmit.Date_Validite != DateTime.MinValue)
						sb.AppendFormat("{0:yyyyMMdd}", msg.MsgBonEmit.Date_Validite);
					sb.Append(";");
				}
				else if (msg.MsgBonRetour != null)
				{
					sb.Append("R;");
					sb.Append(FormatString.FormatageCodeBarre(msg.MsgBonRetour.Code.Trim()));
					sb.Append(";");
					sb.Append(msg.MsgBonRetour.Montant.ToString());
					sb.Append(";");
					if (msg.MsgBonRetour.Date_Validite != DateTime.MinValue)
						sb.AppendFormat("{0:yyyyMMdd}", msg.MsgBonRetour.Date_Validite);
					sb.Append(";");
				}
				else
					sb.Append(";;;;");
				csv.Add(sb.ToString());
			}

			// One string per row with no line terminators. Joining the rows is left to the caller.
			return csv;
		}
	}
}
