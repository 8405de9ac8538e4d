/*
 * Loads the cards of a member, of a customer family's chef members, of a card number or of a
 * barcode, then fills in each loaded LCarte in three passes: its card type's currency symbol, its
 * floating point rows, and, when Fidelisa is configured, its remote point balance and gains. The
 * symbol pass uses the reader handed to the SQLReader callback, while the other two query through
 * ContexteMetier afterwards. LCarte holds the card columns behind change-tracking setters, checks
 * validity for a shop and sale date (possibly renewing the card), and counts usable points.
 */
using System;
using System.Data;
using System.Text;
using TemplateObjet;
using Parametre;
using System.Drawing;

using RepCommon;
using Constantes = RepCommon.Constantes;
using RepGestionBase;
using RepGestionBase.Replication;

using RepGestionSQL;
using System.Collections.Generic;
using norroZo.Utilitaire;
using torbeZo;

namespace GestionBase.ClassWrite {
	#region Classe TCartes
	/// <summary>
	/// Pour la gestion des champs de table Carte fenêtre GbCarte Window
	/// </summary>
	public class LCartes : TClassWrites<LCarte> {

		#region Création des instances
		/// <summary>
		/// Lecture des cartes pour un Membre.
		/// </summary>
		/// <param name="No_Membre"></param>
		/// <param name="ContexteMetier"></param>
		/// <returns></returns>
		public static LCartes CreateOnMembre(string No_Membre, ContexteMetier ContexteMetier) {
			LCartes Cartes = new LCartes();

			// Traitment must be set to the callback's reader before Read, and AddSymbole reuses
			// that reader's connection. The floating point and Fidelisa passes run after the
			// callback because they open their own queries through ContexteMetier.
			ContexteMetier.SQLReader((Source) => {
				Cartes.Traitment = Source;
				// The value is quoted into the filter, so it goes through EchapperSQL first.
				Cartes.Read("carte.no_membre = '" + EchapperSQL(No_Membre) + "'");
				AddSymbole(Cartes, Source);
			});

			AddPointFlottant(Cartes, ContexteMetier);
			LectureFidelisaApi(Cartes, ContexteMetier);

			return Cartes;
		}
		/// <summary>
		/// Lecture des cartes pour une famille de client.
		/// </summary>
		/// <param name="No_FamilleClient"></param>
		/// <param name="ContexteMetier"></param>
		/// <returns></returns>
		public static LCartes CreateToFamilleClient(string No_FamilleClient, ContexteMetier ContexteMetier) {
			LCartes Cartes = new LCartes();

			ContexteMetier.SQLReader((Source) => {
				Cartes.Traitment = Source;
				// Only cards owned by members of the family whose chef column is 'true' are
				// loaded, not cards of every family member.
				Cartes.Read(String.Format("carte.no_membre IN (SELECT m.no_membre FROM membre AS m WHERE m.no_familleclient = '{0}' AND m.chef = 'true')", EchapperSQL(No_FamilleClient)));
				AddSymbole(Cartes, Source);
			});

			AddPointFlottant(Cartes, ContexteMetier);
			LectureFidelisaApi(Cartes, ContexteMetier);

			return Cartes;
		}
		/// <summary>
		/// Lecture des cartes pour un No_Carte.
		/// </summary>
		/// <param name="No_Carte"></param>
		/// <param name="ContexteMetier"></param>
		/// <returns></returns>
		public static LCartes CreateOnCarte(string No_Carte, ContexteMetier ContexteMetier) {
			LCartes Cartes = new LCartes();

			ContexteMetier.SQLReader((Source) => {
				Cartes.Traitment = Source;
				Cartes.Read("carte.no_carte = '" + EchapperSQL(No_Carte) + "'");
				AddSymbole(Cartes, Source);
			});

			AddPointFlottant(Cartes, ContexteMetier);
			LectureFidelisaApi(Cartes, ContexteMetier);

			return Cartes;
		}

