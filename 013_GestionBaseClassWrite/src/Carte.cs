/*
 * Represents rows of the carte table as TCarte, with TCartes as their collection. A card holds a
 * TCodeCartes list. Its write sequence first deletes the card's existing codecarte links when that
 * list reports IsCreateInstruction, then adds the instructions of each linked code, then the
 * card's own. CreateCarte(string, SQLDirectReader) reads the card and then runs a second query
 * that fills the optional Symbole from the currency of a shop bound to the card's type. Setters
 * set _Modifier only when the value changes.
 */
using System;
using System.Text;
using TemplateObjet;
using RepGestionSQL;
using RepGestionBase.Replication;

namespace GestionBase.ClassWrite
{
	public class TCartes : TClassWrites<TCarte>
	{
		public TCartes()
		{
		}

	}

	/// <summary>
	/// Card row; the constructor sets Jointure to RIGHT.
	/// </summary>
	public class TCarte : TClassWrite
	{	/// <summary>
		/// Compte permanent:
		/// </summary>
		internal String _I_No_Carte = "";
		internal String _C_No_Membre = "%nil%";
		internal String _C_No_TypeCarte;
		internal DateTime _C_Date_Validite;
		internal int _C_N_Article;
		internal decimal _C_Vente;
		internal int _C_N_Passage;
		internal decimal _C_Montant_Cadeaux;
		internal decimal _C_Total_Vente;
		internal int _C_Total_Article;
		internal int _C_Total_Passage;
		internal int _C_N_Point;
		internal DateTime _C_Date_Passage;
		internal DateTime _C_Date_Emit;
		internal decimal _C_P_Rem;
		internal int _C_Flag;
		/// <summary>
		/// Champs optionel
		/// </summary>
		private string _Symbole = "";
		/// <summary>
		///	Liens Multiple
		/// </summary>
		internal TCodeCartes _CodeCartes = new TCodeCartes();

		#region Propriétés
		/// <summary>
		/// Read-only; filled only by the symbol query in CreateCarte(string, SQLDirectReader),
		/// otherwise it stays empty.
		/// </summary>
		public string Symbole
		{
			get { return this._Symbole; }
		}

		public TCodeCartes CodeCartes
		{
			get
			{
				return _CodeCartes;
			}
		}


		public String No_Membre
		{
			get { return _C_No_Membre; }
			set
			{
				if (_C_No_Membre != value)
				{
					_C_No_Membre = value;
					_Modifier = true;
				}
			}
		}

