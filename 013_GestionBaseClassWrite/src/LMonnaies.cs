using System;
using GestionBase.ClassWrite.StuctureTable;
using RepCommon;
using RepGestionSQL;
using TemplateObjet.API;

namespace GestionBase.ClassWrite
{
	public class LMonnaies : TClassWrite
	{
		internal string _I_No_Monnaies = "";
		internal string _C_Nom;
		internal string _C_Symbole;
		internal LParites _Parites = new LParites();
		internal string _C_Code_Int;
		internal long _C_Flag;

		/// <summary>
		/// Accès à l'ensemble des parité(taux) de la devise
		/// </summary>
		public LParites Parites { get { return _Parites; } }

		/// <summary>
		/// Nom de la devise
		/// </summary>
		public string Nom
		{
			get { return _C_Nom; }
			set
			{
				if (_C_Nom != value)
				{
					_C_Nom = value;
					_Modifier = true;
				}
			}
		}

		/// <summary>
		/// Symbole de la devise doit être unique
		/// </summary>
		public string Symbole
		{
			get { return _C_Symbole; }
			set
			{
				if (_C_Symbole != value)
				{
					_C_Symbole = value;
					_Modifier = true;
				}
			}
		}

		/// <summary>
		/// Code de la devise ISO-4217
		/// </summary>
		public string Code_Int
		{
			get { return _C_Code_Int; }
			set
			{
				if (_C_Code_Int != value)
				{
					_C_Code_Int = value;
					_Modifier = true;
				}
			}
		}

		public long Flag
		{
			get { return _C_Flag; }
			set
			{
				if (_C_Flag != value)
				{
					_C_Flag = value;
					_Modifier = true;
				}
			}
		}

		// Valeurs par défauts
		// Flag = 000...01 Type de calcul = Division 0 => Q/T (Qté par pays, Taux Devise) 1 => Q*T (Qtt en devise)

		/// <summary>
		/// Initialisation de l'alias
		/// </summary>
		public override string AliasTable
		{
			get { return base.AliasTable; }
			set
			{
				// The alias is passed on to the parites as the monnaies table name used in their
				// join filter.
				base.AliasTable = value;
				_Parites.TableMonnaies = value;
			}
		}

		/// <summary>
		/// fonction de recherche de l'objet selon ca clef
		/// </summary>
		/// <param name="No_Monnaies">Clef de l'objet</param>
		/// <param name="Source">Requete du prefix</param>
		public static LMonnaies CreateOnMonnaies(string No_Monnaies, DateTime DateParite, SQLDirectReader Source)
		{
			// Date_Ref must be set before Read so the parite filter uses the wanted date.
			var Parite = new LMonnaies { Traitment = Source, Parites = { Date_Ref = DateParite } };
			Parite.Read("monnaies.no_monnaies = '" + SqlTexte.Protege(No_Monnaies) + "'");
			return Parite;
		}

		public decimal ToConvert(decimal Montant, LMonnaies Monnaies, int Round)
		{
			// The amount is first brought to the base unit with the source currency, then to this
			// currency. The middle step uses 28 decimals and only the final value is rounded.
			// Example: 100, source rate 2 in multiply mode, target rate 4 in multiply mode: 100/2
			// = 50, then 50*4 = 200.
			return Math.Round(Parites.ToDevise(Monnaies.Parites.ToNormal(Montant), 28), Round);
		}

		public decimal ToConvert(double Montant, LMonnaies Monnaies, int Round)
		{
			return ToConvert(Convert.ToDecimal(Montant), Monnaies, Round);
		}

		/// <summary>Montant de la monnaie Monnaies converti dans celle-ci, en texte avec son symbole (« 12,50 $ »).</summary>
		public string ToTran(decimal Montant, LMonnaies Monnaies)
		{
			int Decimales = Parametre.CurrentUser.Params.Comportement.TailleDecimal;
			return ToConvert(Montant, Monnaies, Decimales).ToString("n" + Decimales) + " " + Symbole;
		}
	}

	public class LParites : TClassWrite
	{
		internal string _I_No_Parites = "";
		internal string _C_No_Monnaies;
		internal DateTime _C_Date_Validite;
		internal decimal _C_Parite;
		internal DateTime _Date_Ref = DateTime.MinValue;
		internal long _C_Flag;

		#region Valeur par défaut
		// Valeurs par défaut
		// Flag = 000...01 Type de calcul = Division 0 => Q/T (Qtt/Taux) 1 => Q*T
		#endregion