		/// <summary>
		/// Lecture des cartes pour un EAN.
		/// </summary>
		/// <param name="Ean"></param>
		/// <param name="ContexteMetier"></param>
		/// <returns></returns>
		public static LCartes CreateOnCode(string Ean, ContexteMetier ContexteMetier) {
			LCartes Cartes = new LCartes();

			ContexteMetier.SQLReader((Source) => {
				Cartes.Traitment = Source;
				// Matches cards linked through codecarte to a code row with this value, also
				// filtered by the clause ConditionCode builds for alias c.
				Cartes.Read(String.Format("carte.no_carte IN(SELECT cc.no_carte FROM code AS c LEFT JOIN codecarte AS cc ON(c.no_code = cc.no_code) WHERE c.code = '{0}' AND ({1}))", EchapperSQL(Ean), ConditionCode.RetourWhereClient("c")));
				AddSymbole(Cartes, Source);
			});

			AddPointFlottant(Cartes, ContexteMetier);
			LectureFidelisaApi(Cartes, ContexteMetier);

			return Cartes;
		}

		#endregion

		#region Private Oblect

		/// <summary>
		/// Doubles each single quote so the value stays inside its SQL string literal, for example
		/// l'an becomes l''an; null is returned unchanged.
		/// </summary>
		private static string EchapperSQL(string Valeur) {
			return Valeur == null ? null : Valeur.Replace("'", "''");
		}

		/// <summary>
		/// Nothing is queried for an empty list. Otherwise it collects every card's No_TypeCarte
		/// (duplicates included) and fetches the currency symbols of the shops linked to those card
		/// types; read_DatasTraitment then writes the results back into the same cards.
		/// </summary>
		private static void AddSymbole(LCartes Cartes, SQLDirectReader Source) {
			if (Cartes.Count > 0) {
				List<string> LsNoTypeCarte = new List<string>();

				foreach (LCarte Carte in Cartes) {
					LsNoTypeCarte.Add(Carte.No_TypeCarte);
				}

				SQLDirectReader Traitment = new SQLDirectReader(Source.SQLConnection, String.Format("SELECT DISTINCT mon.symbole, ca.no_typecarte FROM monnaies AS mon LEFT JOIN magasin AS m ON(m.no_monnaies = mon.no_monnaies) LEFT JOIN cartemagasin AS ca ON(ca.no_magasin = m.no_magasin) WHERE ca.no_typecarte IN({0})", StringSQL.GenerationIN(LsNoTypeCarte)));
				Traitment.DatasTraitment += new SQLDirectReader.DataTraitmentEventHandler(read_DatasTraitment);
				Traitment.Execute(Source, Cartes);
			}
		}

		/// <summary>
		/// Receives the card list as the first element of ContextDatas and builds a
		/// card-type-to-symbol map from the rows (column 1 is no_typecarte, column 0 is the
		/// symbol). Reader.CancelCheck is called on each row.
		/// </summary>
		private static void read_DatasTraitment(SQLDirectReader Reader, SQLReaderResult SqlDataResult) {
			LCartes CartesInStrcuture = (LCartes)((Object[])Reader.ContextDatas)[0];
			Dictionary<string, string> HCartesInStrcuture = new Dictionary<string, string>();
			while (SqlDataResult.DataReader.Read()) {
				Reader.CancelCheck();
				// A card type linked to shops using different currencies yields several rows; only
				// the first one read is kept.
				if (!HCartesInStrcuture.ContainsKey(SqlDataResult.DataReader.GetString(1))) HCartesInStrcuture.Add(SqlDataResult.DataReader.GetString(1), SqlDataResult.DataReader.GetString(0));
			}

			// Cards whose type has no row keep their current _Symbole, which is "" by default.
			foreach (LCarte Carte in CartesInStrcuture) {
				if (HCartesInStrcuture.ContainsKey(Carte.No_TypeCarte)) {
					Carte._Symbole = HCartesInStrcuture[Carte.No_TypeCarte];
				}
			}
		}
		
