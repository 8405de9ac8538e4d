/*
 * Loads a model with its critmods through one of three SQL filters (by model key, by critmod key,
 * by bar code). Each loader then runs a second query that fills every critmod's first and last
 * sale dates. InstructionWrite turns pending changes into an ordered tree of write instructions.
 * Category instructions come first, then the model insert or update, and then theme links and
 * critmods, which ListCrit expands into their level, article and gencod instructions. An empty _I_
 * key marks a record not yet stored and selects insert over update throughout. The _Modifier flags
 * of the linked objects decide what gets written.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using GestionBase.ClassWrite.StuctureTable;
using RepGestionBase.Replication;
using RepGestionSQL;
using TemplateObjet;

namespace GestionBase.ClassWrite
{
	internal static class SqlTexte
	{
		/// <summary>
		/// double les apostrophes d'une valeur destinée à une chaîne SQL
		/// </summary>
		internal static string Protege(string Valeur)
		{
			// Doubles each apostrophe so the value stays inside its quoted SQL literal;
			// "l'article" becomes "l''article". A null input returns null, which string
			// concatenation renders as empty text.
			return Valeur == null ? null : Valeur.Replace("'", "''");
		}
	}

	public sealed class SModele : AModele
	{
		/// <summary>
		/// Modele est un objet special Sa clef = NIL s'il n'existe pas en base de donné
		/// Seules les instructions MagicField ne peuvent pas être invalidées
		/// </summary>
		public MagicField MagicFieldModele;

		[NonWrited]
		private SCritMods _CritMods = new SCritMods();
		[NonWrited]
		private TThemeModeles _ThemeModeles = new TThemeModeles();

		// Keyfied Filtre
		[NonWrited]
		internal LCategorie1 _Categorie1 = new LCategorie1();
		[NonWrited]
		internal LCategorie2 _Categorie2 = new LCategorie2();
		[NonWrited]
		internal LCategorie3 _Categorie3 = new LCategorie3();
		[NonWrited]
		internal LCategorie4 _Categorie4 = new LCategorie4();
		[NonWrited]
		internal TSous_Famille _Sous_Famille = new TSous_Famille();

		#region Gestion des clefs
		public override string No_Categorie1
		{
			get { return _C_No_Categorie1; }
			set
			{
				// Same rule as the critmod level keys: the value is compared and stored lowercase,
				// is copied into the category object, and must not be null.
				if (_C_No_Categorie1 != value.ToLower())
				{
					_C_No_Categorie1 = value.ToLower();
					_Categorie1._I_No_Categorie1 = _C_No_Categorie1;
					_Modifier = true;
				}
			}
		}

		public override string No_Categorie2
		{
			get { return _C_No_Categorie2; }
			set
			{
				if (_C_No_Categorie2 != value.ToLower())
				{
					_C_No_Categorie2 = value.ToLower();
					_Categorie2._I_No_Categorie2 = _C_No_Categorie2;
					_Modifier = true;
				}
			}
		}

		public override string No_Categorie3
		{
			get { return _C_No_Categorie3; }
			set
			{
				if (_C_No_Categorie3 != value.ToLower())
				{
					_C_No_Categorie3 = value.ToLower();
					_Categorie3._I_No_Categorie3 = _C_No_Categorie3;
					_Modifier = true;
				}
			}
		}

		public override string No_Categorie4
		{
			get { return _C_No_Categorie4; }
			set
			{
				if (_C_No_Categorie4 != value.ToLower())
				{
					_C_No_Categorie4 = value.ToLower();
					_Categorie4._I_No_Categorie4 = _C_No_Categorie4;
					_Modifier = true;
				}
			}
		}

		public TSous_Famille Sous_Famille { get { return _Sous_Famille; } }
		public LCategorie1 Categorie1 { get { return _Categorie1; } }
		public LCategorie2 Categorie2 { get { return _Categorie2; } }
		public LCategorie3 Categorie3 { get { return _Categorie3; } }
		public LCategorie4 Categorie4 { get { return _Categorie4; } }
		#endregion

		public SCritMods CritMods { get { return _CritMods; } }
		public TThemeModeles ThemeModeles { get { return _ThemeModeles; } }
		public string No_Modele { get { return _I_No_Modele; } }
		
		public static SModele CreateModele(string No_Modele, SQLDirectReader Source)
		{
			// Read runs before _LectureDate because _LectureDate walks CritMods to build its list
			// of keys.
			var _Modele = new SModele { Traitment = Source };
			_Modele.Read("modele.no_modele = '" + SqlTexte.Protege(No_Modele) + "'");
			_Modele._LectureDate(Source);
			return _Modele;
		}

		public static SModele CreateModeleOnCritmod(string No_Critmod, SQLDirectReader Source)
		{
			var _Modele = new SModele { Traitment = Source };
			// The subquery selects the model that owns the given critmod.
			_Modele.Read("modele.no_modele IN (SELECT cm.no_modele FROM critmod AS cm WHERE cm.no_critmod = '" + SqlTexte.Protege(No_Critmod) + "')");
			_Modele._LectureDate(Source);
			return _Modele;
		}
		
		public static SModele CreateModeleOnCodeBarre(string CodeBarre, SQLDirectReader Source)
		{
			var _Modele = new SModele { Traitment = Source };
			// The left joins run from model through critmod and critcode to code. The WHERE on
			// cod.code still keeps only the models that have a matching bar code.
			_Modele.Read("modele.no_modele IN (SELECT m.no_modele FROM modele AS m LEFT JOIN critmod AS cm ON (cm.no_modele = m.no_modele) LEFT JOIN critcode AS cc ON (cm.no_critmod = cc.no_critmod) LEFT JOIN code AS cod ON (cod.no_code = cc.no_code) WHERE cod.code = '" + SqlTexte.Protege(CodeBarre) + "')");
			_Modele._LectureDate(Source);
			return _Modele;
		}

		public override Instructions InstructionWrite()
		{
			AutoClean();
			var res = new Instructions();
			// The model row is written when it needs an instruction itself or when one of its
			// categories changed. Otherwise only themes and critmods are considered, at the top
			// level of the result.
			if (IsCreateInstruction() || _Categorie1._Modifier || _Categorie2._Modifier || _Categorie3._Modifier || _Categorie4._Modifier)
			{
				// dans ce context je surcharge la gestion de la clef pour la voir apparaitre dans la magic field
				var myFields = new Fields();
				// Lowered before AutoFields so the stored model code is always lowercase.
				_C_Code_Modele = _C_Code_Modele.ToLower();
				AutoFields(myFields);
				Instruction inst;
				// An empty key means the model is not stored yet, so an insert with a MagicField
				// is built. An existing key gives an update targeted by that key.
				if (this._I_No_Modele.Length == 0)
				{
					MagicFieldModele = new MagicField("No_Modele", this._I_No_Modele, MagicNumber.CreateMagic());
					myFields.Add(MagicFieldModele);
					inst = new InstructionInsert("Modele", myFields);
				}
				else
				{
					myFields.Add(new Field("No_Modele", this._I_No_Modele));
					inst = new InstructionUpdate("Modele", myFields, this._I_No_Modele);
				}
				this._Instruction = inst;
				var lc1 = _Categorie1.InstructionWrite();
				var lc2 = _Categorie2.InstructionWrite();
				var lc3 = _Categorie3.InstructionWrite();
				var lc4 = _Categorie4.InstructionWrite();
				// Each category's first instruction gets the model instruction's id added to its
				// Liens. A category with nothing to write returns an empty list and is skipped.
				if (lc1.Count > 0)
				{
					lc1[0].Liens.Add(inst.IdInsttruction);
				}
				if (lc2.Count > 0)
				{
					lc2[0].Liens.Add(inst.IdInsttruction);
				}
				if (lc3.Count > 0)
				{
					lc3[0].Liens.Add(inst.IdInsttruction);
				}
				if (lc4.Count > 0)
				{
					lc4[0].Liens.Add(inst.IdInsttruction);
				}
				// The categories are added before the model instruction, so they come ahead of it
				// in the result.
				res.Add(lc1);
				res.Add(lc2);
				res.Add(lc3);
				res.Add(lc4);
				res.Add(inst);
				// When the model itself is written, theme and critmod instructions are nested
				// inside its own Instructions rather than placed beside it.
				ListTheme(inst.Instructions);
				ListCrit(inst.Instructions);
			}
			else 
			{
				ListTheme(res);
				ListCrit(res);
			}
			return res;
		}

		private void ListCrit(Instructions List)
		{
			foreach (var critmod in CritMods)
			{
				// A critmod row is written only when it changed and either already has a key or is
				// not in the OkValid quarantine state. For example, an empty key with OkValid
				// falls to the else branch, so only its articles and gencods are written.
				if ((critmod.IsCreateInstruction() || critmod._Niveau1._Modifier || critmod._Niveau2._Modifier || critmod._Niveau3._Modifier || critmod._Niveau4._Modifier)
					&& (critmod._I_No_CritMod.Length != 0 || critmod._C_Quarantaine != RepCommon.TypeQuarantaine.OkValid))
				{
					// Gestion des entêtes
					Instruction inst;
					var myFields = new Fields();
					critmod.AutoFields(myFields);
					// For a model not yet stored, this field carries the empty _I_No_Modele.
					myFields.Add(new Field("No_Modele", this._I_No_Modele));
					if (critmod._I_No_CritMod.Length == 0)
					{
						inst = new InstructionInsert("Critmod", myFields);
					}
					else
					{
						myFields.Add(new Field("No_Critmod", critmod._I_No_CritMod));
						inst = new InstructionUpdate("Critmod", myFields, critmod._I_No_CritMod);
					}
					critmod._Instruction = inst;
					var ln1 = critmod._Niveau1.InstructionWrite();
					var ln2 = critmod._Niveau2.InstructionWrite();
					var ln3 = critmod._Niveau3.InstructionWrite();
					var ln4 = critmod._Niveau4.InstructionWrite();

					if (ln1.Count > 0)
					{
						ln1[0].Liens.Add(inst.IdInsttruction);
					}
					if (ln2.Count > 0)
					{
						ln2[0].Liens.Add(inst.IdInsttruction);
					}
					if (ln3.Count > 0)
					{
						ln3[0].Liens.Add(inst.IdInsttruction);
					}
					if (ln4.Count > 0)
					{
						ln4[0].Liens.Add(inst.IdInsttruction);
					}
					List.Add(ln1);
					List.Add(ln2);
					List.Add(ln3);
					List.Add(ln4);
					List.Add(inst);
					// Article instructions go inside the critmod instruction, while gencod
					// instructions sit beside it in List.
					inst.Instructions.Add(critmod.Articles.InstructionWrite());
					if (critmod._Gencods != null && critmod._Gencods.Count > 0)
					{
						List.Add(critmod._Gencods.InstructionWrite());
						foreach (var _Gencod in critmod._Gencods)
						{
							if (_Gencod.Instruction != null)
							{
								// The critmod instruction's Liens gets the id of the first nested
								// instruction of each gencod that produced an instruction.
								inst.Liens.Add(_Gencod.Instruction.Instructions[0].IdInsttruction);
							}
						}
					}
				}
				else
				{
					// A critmod that is unchanged or skipped still writes its articles and gencods
					// at list level.
					List.Add(critmod.Articles.InstructionWrite());
					if (critmod._Gencods != null && critmod._Gencods.Count > 0)
					{
						List.Add(critmod._Gencods.InstructionWrite());
					}
				}
			}
		}

		private void ListTheme(Instructions List)
		{
			// Theme links are rebuilt as a whole: all existing ThemeModele links of this model are
			// deleted, then one link is inserted per theme.
			if (_ThemeModeles.IsCreateInstruction())
			{
				// A model without a key has no stored links, so nothing is deleted.
				if (_I_No_Modele.Length != 0)
				{
					List.Add(new InstDeleteLien("ThemeModele", _I_No_Modele, "No_Modele"));
				}
				var myField = new Fields();
				myField.Add(new Field("No_Modele", _I_No_Modele));
				foreach (var thememodele in ThemeModeles)
				{
					// The same Fields object is reused; each insert copies it when built and
					// keeps the last No_Theme given, so it carries only its own theme.
					myField.Add(new Field("No_Theme", thememodele._I_No_Theme));
					List.Add(new InstInsLien("ThemeModele", myField));
				}
			}
		}

		/// <summary>
		/// Sets the key without marking the model modified. Its length decides insert versus update
		/// in InstructionWrite.
		/// </summary>
		public void SetNo_Modele(string No_Modele)
		{
			_I_No_Modele = No_Modele;
		}

		/// <summary>
		/// ces cherche les dates de première et dernière vente de façon direct sur le serveur
		/// </summary>
		private void _LectureDate(SQLDirectReader Source)
		{
			var lstCrit = new List<string>();
			var DicoCrit = new Dictionary<string, SCritMod>();
			foreach (var critmod in this.CritMods)
			{
				lstCrit.Add(critmod.No_Critmod);
				DicoCrit.Add(critmod.No_Critmod, critmod);
				// Every critmod gets a fresh magic number each time dates are read. A duplicate
				// No_Critmod makes Dictionary.Add throw an ArgumentException.
				critmod.Magic = MagicNumber.CreateMagic();
			}
			// COALESCE maps a missing first date to DateTime.MaxValue and a missing last date to
			// DateTime.MinValue, so a critmod whose articles have no first date yields MaxValue
			// from MIN.
			var readdate = new SQLDirectReader(Source.SQLConnection,
				string.Format("SELECT MIN(COALESCE(a.premiere_date_vte, '{0}')), MAX(COALESCE(a.derniere_date_vte, '{1}')), a.no_critmod FROM article AS a WHERE a.no_critmod IN({2}) GROUP BY a.no_critmod",
					RepCommon.StringSQL.FormatSQLDate(DateTime.MaxValue), RepCommon.StringSQL.FormatSQLDate(DateTime.MinValue), RepCommon.StringSQL.GenerationIN(lstCrit))
				);
			readdate.DatasTraitment += readdate_DatasTraitment;
			// The dictionary goes through the context array, and the handler reads it back from
			// Reader.ContextDatas.
			readdate.Execute(Source, new object[] { DicoCrit });
		}

		void readdate_DatasTraitment(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
		{
			var DicoCrit = ((object[])(Reader.ContextDatas))[0] as Dictionary<string, SCritMod>;
			while (SqlDataResult.DataReader.Read())
			{
				var Critmod = SqlDataResult.DataReader.GetString(2);
				// Rows for keys that are not in this model's critmods are ignored.
				if (DicoCrit.ContainsKey(Critmod))
				{
					var PerDate = SqlDataResult.DataReader.GetDateTime(0);
					var DerDate = SqlDataResult.DataReader.GetDateTime(1);
					// A first date equal to MaxValue.Date means no article had a real first date,
					// so the MinValue default is kept.
					if (PerDate != DateTime.MaxValue.Date) DicoCrit[Critmod]._PerDateVte = PerDate;
					if (PerDate != DateTime.MaxValue.Date) DicoCrit[Critmod]._DerDateVte = DerDate;
				}
			}
		}
	}
}
