/*
 * Models a card record holding a value, validity dates, a member link and a barcode, together with
 * the shops where it may be used. A card is loaded by its key, or by its barcode text through a
 * lookup on the code table, or built new by CreateCP_Carte. CreateCP_Carte derives the validity
 * date and the value, bonus and caps included, from an OptionCP. Writing emits the PCode barcode
 * first and nests the card's instructions under it when the barcode yields an instruction.
 * IsValide checks the card against the shop list of the attached TCP_Param, which SetCp_Param
 * replaces.
 */
using System;
using System.Linq;
using System.Text;
using RepCommon;
using RepGestionBase;
using RepGestionBase.Replication;
using TemplateObjet.API;
using RepGestionSQL;
using torbeZo;

namespace GestionBase.ClassWrite
{
	[Obsolete]
	public class TCP_Carte : TClassWrite
	{
		internal string _I_No_Cp_Carte = "";
		internal string _C_No_Code;
		internal string _C_No_Cp_Param;
		internal string _C_No_Membre = "%nil%";
		internal DateTime _C_Date_Emit;
		internal DateTime _C_Date_Depart;
		internal DateTime _C_Date_Validite = DateTime.MinValue;
		internal DateTime _C_Date_Passage = DateTime.MinValue;
		internal decimal _C_Valeur;
		internal string _C_Code;
		internal bool _C_Vendue;
		internal bool _C_Verrou;

		[NonWrited]
		internal PCode _Code = new PCode();

		[NonWrited]
		private TCP_Param _CP_Param = new TCP_Param();

		public TCP_Param CP_Param { get { return _CP_Param; } }
		public PCode CodeBarre { get { return _Code; } }

		public string No_Code { get { return _C_No_Code; } set { if (_C_No_Code != value) { _C_No_Code = value; _Modifier = true; } } }
		public string No_Cp_Param { get { return _C_No_Cp_Param; } set { if (_C_No_Cp_Param != value) { _C_No_Cp_Param = value; _Modifier = true; } } }
		public string No_Membre { get { return _C_No_Membre; } set { if (_C_No_Membre != value) { _C_No_Membre = value; _Modifier = true; } } }

		public DateTime Date_Emit { get { return _C_Date_Emit; } set { if (_C_Date_Emit != value) { _C_Date_Emit = value; _Modifier = true; } } }
		public DateTime Date_Depart { get { return _C_Date_Depart; } set { if (_C_Date_Depart != value) { _C_Date_Depart = value; _Modifier = true; } } }
		public DateTime Date_Validite { get { return _C_Date_Validite; } set { if (_C_Date_Validite != value) { _C_Date_Validite = value; _Modifier = true; } } }
		public DateTime Date_Passage { get { return _C_Date_Passage; } set { if (_C_Date_Passage != value) { _C_Date_Passage = value; _Modifier = true; } } }

		public decimal Valeur { get { return _C_Valeur; } set { if (_C_Valeur != value) { _C_Valeur = value; _Modifier = true; } } }
		public string Code { get { return _C_Code; } set { if (_C_Code != value.ToLower()) { _C_Code = value.ToLower(); _Modifier = true; } } }
		public bool Vendue { get { return _C_Vendue; } set { if (_C_Vendue != value) { _C_Vendue = value; _Modifier = true; } } }
		public bool Verrou { get { return _C_Verrou; } set { if (_C_Verrou != value) { _C_Verrou = value; _Modifier = true; } } }

		public static TCP_Carte CreateCP_Carte(string No_CP_Carte, SQLDirectReader Source)
		{
			TCP_Carte OResult = new TCP_Carte { Traitment = Source };
			OResult.Read("cp_carte.no_cp_carte = '" + No_CP_Carte.Replace("'", "''") + "'");
			return OResult;
		}

		/// <summary>
		/// Leading and trailing blanks and leading zeros are stripped before matching, so "  000123
		/// " is looked up as 123. Each row overwrites the id, so with several matches the last row
		/// read wins. No match returns null; otherwise the card is loaded again in full by its id.
		/// </summary>
		public static TCP_Carte CreateCP_CarteCode(string Code, SQLDirectReader Source)
		{
			string ON_CP_Carte = "";
			Code = Code.Trim().TrimStart('0');
			SQLDirectReader OReader = new SQLDirectReader(Source.SQLConnection,
				String.Format("SELECT cc.no_cp_carte FROM cp_carte AS cc LEFT JOIN code AS c ON(c.no_code = cc.no_code) WHERE c.code = '{0}' AND c.type = 11", Code.Replace("'", "''")));

			OReader.DatasTraitment += new SQLDirectReader.DataTraitmentEventHandler(delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
			{
				while (SqlDataResult.DataReader.Read())
				{
					Reader.CancelCheck();
					ON_CP_Carte = SqlDataResult.DataReader.GetString(0);
				}
			});

			OReader.Execute(Source);
			if (ON_CP_Carte == "")
				return null;

			return CreateCP_Carte(ON_CP_Carte, Source);
		}