		/// <summary>
		/// The list is cleared before reading, so calling this again replaces the rows rather than
		/// appending to them. Cards for which ReadOk is false get an empty list and no query.
		/// </summary>
		internal static void AddPointFlottant(LCartes Cartes, ContexteMetier ContexteMetier) {
			if (Cartes.Count > 0) {
				foreach (LCarte Carte in Cartes) {
					Carte.LPointFlottant.Clear();
					if (Carte.ReadOk()) {
						// Rows flagged quarantaine are skipped, and the creation date is cut to
						// its day so the month-window test in IsPointFlottantValide compares dates
						// only.
						ContexteMetier.SQLReader(string.Format("SELECT datecreation, point, pointconso FROM cartepointflottant WHERE no_carte = {0} AND quarantaine = 0", Carte.No_Interne), (SqlDataResult) => {
							Carte.LPointFlottant.Add(new CPointFlottant(SqlDataResult.DataReader.GetDateTime(0).Date, SqlDataResult.DataReader.GetInt32(1), SqlDataResult.DataReader.GetInt32(2)));
						});
					}
				}
			}
		}

		/// <summary>
		/// Single-card form of the same load, with the same clearing and ReadOk rule.
		/// </summary>
		internal static void AddPointFlottant(LCarte Carte, ContexteMetier ContexteMetier) {
			Carte.LPointFlottant.Clear();
			if (Carte.ReadOk()) {
				ContexteMetier.SQLReader(string.Format("SELECT datecreation, point, pointconso FROM cartepointflottant WHERE no_carte = {0} AND quarantaine = 0", Carte.No_Interne), (SqlDataResult) => {
					Carte.LPointFlottant.Add(new CPointFlottant(SqlDataResult.DataReader.GetDateTime(0).Date, SqlDataResult.DataReader.GetInt32(1), SqlDataResult.DataReader.GetInt32(2)));
				});
			}
		}

		/// <summary>
		/// Runs only when UserParam enables Fidelisa. For each read card, the remote balance
		/// replaces _C_N_Point when it differs, and the change is sent to the replicator as an
		/// update of carte.n_point. Any exception ends the loop and is dropped, so earlier cards
		/// keep their updates and later ones are left as read from the database.
		/// </summary>
		internal static void LectureFidelisaApi(LCartes Cartes, ContexteMetier ContexteMetier) {
			if(FidelisaApi.IsFidelisa(ContexteMetier.UserParam)){
				try {
					FidelisaApi API = new FidelisaApi(ContexteMetier);
					if (Cartes.Count > 0) {
						foreach (LCarte Carte in Cartes) {
							if (Carte.ReadOk()) {
								// GetPoint fills Card and Customer through ref; a null result
								// leaves the card's points and gains untouched.
								int? NWs = API.GetPoint(ContexteMetier, Convert.ToInt64(Carte.No_Interne), ref Carte.Card, ref Carte.Customer);
								if (NWs != null) {
									if (NWs != Carte._C_N_Point) {
										Carte._C_N_Point = (int)NWs;

										Instructions Instructs = new Instructions();
										Instructs.Add(new InsUpdateMagic("carte", new Field("n_point", Carte._C_N_Point), Carte.No_Interne));
										ContexteMetier.SendToReplicateur(Instructs, Constantes.RepPriorities.Standard, Constantes.JobTypes.MustBeZip, new string[0], false);
									}
									// Gains are requested with the No_Membre of the first card in
									// the list, for every card.
									Carte.Gains = API.GetGains(ContexteMetier, Convert.ToInt64(Cartes[0].No_Membre));
								}
							}
						}
					}
				} catch {}
			}
		}
		