		/// <summary>
		/// Table des monnaies principale
		/// </summary>
		private string _TableMonnaies = "monnaies";
		public string TableMonnaies { get { return _TableMonnaies; } set { _TableMonnaies = value; } }

		/// <summary>
		/// retourne le type de calcul de pour la parité
		/// if(CalculParite == CalculParite.Multiple) toUnit() = Valeur * this.Parite
		/// if(CalculParite == CalculParite.Divised) toUnit() = Valeur / this.Parite
		/// </summary>
		public CalculParite CalculParite { get { return (CalculParite)(_C_Flag & 1); } set { Flag = (_C_Flag & (~1L)) + (int)value; } }

		public override string AliasTable
		{
			get { return base.AliasTable; }
			set
			{
				base.AliasTable = value;
				// init
				var Alias = "parites";
				if (AliasTable != "") Alias = AliasTable;
				// Only the rate valid at _Date_Ref matches: date_debut <= ref < date_fin, joined
				// on no_monnaies.
				AddOn = string.Format("{1}.date_debut <= '{0}' AND {1}.date_fin > '{0}' AND {2}.no_monnaies = {1}.no_monnaies", StringSQL.FormatSQLDate(_Date_Ref), Alias, TableMonnaies);
			}
		}

		public DateTime Date_Ref
		{
			get { return _Date_Ref; }
			set
			{
				_Date_Ref = value;
				// init
				var Alias = "parites";
				if (AliasTable != "") Alias = AliasTable;
				// The filter is rebuilt whenever the date changes, and the constructor sets it
				// once with MinValue.
				AddOn = string.Format("{1}.date_debut <= '{0}' AND {1}.date_fin > '{0}' AND {2}.no_monnaies = {1}.no_monnaies", StringSQL.FormatSQLDate(_Date_Ref), Alias, TableMonnaies);
			}
		}

		public string No_Monnaies
		{
			get { return _C_No_Monnaies; }
			set
			{
				if (_C_No_Monnaies != value)
				{
					_C_No_Monnaies = value;
					_Modifier = true;
				}
			}
		}
		public DateTime Date_Validite
		{
			get { return _C_Date_Validite; }
			set
			{
				if (_C_Date_Validite != value)
				{
					_C_Date_Validite = value;
					_Modifier = true;
				}
			}
		}
		public decimal Parite
		{
			get { return _C_Parite; }
			set
			{
				if (_C_Parite != value)
				{
					_C_Parite = value;
					_Modifier = true;
				}
			}
		}

		public long Flag
		{
			get { return _C_Flag; }
			set
			{
				if (_C_Flag != value)
				{
					_C_Flag = value;
					_Modifier = true;
				}
			}
		}

		public LParites()
		{
			Date_Ref = DateTime.MinValue;
		}

		internal decimal ToDevise(decimal Montant, int Round)
		{
			if (CalculParite == TemplateObjet.API.CalculParite.Divised)
			{
				// A zero rate gives zero instead of throwing DivideByZeroException.
				if (_C_Parite != decimal.Zero) return Math.Round(Montant / _C_Parite, Round);
				else return decimal.Zero;
			}
			else
			{
				return Math.Round(Montant * _C_Parite, Round);
			}
		}

		internal decimal ToDevise(double Montant, int Round)
		{
			if (CalculParite == TemplateObjet.API.CalculParite.Divised)
			{
				if (_C_Parite != decimal.Zero) return Math.Round(Convert.ToDecimal(Montant) / _C_Parite, Round);
				else return decimal.Zero;
			}
			else
			{
				return Math.Round(Convert.ToDecimal(Montant) * _C_Parite, Round);
			}
		}

		internal decimal ToNormal(decimal Devise)
		{
			// ToNormal is the inverse of ToDevise: it multiplies in Divised mode and divides
			// otherwise. Example with rate 4 in Divised mode: ToDevise(100) = 25 and ToNormal(25)
			// = 100.
			if (CalculParite != TemplateObjet.API.CalculParite.Divised)
			{
				if (_C_Parite != decimal.Zero) return Devise / _C_Parite;
				else return decimal.Zero;
			}
			else
			{
				return Devise * _C_Parite;
			}
		}

		internal decimal ToNormal(double Devise)
		{
			if (CalculParite != TemplateObjet.API.CalculParite.Divised)
			{
				if (_C_Parite != decimal.Zero) return Convert.ToDecimal(Devise) / _C_Parite;
				else return decimal.Zero;
			}
			else
			{
				return Convert.ToDecimal(Devise) * _C_Parite;
			}
		}
	}
}
