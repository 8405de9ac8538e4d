using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Xml.Serialization;
using LoadResources;
using RepCommon;
using TemplateObjet.ParamsControl;

namespace RepGestionBase.Utilitaire.MessageLog
{
	/// <summary>
	/// Message de journal d'une identification : qui (No_Profil) a ouvert ou autorisé une action sur une caisse
	/// (Caisse, CodeMagasin) pour une journée (Date), avec, s'il y a lieu, le détail de ce qui a été autorisé (Msg).
	/// Nofication : l'identification est à signaler (elle vient d'un responsable appelé par un verrou).
	/// </summary>
	[Serializable]
	public class MsgLogin : MsgHtml, ICloneable
	{
		/// <summary>
		/// Détail d'une action autorisée.
		/// </summary>
		[Serializable]
		[XmlInclude(typeof(MsgErreurEnAveugle)), XmlInclude(typeof(MsgEnAveugle)), XmlInclude(typeof(MsgRemiseBanque))]
		public abstract class Message
		{
			public abstract string ToStringForHtml(NumberFormatInfo Format);
			public abstract string ToStringForCSV(NumberFormatInfo Format);
		}

		/// <summary>
		/// Nombre d'erreurs de saisie d'une remise en aveugle.
		/// </summary>
		[Serializable]
		public class MsgErreurEnAveugle : Message
		{
			public int NbErreur;

			public MsgErreurEnAveugle()
			{
			}

			public MsgErreurEnAveugle(int NbErreur)
			{
				this.NbErreur = NbErreur;
			}

			public override string ToStringForHtml(NumberFormatInfo Format)
			{
				return LoadPack.StringFormat("<i>Erreurs de saisie en aveugle</i> : {0}<br/>", NbErreur);
			}

			public override string ToStringForCSV(NumberFormatInfo Format)
			{
				return String.Format("EA;{0}", NbErreur);
			}
		}

		/// <summary>
		/// Montant d'un règlement saisi en aveugle (NewRemiseBanque) différent de celui des ventes (OldRemiseBanque).
		/// </summary>
		[Serializable]
		public class MsgEnAveugle : Message
		{
			public decimal NewRemiseBanque;
			public decimal OldRemiseBanque;
			public string Reglement = "";
			public string Monnaies = "";

			public MsgEnAveugle()
			{
			}

			public MsgEnAveugle(decimal NewRemiseBanque, decimal OldRemiseBanque, string Reglement, string Monnaies)
			{
				this.NewRemiseBanque = NewRemiseBanque;
				this.OldRemiseBanque = OldRemiseBanque;
				this.Reglement = Reglement;
				this.Monnaies = Monnaies;
			}

			public override string ToStringForHtml(NumberFormatInfo Format)
			{
				return String.Format(Format, LoadPack.Translate("<i>Saisie en aveugle</i> {0} : {1:N} {3} (attendu {2:N} {3})<br/>"), Reglement, NewRemiseBanque, OldRemiseBanque, Monnaies);
			}

			public override string ToStringForCSV(NumberFormatInfo Format)
			{
				return String.Format(Format, "A;{0};{1:N};{2:N};{3}", Reglement, NewRemiseBanque, OldRemiseBanque, Monnaies);
			}
		}

		/// <summary>
		/// Remise en banque modifiée : nouveau et ancien montant.
		/// </summary>
		[Serializable]
		public class MsgRemiseBanque : Message
		{
			public decimal NewRemiseBanque;
			public decimal OldRemiseBanque;
			public string Monnaies = "";

			public MsgRemiseBanque()
			{
			}

			public MsgRemiseBanque(decimal NewRemiseBanque, decimal OldRemiseBanque, string Monnaies)
			{
				this.NewRemiseBanque = NewRemiseBanque;
				this.OldRemiseBanque = OldRemiseBanque;
				this.Monnaies = Monnaies;
			}

			public override string ToStringForHtml(NumberFormatInfo Format)
			{
				return String.Format(Format, LoadPack.Translate("<i>Remise en banque</i> : {0:N} {2} (avant {1:N} {2})<br/>"), NewRemiseBanque, OldRemiseBanque, Monnaies);
			}

			public override string ToStringForCSV(NumberFormatInfo Format)
			{
				return String.Format(Format, "B;;{0:N};{1:N};{2}", NewRemiseBanque, OldRemiseBanque, Monnaies);
			}
		}

		public int Caisse;
		public int CodeMagasin;
		public DateTime Date = DateTime.MinValue;
		public bool Nofication;
		/// <summary>
		/// Profil qui s'est identifié (ou qui a autorisé).
		/// </summary>
		public string No_Profil = "";
		public Message Msg;

		public object Clone()
		{
			return MemberwiseClone();
		}

		private NumberFormatInfo _Format(IParamsValues UserParam)
		{
			NumberFormatInfo format = (NumberFormatInfo)LoadPack.CurrentCulture.NumberFormat.Clone();
			format.NumberGroupSeparator = "";
			format.NumberDecimalDigits = UserParam.Comportement.TailleDecimal;
			return format;
		}

		public override string ToStringForHtml(IParamsValues UserParam)
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendLine(LoadPack.StringFormat(Nofication ? "<b>Autorisation</b> : [(PROFIL {0})]<br/>" : "<b>Identification</b> : [(PROFIL {0})]<br/>", No_Profil));
			sb.AppendLine("<blockquote>");
			sb.AppendLine(LoadPack.StringFormat("<i>Magasin</i> : {0} <i>Caisse</i> : {1} <i>Journée du</i> {2:d}<br/>", CodeMagasin, Caisse, Date));
			if (Msg != null)
				sb.AppendLine(Msg.ToStringForHtml(_Format(UserParam)));
			sb.AppendLine("</blockquote>");
			return sb.ToString();
		}

		public override List<string> ToStringForCSV(IParamsValues UserParam, DateTime datetime, Typeligne typeligne, string entete)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("L;");
			sb.AppendFormat("{0:yyyyMMdd} {0:T};{1};{2};", datetime.ToLocalTime(), typeligne.ToString()[0], entete);
			sb.AppendFormat("{0};{1};{2};{3:yyyyMMdd};{4};", No_Profil, CodeMagasin, Caisse, Date, Nofication ? 1 : 0);
			if (Msg != null)
				sb.Append(Msg.ToStringForCSV(_Format(UserParam)));
			return new List<string> { sb.ToString() };
		}
	}
}