		/// <summary>
		/// Unlike the list form, gains are fetched whenever the card is read, even if GetPoint
		/// returned null. The returned Gains is the previous value when Fidelisa is off, the card
		/// is not read or a call throws.
		/// </summary>
		internal static FidelisaApi.Gains LectureFidelisaApi(LCarte Carte, ContexteMetier ContexteMetier) {
			if(FidelisaApi.IsFidelisa(ContexteMetier.UserParam)){
				try {
					FidelisaApi API = new FidelisaApi(ContexteMetier);
					
					if (Carte.ReadOk()) {
						int? NWs = API.GetPoint(ContexteMetier, Convert.ToInt64(Carte.No_Interne), ref Carte.Card, ref Carte.Customer);
						if (NWs != null && NWs != Carte._C_N_Point) {
							Carte._C_N_Point = (int)NWs;

							Instructions Instructs = new Instructions();
							Instructs.Add(new InsUpdateMagic("carte", new Field("n_point", Carte._C_N_Point), Carte.No_Interne));
							ContexteMetier.SendToReplicateur(Instructs, Constantes.RepPriorities.Standard, Constantes.JobTypes.MustBeZip, new string[0], false);
						}
						Carte.Gains = API.GetGains(ContexteMetier, Convert.ToInt64(Carte.No_Membre));
					}
				} catch {}
			}
			return Carte.Gains;
		}
		
		#endregion
	}
	#endregion

	#region Classe CPointFlottant
	/// <summary>
	/// One floating point row: its creation day, the points it granted and the points already
	/// consumed from it.
	/// </summary>
	internal class CPointFlottant {
		public DateTime Datecreation;
		public int Point;
		public int PointConso;

		public CPointFlottant() { }
		public CPointFlottant(DateTime Datecreation, int Point, int PointConso) {
			this.Datecreation = Datecreation;
			this.Point = Point;
			this.PointConso = PointConso;
		} 
	}
	#endregion

	#region Classe TCarte
	/// <summary>
	/// Pour la gestion des champs de table Carte fenêtre GbCarte Window
	/// </summary>
	public class LCarte : TClassWrite {

		#region Déclaration des variables internes

		/// <summary>
		/// Filled only by AddPointFlottant; GetNPoint adds the still-valid rows to the stored
		/// balance.
		/// </summary>
		internal List<CPointFlottant> LPointFlottant = new List<CPointFlottant>();
		internal string _I_No_Carte = "";
		internal string _C_No_Membre;
		internal string _C_No_TypeCarte;
		/// <summary>
		/// MaxValue makes a new card valid for any sale date in IsValide.
		/// </summary>
		internal DateTime _C_Date_Validite = DateTime.MaxValue;
		internal int _C_N_Article;
		internal decimal _C_Vente;
		internal int _C_N_Passage;
		internal decimal _C_Montant_Cadeaux;
		internal decimal _C_Total_Vente;
		internal decimal _C_Total_Article;
		internal decimal _C_Total_Passage;
		/// <summary>
		/// No public setter: changes come from the Fidelisa sync, SetTempPoint and _Reset, which
		/// write it directly without setting _Modifier.
		/// </summary>
		internal int _C_N_Point;
		internal DateTime _C_Date_Passage;
		internal DateTime _C_Date_Emit;
		internal decimal _C_P_Rem;
		internal int _C_Flag;
		/// <summary>
		/// Set by _Reset when IsValide renews the card, so callers can tell the counters were
		/// cleared.
		/// </summary>
		internal bool Reset;
		public FidelisaApi.Gains Gains;
		/// <summary>
		/// Passed by ref to FidelisaApi.GetPoint, which may replace them.
		/// </summary>
		public FidelisaApi.card Card;
		public FidelisaApi.customer Customer;
		
		#endregion

		#region Déclaration des propriétés