        /// <summary>
        /// Builds an unsaved card. With no barcode text, the PCode keeps a mask from which its
        /// number is computed, either OptionCP.FormatCode or the default mask PCode starts with;
        /// given text is used as is. The amount is capped before the bonus and may be capped again
        /// inside RecalculValeur.
        /// </summary>
        public static TCP_Carte CreateCP_Carte(OptionCP OptionCP, string No_Cp_Param, decimal Montant, DateTime Date, DateTime DateDepart, string CodeMP, string No_Membre, string CodeBarre)
		{
			TCP_Carte OResult = new TCP_Carte();
			OResult.No_Cp_Param = No_Cp_Param;
			OResult.Date_Emit = Date;
			OResult.Date_Depart = DateDepart;
			OResult.Date_Passage = DateTime.MinValue;

			OResult.Date_Validite = DateValidite(OptionCP, Date);

			if (CodeBarre == null)
			{
				if (!OptionCP.EncodageDefaut)
					OResult.CodeBarre.AutoCodeBarres.Masque = OptionCP.FormatCode;
				else
					OResult.CodeBarre.AutoCodeBarres.Masque = "27<id>______<key>";
			}
			else
				OResult.CodeBarre.Code = CodeBarre;

			if (OptionCP.ValeurMax && Montant > OptionCP.MaxValue)
				Montant = OptionCP.MaxValue;

			OResult.Valeur = RecalculValeur(Montant, OptionCP, Date);

			// Only the first four characters are kept and the setter lower-cases them: CB12X
			// becomes cb12.
			OResult.Code = CodeMP.Substring(0, Math.Min(4, CodeMP.Length));
			if (No_Membre != "")
				OResult.No_Membre = No_Membre;
			else
				OResult.No_Membre = "%nil%";

			return OResult;
		}

        /// <summary>
        /// Auto evaluates the option's date script. Both day-count types give the sale date at
        /// midnight plus NombreDeJour: a sale at 14:30 on day D with 15 days gives midnight of
        /// D+15. Any other type returns MinValue, which IsValide treats as no expiry.
        /// </summary>
        public static DateTime DateValidite(OptionCP OptionCP, DateTime DateVte)
		{
			switch (OptionCP.TypeValidite)
			{
				case Validite.Auto:
					return FormatDate.ScriptDate(OptionCP.ScriptDate);
				case Validite.ADateDuJourPlus:
				case Validite.ADateDeVente:
					return DateVte.Date.AddDays(OptionCP.NombreDeJour);
				default:
					return DateTime.MinValue;
			}
		}

        public static decimal RecalculValeur(decimal Montant, OptionCP OptionCP, DateTime Date)
		{
			// The bonus applies only when it is enabled and Date lies within the optional start
			// and end bounds, both inclusive. The result is capped again unless DebordementPlaton
			// allows going above MaxValue.
			if (OptionCP.ActiverBonus)
				if (!OptionCP.ADateDebut || OptionCP.DateDebut <= Date)
					if (!OptionCP.ADateFin || OptionCP.DateFin >= Date)
					{
						Montant *= 1 + OptionCP.P100 / 100;
						if (!OptionCP.DebordementPlaton && OptionCP.ValeurMax && Montant > OptionCP.MaxValue)
							Montant = OptionCP.MaxValue;
					}

			return Montant;
		}

		public bool IsValide(string No_Magasin, DateTime DateVte)
		{
			// Both tests must pass: the shop must be in the parameter's list, matched by exact
			// string, and the validity date must be unset or not before DateVte, with time of day
			// included.
			if (_CP_Param.CP_Magasins.MagasinExist(No_Magasin))
				if (Date_Validite >= DateVte || Date_Validite == DateTime.MinValue)
					return true;

			return false;
		}

		/// <summary>
		/// The card's instructions become children of the barcode's instruction when one exists;
		/// otherwise they follow it at top level.
		/// </summary>
		public override Instructions InstructionWrite()
		{
			Instructions OResult = new Instructions();

			OResult.Add(CodeBarre.InstructionWrite());
			if (CodeBarre.Instruction != null)
			{
				CodeBarre.Instruction.Instructions.Add(base.InstructionWrite());
			}
			else
				OResult.Add(base.InstructionWrite());

			return OResult;
		}

		/// <summary>
		/// Sets both the key and the object, so that IsValide uses the given shop list.
		/// </summary>
		public void SetCp_Param(TCP_Param CP_Param)
		{
			No_Cp_Param = CP_Param.No_Interne;
			_CP_Param = CP_Param;
		}
	}

	public class CP_Magasins : TClassWrites<TCP_Magasin>
	{
		public bool MagasinExist(string No_Magasin)
		{
			foreach (TCP_Magasin MagCP in this)
				if (MagCP.No_Magasin == No_Magasin)
					return true;

			return false;
		}
	}

	public class TCP_Magasin : TClassWrite
	{
		internal string _C_No_CP_Param = "";
		internal string _I_No_Magasin = "";

		public string No_Magasin { get { return _I_No_Magasin; } set { if (_I_No_Magasin != value) { _I_No_Magasin = value; _Modifier = true; } } }
		public string No_CP_Param { get { return _C_No_CP_Param; } set { if (_C_No_CP_Param != value) { _C_No_CP_Param = value; _Modifier = true; } } }

		/// <summary>
		/// Builds the cp_magasin link insert on every call, whatever _Modifier holds, and keeps it
		/// in _Instruction.
		/// </summary>
		public override Instructions InstructionWrite()
		{
			AutoClean();
			Instructions OResult = new Instructions();
			_Instruction = new InstInsLien("cp_magasin", new Field("No_CP_Param", _C_No_CP_Param), new Field("No_Magasin", _I_No_Magasin));
			OResult.Add(_Instruction);
			return OResult;
		}
	}
}