		public String No_TypeCarte
		{
			get { return _C_No_TypeCarte; }
			set
			{
				if (_C_No_TypeCarte != value)
				{
					_C_No_TypeCarte = value;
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

		public int N_Article
		{
			get { return _C_N_Article; }
			set
			{
				if (_C_N_Article != value)
				{
					_C_N_Article = value;
					_Modifier = true;
				}
			}
		}

		public decimal Vente
		{
			get { return _C_Vente; }
			set
			{
				if (_C_Vente != value)
				{
					_C_Vente = value;
					_Modifier = true;
				}
			}
		}

		public int N_Passage
		{
			get { return _C_N_Passage; }
			set
			{
				if (_C_N_Passage != value)
				{
					_C_N_Passage = value;
					_Modifier = true;
				}
			}
		}

		public decimal Montant_Cadeaux
		{
			get { return _C_Montant_Cadeaux; }
			set
			{
				if (_C_Montant_Cadeaux != value)
				{
					_C_Montant_Cadeaux = value;
					_Modifier = true;
				}
			}
		}

		public decimal Total_Vente
		{
			get { return _C_Total_Vente; }
			set
			{
				if (_C_Total_Vente != value)
				{
					_C_Total_Vente = value;
					_Modifier = true;
				}
			}
		}

		public int Total_Article
		{
			get { return _C_Total_Article; }
			set
			{
				if (_C_Total_Article != value)
				{
					_C_Total_Article = value;
					_Modifier = true;
				}
			}
		}

		public int Total_Passage
		{
			get { return _C_Total_Passage; }
			set
			{
				if (_C_Total_Passage != value)
				{
					_C_Total_Passage = value;
					_Modifier = true;
				}
			}
		}

		public int N_Point
		{
			get { return _C_N_Point; }
			set
			{
				if (_C_N_Point != value)
				{
					_C_N_Point = value;
					_Modifier = true;
				}
			}
		}

		public DateTime Date_Passage
		{
			get { return _C_Date_Passage; }
			set
			{
				if (_C_Date_Passage != value)
				{
					_C_Date_Passage = value;
					_Modifier = true;
				}
			}
		}

		public DateTime Date_Emit
		{
			get { return _C_Date_Emit; }
			set
			{
				if (_C_Date_Emit != value)
				{
					_C_Date_Emit = value;
					_Modifier = true;
				}
			}
		}

		public decimal P_Rem
		{
			get { return _C_P_Rem; }
			set
			{
				if (_C_P_Rem != value)
				{
					_C_P_Rem = value;
					_Modifier = true;
				}
			}
		}

		/// <summary>
		/// Drapeaux
		/// Bit 0 : Actif seul la carte la première a 1 est active sur l'entité
		/// </summary>
		public int Flag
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

		/// <summary>
		/// Reads and writes bit 0 of Flag through the Flag setter, leaving the other bits
		/// untouched. Example: Flag 6 with Default set to true becomes 7; Flag 7 with Default set
		/// to false becomes 6.
		/// </summary>
		public bool Default
		{
			get { return (_C_Flag & 0x1) == 0x1; }

			set
			{
				if (value)
					this.Flag = _C_Flag & ~0x1 | 0x1;
				else
					this.Flag = _C_Flag & ~0x1 | 0x0;
			}
		}
		#endregion

		public TCarte()
		{
			Jointure = "RIGHT";
		}

		/// <summary>
		/// Builds an unsaved card whose CodeCartes holds one new TCodeCarte, added through the
		/// collection initializer.
		/// </summary>
		public static TCarte CreateCarte()
		{
			return new TCarte() { CodeCartes = { new TCodeCarte() } };
		}

		/// <summary>
		/// Reads the card by no_carte, then queries the distinct currency symbols of shops linked
		/// through cartemagasin to the card's No_TypeCarte.
		/// </summary>
		public static TCarte CreateCarte(string No_Carte, SQLDirectReader Source)
		{
			TCarte carte = new TCarte();
			carte.Traitment = Source;
			carte.Read("carte.no_carte = '" + (No_Carte ?? "").Replace("'", "''") + "'");
			SQLDirectReader reader = new SQLDirectReader(Source.SQLConnection, string.Format("SELECT DISTINCT mon.symbole FROM monnaies AS mon LEFT JOIN magasin AS m ON(m.no_monnaies = mon.no_monnaies) LEFT JOIN cartemagasin AS ca ON(ca.no_magasin = m.no_magasin) WHERE ca.no_typecarte = '{0}'", (carte.No_TypeCarte ?? "").Replace("'", "''")));
			// The handler is attached before Execute runs, and the card is passed as element 0 of
			// the context array that read_DatasTraitment casts back.
			reader.DatasTraitment += new SQLDirectReader.DataTraitmentEventHandler(read_DatasTraitment);
			reader.Execute(Source, new object[] { carte });
			return carte;
		}
		
		/// <summary>
		/// Only the first row is read. With several symbols, Symbole receives whichever row comes
		/// first; with no row, it keeps its empty value.
		/// </summary>
		static void read_DatasTraitment(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
		{
			TCarte _Carte = (TCarte)((object[])Reader.ContextDatas)[0];
			if (SqlDataResult.DataReader.Read())
			{
				_Carte._Symbole = SqlDataResult.DataReader.GetString(0);
			}
		}

		public override Instructions InstructionWrite()
		{
			AutoClean();
			// Commandes à executer 
			Instructions voInstructions = new Instructions();
			// Old links are deleted only for a card that already has a key and when CodeCartes
			// reports IsCreateInstruction.
			if (_I_No_Carte.Length != 0 && _CodeCartes.IsCreateInstruction())
				voInstructions.Add(new InstDeleteLien("codecarte", _I_No_Carte, "No_Carte"));

			//Pour tous les codes des cartes 
			foreach (TCodeCarte oCodeCarte in _CodeCartes)
			{
				//Ajout des instructions du code 
				voInstructions.Add(oCodeCarte._Code.InstructionWrite());
			}
			// The card's own write comes after the link delete and the code instructions.
			voInstructions.Add(base.InstructionWrite());
			return voInstructions;
		}
		 
	}
}