		public string Symbole { get { return _Symbole; } }
		public TTypeCarte TypeCarte { get { return _TypeCarte ; } }
		public TCodeCartes CodeCartes { get { return _CodeCartes; } }
		public LMembre Membre {
			get { return _Membre; }
			set { _Membre = value; }
		}
		public string No_Membre {
			get { return _C_No_Membre; }
			set {
				// Each setter marks the record modified only when the value really changes, so
				// assigning the same value triggers no write.
				if (_C_No_Membre != value) {
					_C_No_Membre = value;
					_Modifier = true;
				}
			}
		}
		public string No_TypeCarte {
			get { return _C_No_TypeCarte; }
			set {
				if (_C_No_TypeCarte != value) {
					_C_No_TypeCarte = value;
					_Modifier = true;
				}
			}
		}
		public DateTime Date_Validite {
			get { return _C_Date_Validite; }
			set {
				if (_C_Date_Validite != value) {
					_C_Date_Validite = value;
					_Modifier = true;
				}
			}
		}
		public int N_Article {
			get { return _C_N_Article; }
			set {
				if (_C_N_Article != value) {
					_C_N_Article = value;
					_Modifier = true;
				}
			}
		}
		public decimal Vente {
			get { return _C_Vente; }
			set {
				if (_C_Vente != value) {
					_C_Vente = value;
					_Modifier = true;
				}
			}
		}
		public int N_Passage {
			get { return _C_N_Passage; }
			set {
				if (_C_N_Passage != value) {
					_C_N_Passage = value;
					_Modifier = true;
				}
			}
		}
		public decimal Montant_Cadeaux {
			get { return _C_Montant_Cadeaux; }
			set {
				if (_C_Montant_Cadeaux != value) {
					_C_Montant_Cadeaux = value;
					_Modifier = true;
				}
			}
		}
		public decimal Total_Vente {
			get { return _C_Total_Vente; }
			set {
				if (_C_Total_Vente != value) {
					_C_Total_Vente = value;
					_Modifier = true;
				}
			}
		}
		public decimal Total_Article {
			get { return _C_Total_Article; }
			set {
				if (_C_Total_Article != value) {
					_C_Total_Article = value;
					_Modifier = true;
				}
			}
		}
		public decimal Total_Passage {
			get { return _C_Total_Passage; }
			set {
				if (_C_Total_Passage != value) {
					_C_Total_Passage = value;
					_Modifier = true;
				}
			}
		}
		public DateTime Date_Passage {
			get { return _C_Date_Passage; }
			set {
				if (_C_Date_Passage != value) {
					_C_Date_Passage = value;
					_Modifier = true;
				}
			}
		}
		public DateTime Date_Emit {
			get { return _C_Date_Emit; }
			set {
				if (_C_Date_Emit != value) {
					_C_Date_Emit = value;
					_Modifier = true;
				}
			}
		}
		public decimal P_Rem {
			get {
				// A TRemise option with ForcerPourcentageDefaut hides the stored rate and returns
				// PourcentageDefaut; the setter still stores its value.
				TRemise option = (TypeCarte.OptionCarte as TRemise);
				if (option != null && option.ForcerPourcentageDefaut) return option.PourcentageDefaut;
				return _C_P_Rem;
			}
			set {
				if (_C_P_Rem != value) {
					_C_P_Rem = value;
					_Modifier = true;
				}
			}
		}
		public int Flag {
			get { return _C_Flag; }
			set {
				if (_C_Flag != value) {
					_C_Flag = value;
					_Modifier = true;
				}
			}
		}
		#endregion

		#region Déclaration des variables
		internal LMembre _Membre = new LMembre();
		internal TCodeCartes _CodeCartes = new TCodeCartes();
		[NonWrited]
		internal TTypeCarte _TypeCarte = new TTypeCarte();	
		internal string _Symbole = "";

		/// <summary>
		/// Floating-point total from the last recomputation in GetNPoint, relative to the date held
		/// in oldate.
		/// </summary>
		private int tmppoint = int.MinValue;
		private DateTime oldate = DateTime.MinValue;
		#endregion

		#region Constructeure
		/// <summary>
		/// Sets the card-type and card-shop sub-structures' Jointure to LEFT.
		/// </summary>
		public LCarte() {
			_TypeCarte.Jointure = "LEFT";
			_TypeCarte._CarteMagasins.Jointure = "LEFT";
		}

		#endregion

		#region Accessor
		/// <summary>
		/// Returns false when the shop is not in the card type's shop list. A card is valid without
		/// change when its validity date is on or after the sale date, or is MinValue. Otherwise
		/// the option may renew it, which changes Date_Validite and clears the counters through
		/// _Reset, so calling this has side effects.
		/// </summary>
		public bool IsValide(string No_Magasin, DateTime DateVte) {
			if (TypeCarte.CarteMagasins.MagasinExist(No_Magasin)) {
				if (Date_Validite >= DateVte || Date_Validite == DateTime.MinValue) return true;
				if (TypeCarte.OptionCarte.Validite == Validite.ProlongementDate) {
					// With NbJour 30, a sale on the 12th of a month sets the new validity to 30
					// days after that sale date.
					this.Date_Validite = DateVte.AddDays(Convert.ToDouble(TypeCarte.OptionCarte.NbJour));
					_Reset();
					return true;
				} else if(TypeCarte.OptionCarte.Validite == Validite.ChiffreExterne && TypeCarte.OptionCarte.AutoModifValidite){
					//si on souhaite mettre automatiquement a jour la date de validité d'une carte a chaque passage en caisse.
					Date_Validite = TemplateObjet.API.FormatDate.ScriptDate(DateVte, TypeCarte.OptionCarte.ScriptDate);
					_Reset();
					return true;
				} else if(TypeCarte.OptionCarte.Validite == Validite.Date && TypeCarte.OptionCarte.AutoModifValidite){
					//si on souhaite mettre automatiquement a jour la date de validité d'une carte a chaque passage en caisse.
					Date_Validite = DateVte.AddDays(Convert.ToDouble(TypeCarte.OptionCarte.NbJour));
					_Reset();
					return true;
				}
			}
			return false;
		}
		
		/// <summary>
		/// Clears sales, articles, visits, points and gift amount for a renewed card; the setters
		/// mark it modified, and points are zeroed directly.
		/// </summary>
		private void _Reset() {
			Vente = 0;
			N_Article = 0;
			N_Passage = 0;
			_C_N_Point = 0;
			Montant_Cadeaux = 0;
			Reset = true;
		}
		
		/// <summary>
		/// Without a TPoint option that has PointFlottant, the result is the stored balance minus
		/// DebitAvant's points.
		/// </summary>
		public int GetNPoint(DateTime DVente, TLigVte DebitAvant = null) {

			TPoint option = (TypeCarte.OptionCarte as TPoint);
			if (option == null || option.PointFlottant==false) {
				return _C_N_Point - (DebitAvant == null ? 0 : DebitAvant._C_N_Point);
			}

			// Example: a balance of 100 with valid rows (Point 30, PointConso 10) and (20, 20)
			// gives 120, and a DebitAvant with 15 points leaves 105.
			if (oldate != DVente) {
				tmppoint = this._C_N_Point;
				
				foreach (CPointFlottant PointFlottant in LPointFlottant) {
					if (IsPointFlottantValide(PointFlottant.Datecreation, DVente)) {
						tmppoint += PointFlottant.Point - PointFlottant.PointConso;
					}
				}
			}
			return tmppoint - (DebitAvant == null ? 0 : DebitAvant._C_N_Point);
		}

		/// <summary>
		/// Adds to the in-memory balance without marking the card modified; a negative value
		/// debits.
		/// </summary>
		public void SetTempPoint(int Point) {
			this._C_N_Point+=Point;
		}

		/// <summary>
		/// A row counts when created on or after the first day of the sale month minus
		/// NMoisPointFlottant months: a sale in month 5 with 2 months counts rows from the 1st of
		/// month 3. Without that option every row counts.
		/// </summary>
		public bool IsPointFlottantValide(DateTime DatePoint, DateTime DateVte) {
			TPoint option = (TypeCarte.OptionCarte as TPoint);
			if (option != null && option.PointFlottant) {
				DateTime FinPeriodeDate = new DateTime(DateVte.Year, DateVte.Month, 1).AddMonths(-option.NMoisPointFlottant);
				return DatePoint.Date >= FinPeriodeDate.Date;
			}
			return true;
		}

		#endregion
	}
	#endregion
}
