/*
 * Spreads a supplier's retroactive discount amount over the purchase prices of that supplier's
 * deliveries in a date range, then recomputes the weighted average cost of the affected stock.
 * Calcul derives a price coefficient from the discount and the delivery total. It collects the
 * affected stock keys, uses _CalculPampArriere to roll each key's stock and value back to the
 * start date, then replays deliveries, stock movements and sales in order to build update
 * instructions. Nothing is written directly: the caller receives an Instructions batch holding
 * every row update followed by the log write.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace quaveZa.RemiseArriere
{
	using RepGestionBase.Utilitaire;
	using RepGestionBase.Replication;
	using TemplateObjet;
	using TemplateObjet.ParamsControl;
	using RepGestionSQL;
	using LoadResources;
	using RepCommon;
	
	
	/// <summary>
	/// One instance handles one supplier and one date range; Calcul must run before NiveauErreur is
	/// read, because the log writer is created only inside Calcul.
	/// </summary>
	internal class CalculRemiseArriere
	{
		
		/// <summary>
		/// Running state for one stock key: the delivery or movement that put it in scope, then the
		/// stock quantity, stock value and average cost updated while history is replayed.
		/// </summary>
		private class _ModifPamp
		{
			
			/// <summary>
			/// When true the key includes the article, so the average cost is kept per article;
			/// when false it is kept per No_CritMod and store.
			/// </summary>
			public bool Pm;
			
			public string No_CritMod = "";
			
			public string No_Article = "";
			
			public string No_Magasin = "";
			
			/// <summary>
			/// Date of the first row that put the key in scope; rows are read in date order and
			/// later rows never replace the entry, so this is the earliest such date.
			/// </summary>
			public DateTime Date;
			
			public int Stock;
			
			public decimal Valeur;
			
			/// <summary>
			/// Average cost after the last replayed delivery or incoming movement, rounded to 4
			/// decimals; stays 0 if stock never becomes nonzero, and a 0 here skips the final
			/// article update.
			/// </summary>
			public decimal Pamp;
			
			/// <summary>
			/// Count of rows read by the last three queries of _CalculPampArriere; Calcul stores it
			/// but does not otherwise use it.
			/// </summary>
			public int Mouvement;
			
			/// <summary>
			/// True when the key came from one of the supplier's deliveries, false when it came
			/// only from a stock movement; only keys with Liv true get their stock movement prices
			/// rewritten.
			/// </summary>
			public bool Liv;
			
			/// <summary>
			/// Builds the dictionary key, e.g. No_CritMod "C1", store "M2", article "A3" gives
			/// "C1-M2-A3" when Pm is true and "C1-M2" when false, so all articles of a non-Pm key
			/// share one entry.
			/// </summary>
			public string Cle()
			{
				string t = "";
				if (this.Pm)
				{
					t = string.Format("{0}-{1}-{2}", No_CritMod, No_Magasin, No_Article);
				}
				else
				{
					t = string.Format("{0}-{1}", No_CritMod, No_Magasin);
				}
				return t;
			}
			
			/// <summary>
			/// Returns the distinct No_CritMod values of non-Pm entries, in first-seen order; the
			/// dictionary only serves as a fast duplicate check alongside the ordered list.
			/// </summary>
			public static System.Collections.Generic.List<string> ListCritmod(System.Collections.Generic.IEnumerable<_ModifPamp> ModifPamps)
			{
				System.Collections.Generic.Dictionary<string, bool> DicNo_Critmod = new System.Collections.Generic.Dictionary<string, bool>();
				System.Collections.Generic.List<string> ListNo_Critmod = new System.Collections.Generic.List<string>();
				foreach (_ModifPamp ModifPamp in ModifPamps)
				{
					if ((ModifPamp.Pm == false))
					{
						if ((DicNo_Critmod.ContainsKey(ModifPamp.No_CritMod) == false))
						{
							DicNo_Critmod.Add(ModifPamp.No_CritMod, true);
							ListNo_Critmod.Add(ModifPamp.No_CritMod);
						}
					}
				}
				return ListNo_Critmod;
			}
			
			/// <summary>
			/// Returns the distinct article numbers of Pm entries in first-seen order, used to
			/// filter the replay query by article.
			/// </summary>
			public static System.Collections.Generic.List<string> ListArticle(System.Collections.Generic.IEnumerable<_ModifPamp> ModifPamps)
			{
				System.Collections.Generic.Dictionary<string, bool> DicNo_Article = new System.Collections.Generic.Dictionary<string, bool>();
				System.Collections.Generic.List<string> ListNo_Article = new System.Collections.Generic.List<string>();
				foreach (_ModifPamp ModifPamp in ModifPamps)
				{
					if ((ModifPamp.Pm == true))
					{
						if ((DicNo_Article.ContainsKey(ModifPamp.No_Article) == false))
						{
							DicNo_Article.Add(ModifPamp.No_Article, true);
							ListNo_Article.Add(ModifPamp.No_Article);
						}
					}
				}
				return ListNo_Article;
			}
			
			/// <summary>
			/// Returns the distinct store numbers of non-Pm entries in first-seen order; as it
			/// reads the same entries as ListCritmod, the two lists are either both empty or both
			/// non-empty.
			/// </summary>
			public static System.Collections.Generic.List<string> ListMagasin(System.Collections.Generic.IEnumerable<_ModifPamp> ModifPamps)
			{
				System.Collections.Generic.Dictionary<string, bool> DicNo_Article = new System.Collections.Generic.Dictionary<string, bool>();
				System.Collections.Generic.List<string> ListNo_Article = new System.Collections.Generic.List<string>();
				foreach (_ModifPamp ModifPamp in ModifPamps)
				{
					if ((ModifPamp.Pm == false))
					{
						if ((DicNo_Article.ContainsKey(ModifPamp.No_Magasin) == false))
						{
							DicNo_Article.Add(ModifPamp.No_Magasin, true);
							ListNo_Article.Add(ModifPamp.No_Magasin);
						}
					}
				}
				return ListNo_Article;
			}
		}
		
		/// <summary>
		/// Created in Calcul once the amount is known to be nonzero; stays null before that.
		/// </summary>
		private LogWriter _LogWriter;
		
		private readonly string _No_Fournisseur = "";
		
		private readonly IParamsValues _UserParam;
		
		private readonly DateTime _DateDeb;
		
		private readonly DateTime _DateFin;

		/// <summary>
		/// Reads the log writer's error level, so it needs a prior Calcul call with a nonzero
		/// amount.
		/// </summary>
		public Typeligne NiveauErreur
		{
			get
			{
				return this._LogWriter.NiveauErreur;
			}
		}
		
		public CalculRemiseArriere(string No_Fournisseur, DateTime DateDeb, DateTime DateFin, IParamsValues UserParam)
		{
			_No_Fournisseur = No_Fournisseur;
			_DateDeb = DateDeb;
			_DateFin = DateFin;
			_UserParam = UserParam;
		}
		
		/// <summary>
		/// Doubles single quotes so a value can sit inside a quoted SQL literal, e.g. l'article
		/// becomes l''article; null is returned unchanged.
		/// </summary>
		private static string _EchapperSQL(string valeur)
		{
			return (valeur == null) ? null : valeur.Replace("'", "''");
		}
		
		/// <summary>
		/// Returns the update instructions for the discount; on an early exit it returns only the
		/// log write, and on an exception it logs the chain and rethrows without returning
		/// anything.
		/// </summary>
		public Instructions Calcul(ProgressTraitment Traitement, ISqlConnectionsPool Pool, decimal montant)
		{
			Instructions ins = new Instructions();
			// A zero amount changes nothing; on a first call the log writer is still null, so the
			// returned batch is empty.
			if ((montant == 0))
			{
				if ((this._LogWriter != null))
				{
					ins.Add(this._LogWriter.InstructionsWrite());
				}
				return ins;
			}
			_LogWriter = new LogWriter(LoadPack.StringFormat("Remises arrières du {0:d} au {1:d}", _DateDeb, _DateFin), TypeLogApplicatif.RemiseArriere, Pool.BaseSchema);
			_LogWriter.Add(string.Format("Remise arrière du fournisseur [(FOURN {0})] d\'un montant de {1:n2}", _No_Fournisseur, montant), Typeligne.Normal);
			try
			{
				// Récupération total pa sur bon
				StringBuilder query = new StringBuilder();
				// Sums the purchase price over the supplier's delivery headers in the range; this
				// total is the base the discount is spread over.
				query.Append("SELECT SUM(pa) ");
				query.Append("FROM entmvt AS e ");
				query.AppendFormat("WHERE e.no_fournisseur = \'{0}\' AND e.date_ent >= \'{1}\' AND e.date_ent <= \'{2}\' AND e.flag_type <= \'{3}\'", _EchapperSQL(this._No_Fournisseur), StringSQL.FormatSQLDate(this._DateDeb), StringSQL.FormatSQLDate(this._DateFin), 127);
				decimal totalpa = 0;
				SQLDirectReader SqlReader = new SQLDirectReader(Pool, query.ToString());
				// The handler keeps the last value read; a plain SUM yields a single row.
				SqlReader.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
				{
					while (SqlDataResult.DataReader.Read())
					{
						Reader.CancelCheck();
						totalpa = SqlDataResult.DataReader.GetDecimal(0);
					}
				};
				SqlReader.Execute(Traitement);
				// With no purchase total there is nothing to spread the discount over, so only the
				// log is returned.
				if ((totalpa == 0))
				{
					ins.Add(this._LogWriter.InstructionsWrite());
					return ins;
				}
				// Fraction of each price kept after the discount, e.g. total 1000 and amount 100
				// give (1000 - 100) / 1000 = 0.9.
				decimal coef = (totalpa - montant) / totalpa;
				// Rejects a discount at or above the total (coef 0 or below) and a negative amount
				// (coef 1 or above); only the log is returned.
				if (((coef <= 0) || (coef >= 1)))
				{
					ins.Add(this._LogWriter.InstructionsWrite());
					return ins;
				}
				// Récupération de la liste des article a mettre a jours
				Dictionary<string, bool> listEntete = new Dictionary<string, bool>();
				query = new StringBuilder();
				// Lists every detail line of the supplier's deliveries in date order; the selected
				// price flag decides whether each line is tracked per article or per No_CritMod
				// and store.
				query.Append("SELECT d.no_article, l.no_critmod, c.pm, e.date_ent, e.no_magasin, e.code_ent, e.no_collection ");
				query.Append("FROM detmvt AS d ");
				query.Append("LEFT JOIN ligmvt AS l ON(l.no_ligmvt = d.no_ligmvt) ");
				query.Append("LEFT JOIN entmvt AS e ON(e.no_entmvt = l.no_entmvt) ");
				query.Append("LEFT JOIN critmod AS c ON(c.no_critmod = l.no_critmod) ");
				query.AppendFormat("WHERE e.no_fournisseur = \'{0}\' AND e.date_ent >= \'{1}\' AND e.date_ent <= \'{2}\' AND e.flag_type <= \'{3}\' ", _EchapperSQL(this._No_Fournisseur), StringSQL.FormatSQLDate(this._DateDeb), StringSQL.FormatSQLDate(this._DateFin), 127);
				query.Append("ORDER BY e.date_ent");
				// Maps each key from _ModifPamp.Cle to its running state; the first row for a key
				// wins, so delivery rows (Liv true) take precedence over movement rows added
				// later.
				Dictionary<string, _ModifPamp> dicListeCalCul = new Dictionary<string, _ModifPamp>();
				SqlReader = new SQLDirectReader(Pool, query.ToString());
				SqlReader.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
				{
					while (SqlDataResult.DataReader.Read())
					{
						Reader.CancelCheck();
						_ModifPamp ModifPamp = new _ModifPamp();
						ModifPamp.No_Article = SqlDataResult.DataReader.GetString(0);
						ModifPamp.No_CritMod = SqlDataResult.DataReader.GetString(1);
						ModifPamp.Pm = SqlDataResult.DataReader.GetBoolean(2);
						ModifPamp.Date = SqlDataResult.DataReader.GetDateTime(3);
						ModifPamp.No_Magasin = SqlDataResult.DataReader.GetString(4);
						ModifPamp.Liv = true;
						if ((dicListeCalCul.ContainsKey(ModifPamp.Cle()) == false))
						{
							dicListeCalCul.Add(ModifPamp.Cle(), ModifPamp);
						}
						// Header code and collection form a second key so that each delivery
						// document is logged once, however many lines it has.
						long codeEnt = SqlDataResult.DataReader.GetInt64(5);
						string noCollection = SqlDataResult.DataReader.GetString(6);
						string cle = string.Format("{0}-{1}", codeEnt, noCollection);
						if ((listEntete.ContainsKey(cle) == false))
						{
							_LogWriter.Add(LoadPack.StringFormat("Traitement du bon {0} de la collection [(COL {1})]", ProcedureFormatage.PCode(_UserParam, (IDonneeTransform)null, codeEnt), noCollection));
							listEntete.Add(cle, true);
						}
					}
				};
				SqlReader.Execute(Traitement);
				// No delivery lines means no stock to revalue; only the log is returned.
				if ((dicListeCalCul.Count == 0))
				{
					ins.Add(this._LogWriter.InstructionsWrite());
					return ins;
				}
				// Récupération des mouvement de stock correspondant aux article a mettre a jours
				query = new StringBuilder();
				// Adds keys for stock movements in the range that share a No_CritMod with the
				// deliveries; keys already present keep their delivery state, new ones get Liv
				// false.
				query.Append("SELECT d.no_article, l.no_critmod, c.pm, mm.datevaleur, mm.no_magasin ");
				query.Append("FROM mvtdet AS d ");
				query.Append("LEFT JOIN mvtlig AS l ON(l.no_mvtlig = d.no_mvtlig) ");
				query.Append("LEFT JOIN mvtmagasin AS mm ON(mm.no_mvtmagasin = l.no_mvtmagasin) ");
				query.Append("LEFT JOIN critmod AS c ON(c.no_critmod = l.no_critmod) ");
				query.AppendFormat("WHERE l.no_critmod IN({0}) AND mm.datevaleur >= \'{1}\' AND mm.datevaleur <= \'{2}\' ", StringSQL.GenerationIN(_ModifPamp.ListCritmod(dicListeCalCul.Values)), StringSQL.FormatSQLDate(this._DateDeb), StringSQL.FormatSQLDate(this._DateFin));
				query.Append("ORDER BY mm.datevaleur");
				SqlReader = new SQLDirectReader(Pool, query.ToString());
				SqlReader.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
				{
					while (SqlDataResult.DataReader.Read())
					{
						Reader.CancelCheck();
						_ModifPamp ModifPamp = new _ModifPamp();
						ModifPamp.No_Article = SqlDataResult.DataReader.GetString(0);
						ModifPamp.No_CritMod = SqlDataResult.DataReader.GetString(1);
						ModifPamp.Pm = SqlDataResult.DataReader.GetBoolean(2);
						ModifPamp.Date = SqlDataResult.DataReader.GetDateTime(3);
						ModifPamp.No_Magasin = SqlDataResult.DataReader.GetString(4);
						ModifPamp.Liv = false;
						if ((dicListeCalCul.ContainsKey(ModifPamp.Cle()) == false))
						{
							dicListeCalCul.Add(ModifPamp.Cle(), ModifPamp);
						}
					}
				};
				SqlReader.Execute(Traitement);
				// Recalcule des valeurs pampMouv;
				foreach (_ModifPamp ModifPamp in dicListeCalCul.Values)
				{
					// Sets each key's stock and value as of the start date, which is the starting
					// point the replay below adds to and subtracts from.
					_CalculPampArriere(ModifPamp, Traitement, Pool, out ModifPamp.Mouvement, out ModifPamp.Stock, out ModifPamp.Valeur);
				}
				// Mise a jour des mouvement
				List<string> litsArticle = _ModifPamp.ListArticle(dicListeCalCul.Values);
				List<string> ListCritmod = _ModifPamp.ListCritmod(dicListeCalCul.Values);
				List<string> ListMagasin = _ModifPamp.ListMagasin(dicListeCalCul.Values);
				query = new StringBuilder();
				// Builds one union of four sources from the start date onwards: deliveries (code
				// 0), incoming stock movements (code 2), outgoing stock movements (code 1) and
				// sales (code 3), each with quantity, price, row id and date.
				query.Append("(");
				query.Append("SELECT \'0\' AS code, d.qt_liv, d.pa, d.no_detmvt, e.date_ent AS date, e.flag_type, c.pm, c.no_critmod, e.no_magasin, d.no_article ");
				query.Append("FROM detmvt AS d ");
				query.Append("LEFT JOIN ligmvt AS l ON(l.no_ligmvt = d.no_ligmvt) ");
				query.Append("LEFT JOIN entmvt AS e ON(e.no_entmvt = l.no_entmvt) ");
				query.Append("LEFT JOIN critmod AS c ON(l.no_critmod = c.no_critmod) ");
				query.AppendFormat("WHERE e.date_ent >= \'{0}\' AND e.flag_type < \'{1}\' ", StringSQL.FormatSQLDate(_DateDeb), 256);
				// Each source ends with a filter group "AND (article IN(...) OR (critmod IN(...)
				// AND store IN(...)))"; the branches drop the OR part or the article part when one
				// side is empty, so the brackets always balance.
				if ((litsArticle.Count != 0))
				{
					query.AppendFormat("AND (d.no_article IN({0}) ", StringSQL.GenerationIN(litsArticle));
				}
				else
				{
					query.Append("AND (");
				}
				// Both sides present: the article test and the No_CritMod/store test are joined by
				// OR, and the closing bracket comes from the appended No_CritMod clause.
				if (((ListCritmod.Count != 0) 
							&& (ListMagasin.Count != 0)) 
							&& (litsArticle.Count != 0))
				{
					query.Append("OR ");
				}
				else if (((ListCritmod.Count != 0) 
							&& (ListMagasin.Count != 0)))
				{
					query.Append("");
				}
				else
				{
					query.Append(") ");
				}
				// The key dictionary is not empty here, so at least one side of the filter is
				// always non-empty and the group never ends up as "AND ( )".
				if (((ListCritmod.Count != 0) 
							&& (ListMagasin.Count != 0)))
				{
					query.AppendFormat("(l.no_critmod IN({0}) AND e.no_magasin IN({1}))) ", StringSQL.GenerationIN(ListCritmod), StringSQL.GenerationIN(ListMagasin));
				}
				query.Append(" UNION ");
				query.Append("SELECT \'2\' AS code , d.qt_mvt, d.paht, d.no_mvtdet, mm.datevaleur AS date, 0, c.pm, c.no_critmod, mm.no_magasin, d.no_article ");
				query.Append("FROM mvtdet AS d ");
				query.Append("LEFT JOIN mvtlig AS l ON(l.no_mvtlig = d.no_mvtlig) ");
				query.Append("LEFT JOIN mvtmagasin AS mm ON(mm.no_mvtmagasin = l.no_mvtmagasin) ");
				query.Append("LEFT JOIN critmod AS c ON(l.no_critmod = c.no_critmod) ");
				query.AppendFormat("WHERE mm.datevaleur >= \'{0}\' AND mm.sens > 0 ", StringSQL.FormatSQLDate(_DateDeb));
				if ((litsArticle.Count != 0))
				{
					query.AppendFormat("AND (d.no_article IN({0}) ", StringSQL.GenerationIN(litsArticle));
				}
				else
				{
					query.Append("AND (");
				}
				if (((ListCritmod.Count != 0) 
							&& (ListMagasin.Count != 0)) 
							&& (litsArticle.Count != 0))
				{
					query.Append("OR ");
				}
				else if (((ListCritmod.Count != 0) 
							&& (ListMagasin.Count != 0)))
				{
					query.Append("");
				}
				else
				{
					query.Append(") ");
				}
				if (((ListCritmod.Count != 0) 
							&& (ListMagasin.Count != 0)))
				{
					query.AppendFormat("(l.no_critmod IN({0}) AND mm.no_magasin IN({1}))) ", StringSQL.GenerationIN(ListCritmod), StringSQL.GenerationIN(ListMagasin));
				}
				query.Append(" UNION ");
				query.Append("SELECT \'1\' AS code , d.qt_mvt, d.paht, d.no_mvtdet, mm.datevaleur AS date, 0, c.pm, c.no_critmod, mm.no_magasin, d.no_article ");
				query.Append("FROM mvtdet AS d ");
				query.Append("LEFT JOIN mvtlig AS l ON(l.no_mvtlig = d.no_mvtlig) ");
				query.Append("LEFT JOIN mvtmagasin AS mm ON(mm.no_mvtmagasin = l.no_mvtmagasin) ");
				query.Append("LEFT JOIN critmod AS c ON(l.no_critmod = c.no_critmod) ");
				query.AppendFormat("WHERE mm.datevaleur >= \'{0}\' AND mm.sens < 0 ", StringSQL.FormatSQLDate(_DateDeb));
				if ((litsArticle.Count != 0))
				{
					query.AppendFormat("AND (d.no_article IN({0}) ", StringSQL.GenerationIN(litsArticle));
				}
				else
				{
					query.Append("AND (");
				}
				if (((ListCritmod.Count != 0) 
							&& (ListMagasin.Count != 0)) 
							&& (litsArticle.Count != 0))
				{
					query.Append("OR ");
				}
				else if (((ListCritmod.Count != 0) 
							&& (ListMagasin.Count != 0)))
				{
					query.Append("");
				}
				else
				{
					query.Append(") ");
				}
				if (((ListCritmod.Count != 0) 
							&& (ListMagasin.Count != 0)))
				{
					query.AppendFormat("(l.no_critmod IN({0}) AND mm.no_magasin IN({1}))) ", StringSQL.GenerationIN(ListCritmod), StringSQL.GenerationIN(ListMagasin));
				}
				query.Append(" UNION ");
				query.Append("SELECT \'3\' AS code , d.qt_vte, d.pamp, d.no_detvte, e.date_vte AS date, 0, c.pm, c.no_critmod, e.no_magasin, d.no_article ");
				query.Append("FROM detvte AS d ");
				query.Append("LEFT JOIN ligvte AS l ON(l.no_ligvte = d.no_ligvte) ");
				query.Append("LEFT JOIN entvte AS e ON(e.no_entvte = l.no_entvte) ");
				query.Append("LEFT JOIN critmod AS c ON(d.no_critmod = c.no_critmod) ");
				query.AppendFormat("WHERE e.date_vte >= \'{0}\' AND d.maj = 2 ", StringSQL.FormatSQLDate(_DateDeb));
				if ((litsArticle.Count != 0))
				{
					query.AppendFormat("AND (d.no_article IN({0})", StringSQL.GenerationIN(litsArticle));
				}
				else
				{
					query.Append("AND (");
				}
				if (((ListCritmod.Count != 0) 
							&& (ListMagasin.Count != 0)) 
							&& (litsArticle.Count != 0))
				{
					query.Append("OR ");
				}
				else if (((ListCritmod.Count != 0) 
							&& (ListMagasin.Count != 0)))
				{
					query.Append("");
				}
				else
				{
					query.Append(") ");
				}
				if (((ListCritmod.Count != 0) 
							&& (ListMagasin.Count != 0)))
				{
					query.AppendFormat("(d.no_critmod IN({0}) AND e.no_magasin IN({1}))) ", StringSQL.GenerationIN(ListCritmod), StringSQL.GenerationIN(ListMagasin));
				}
				// Closes the bracket opened before the first SELECT; sorting on the code string
				// processes all deliveries first, then outgoing movements, incoming movements and
				// sales, each group by date.
				query.Append(") ORDER BY code, date");
				SqlReader = new SQLDirectReader(Pool, query.ToString());
				SqlReader.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
				{
					while (SqlDataResult.DataReader.Read())
					{
						Reader.CancelCheck();
						_ModifPamp ModifPamp = new _ModifPamp();
						// A key is rebuilt from each row, and only rows whose key is tracked are
						// applied; the rest are read and ignored.
						ModifPamp.Pm = SqlDataResult.DataReader.GetBoolean(6);
						ModifPamp.No_CritMod = SqlDataResult.DataReader.GetString(7);
						ModifPamp.No_Magasin = SqlDataResult.DataReader.GetString(8);
						ModifPamp.No_Article = SqlDataResult.DataReader.GetString(9);
						string cle = ModifPamp.Cle();
						if (dicListeCalCul.ContainsKey(cle))
						{
							ModifPamp = dicListeCalCul[cle];
							string type = SqlDataResult.DataReader.GetString(0);
							int quantité = SqlDataResult.DataReader.GetInt32(1);
							decimal pamp = SqlDataResult.DataReader.GetDecimal(2);
							// Discounted unit price, rounded to the user's configured number of
							// decimals; only delivery rows use it as read, since the other cases
							// replace it with the running average.
							decimal pampcoef = pamp * coef;
							pampcoef = Math.Round(pampcoef, this._UserParam.Comportement.TailleDecimal);
							DateTime date = SqlDataResult.DataReader.GetDateTime(4);
							InstructionUpdate insUpdate = null;
							switch (type)
							{
								case "0":
									// A delivery is discounted only if dated between the key's
									// first delivery date and the range end; earlier or later ones
									// count at full price.
									if (((date <= _DateFin) 
												&& (date >= ModifPamp.Date)))
									{
										insUpdate = new InstructionUpdate("detmvt", new Field[] { new Field("pa", pampcoef) }, SqlDataResult.DataReader.GetString(3));
										ins.Add(insUpdate);
										// Example: stock 10 valued 100, delivery of 10 at 12 with
										// coef 0.9 gives value 100 + 12 * 0.9 * 10 = 208, stock 20
										// and average 10.4.
										ModifPamp.Valeur = (ModifPamp.Valeur + (pamp * (coef * quantité)));
									}
									else
									{
										ModifPamp.Valeur = (ModifPamp.Valeur + (pamp * quantité));
									}
									ModifPamp.Stock = (ModifPamp.Stock + quantité);
									if ((ModifPamp.Stock != 0))
									{
										ModifPamp.Pamp = Math.Round((ModifPamp.Valeur / ModifPamp.Stock), 4);
									}
									break;
								case "2":
									// The new price of the movement is the current running
									// average, or the last stored average when stock is zero,
									// which avoids dividing by zero.
									if ((ModifPamp.Stock == 0))
									{
										pampcoef = Math.Round(ModifPamp.Pamp, 4);
									}
									else
									{
										pampcoef = Math.Round((ModifPamp.Valeur / ModifPamp.Stock), 4);
									}
									// Only keys that came from the supplier's deliveries have
									// their movements rewritten, and only from the first delivery
									// date on; for the others the value follows the stored price.
									if ((ModifPamp.Liv && (date >= ModifPamp.Date)))
									{
										insUpdate = new InstructionUpdate("mvtdet", new Field[] { new Field("paht", pampcoef) }, SqlDataResult.DataReader.GetString(3));
										ins.Add(insUpdate);
										ModifPamp.Valeur = (ModifPamp.Valeur + (pamp * (coef * quantité)));
									}
									else
									{
										ModifPamp.Valeur = (ModifPamp.Valeur + (pamp * quantité));
									}
									ModifPamp.Stock = (ModifPamp.Stock + quantité);
									if ((ModifPamp.Stock != 0))
									{
										ModifPamp.Pamp = Math.Round((ModifPamp.Valeur / ModifPamp.Stock), 4);
									}
									break;
								case "1":
									if ((ModifPamp.Stock == 0))
									{
										pampcoef = Math.Round(ModifPamp.Pamp, 4);
									}
									else
									{
										pampcoef = Math.Round((ModifPamp.Valeur / ModifPamp.Stock), 4);
									}
									// Same rule as incoming movements, with quantity and value
									// taken out of the running totals instead of added.
									if ((ModifPamp.Liv && (date >= ModifPamp.Date)))
									{
										ModifPamp.Valeur = (ModifPamp.Valeur - (pamp * (coef * quantité)));
										insUpdate = new InstructionUpdate("mvtdet", new Field[] { new Field("paht", pampcoef) }, SqlDataResult.DataReader.GetString(3));
										ins.Add(insUpdate);
									}
									else
									{
										ModifPamp.Valeur = (ModifPamp.Valeur - (pamp * quantité));
									}
									ModifPamp.Stock = (ModifPamp.Stock - quantité);
									break;
								// Sales are always rewritten at the current average cost, and the
								// value removed uses that new cost rather than the stored one.
								case "3":
									if ((ModifPamp.Stock == 0))
									{
										pampcoef = Math.Round(ModifPamp.Pamp, 4);
									}
									else
									{
										pampcoef = Math.Round((ModifPamp.Valeur / ModifPamp.Stock), 4);
									}
									insUpdate = new InstructionUpdate("detvte", new Field[] { new Field("pamp", pampcoef) }, SqlDataResult.DataReader.GetString(3));
									ModifPamp.Valeur = (ModifPamp.Valeur - (pampcoef * quantité));
									ModifPamp.Stock = (ModifPamp.Stock - quantité);
									ins.Add(insUpdate);
									break;
							}
						}
					}
				};
				SqlReader.Execute(Traitement);
				// Writes the final average back to article rows: per article when Pm is true,
				// otherwise to every row matching the No_CritMod and store; keys whose average
				// stayed 0 are left unchanged.
				foreach (_ModifPamp ModifPamp in dicListeCalCul.Values)
				{
					if ((ModifPamp.Pamp != 0))
					{
						if ((ModifPamp.Pm == true))
						{
							InstructionUpdate insArticle = new InstructionUpdate("article", new Field[] { new Field("pamp", ModifPamp.Pamp) }, ModifPamp.No_Article);
							ins.Add(insArticle);
						}
						else
						{
							InstructionUpdateWithCondition insCondition = new InstructionUpdateWithCondition("article", new Field[] { new Field("pamp", ModifPamp.Pamp) }, "no_critmod = {0} AND no_magasin = {1}", new Field[] { new Field("no_critmod", ModifPamp.No_CritMod), new Field("no_article", ModifPamp.No_Magasin) });
							ins.Add(insCondition);
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Logs the whole inner-exception chain as error lines, with newlines turned into
				// HTML breaks, before rethrowing.
				Exception exLoop = ex;
				while ((exLoop != null))
				{
					_LogWriter.Add((exLoop.Message.Replace("\n", "<br/>") + ("<br/><br/><i>" + (exLoop.Source.Replace("\n", "<br/>") + (exLoop.StackTrace.Replace("\n", "<br/>") + "</i>")))), Typeligne.AvecErreurs);
					exLoop = exLoop.InnerException;
				}
				throw;
			}
			// On sauvegarde le log dans la base de donnees du soft
			ins.Add(this._LogWriter.InstructionsWrite());
			return ins;
		}
		
		/// <summary>
		/// Works backwards from current stock to the position at the start date: it adds back sales
		/// made since then and removes deliveries and net stock movements made since then.
		/// </summary>
		private void _CalculPampArriere(_ModifPamp ModifPamp, ProgressTraitment Traitement, ISqlConnectionsPool Pool, out int Mouvement, out int Stock, out decimal Valeur)
		{
			int mouvement = 0;
			int stock = 0;
			decimal valeur = 0;
			// Calcul dans les stock actuel
			StringBuilder query = new StringBuilder();
			// Current stock and its value at average cost, summed over all article rows matching
			// the key.
			query.Append("SELECT SUM(a.stock), SUM(a.pamp * a.stock)");
			query.Append("FROM article AS a ");
			query.AppendFormat("WHERE ", StringSQL.FormatSQLDate(_DateDeb));
			// Non-Pm keys match on No_CritMod and store; Pm keys match on the article number
			// alone.
			if ((ModifPamp.Pm == false))
			{
				query.AppendFormat("a.no_critmod = \'{0}\' AND a.no_magasin = \'{1}\'", _EchapperSQL(ModifPamp.No_CritMod), _EchapperSQL(ModifPamp.No_Magasin));
			}
			else
			{
				query.AppendFormat("a.no_article = \'{0}\'", _EchapperSQL(ModifPamp.No_Article));
			}
			SQLDirectReader SqlReader = new SQLDirectReader(Pool, query.ToString());
			SqlReader.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
			{
				while (SqlDataResult.DataReader.Read())
				{
					Reader.CancelCheck();
					stock = SqlDataResult.DataReader.GetInt32(0);
					valeur = SqlDataResult.DataReader.GetDecimal(1);
				}
			};
			SqlReader.Execute(Traitement);
			// Calcul des vente appres la date
			query = new StringBuilder();
			// Sales since the start date left stock, so their quantities and values are added
			// back.
			query.Append("SELECT SUM(d.qt_vte), SUM(d.pamp * d.qt_vte)");
			query.Append("FROM detvte AS d ");
			query.Append("LEFT JOIN article AS a ON(a.no_article = d.no_article) ");
			query.AppendFormat("WHERE d.maj = 2 AND d.date_vte >= \'{0}\' AND ", StringSQL.FormatSQLDate(_DateDeb));
			if ((ModifPamp.Pm == false))
			{
				query.AppendFormat("d.no_critmod = \'{0}\' AND a.no_magasin = \'{1}\'", _EchapperSQL(ModifPamp.No_CritMod), _EchapperSQL(ModifPamp.No_Magasin));
			}
			else
			{
				query.AppendFormat("d.no_article = \'{0}\'", _EchapperSQL(ModifPamp.No_Article));
			}
			SqlReader = new SQLDirectReader(Pool, query.ToString());
			SqlReader.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
			{
				while (SqlDataResult.DataReader.Read())
				{
					mouvement++;
					Reader.CancelCheck();
					stock = (stock + SqlDataResult.DataReader.GetInt32(0));
					valeur = (valeur + SqlDataResult.DataReader.GetDecimal(1));
				}
			};
			SqlReader.Execute(Traitement);
			// Calcul des mouvement de livraison après la date
			query = new StringBuilder();
			// Deliveries since the start date came into stock, so they are subtracted.
			query.Append("SELECT SUM(d.qt_liv), SUM(d.pa * d.qt_liv)");
			query.Append("FROM detmvt AS d ");
			query.Append("LEFT JOIN ligmvt AS l ON(l.no_ligmvt = d.no_ligmvt) ");
			query.Append("LEFT JOIN entmvt AS e ON(l.no_entmvt = e.no_entmvt) ");
			query.AppendFormat("WHERE d.flag_type < \'{1}\' AND e.date_ent >= \'{0}\' AND ", StringSQL.FormatSQLDate(_DateDeb), 256);
			if ((ModifPamp.Pm == false))
			{
				query.AppendFormat("l.no_critmod = \'{0}\' AND e.no_magasin = \'{1}\'", _EchapperSQL(ModifPamp.No_CritMod), _EchapperSQL(ModifPamp.No_Magasin));
			}
			else
			{
				query.AppendFormat("d.no_article = \'{0}\'", _EchapperSQL(ModifPamp.No_Article));
			}
			SqlReader = new SQLDirectReader(Pool, query.ToString());
			SqlReader.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
			{
				while (SqlDataResult.DataReader.Read())
				{
					mouvement++;
					Reader.CancelCheck();
					stock = (stock - SqlDataResult.DataReader.GetInt32(0));
					valeur = (valeur - SqlDataResult.DataReader.GetDecimal(1));
				}
			};
			SqlReader.Execute(Traitement);
			// Calcul des mouvement de stock après la date
			query = new StringBuilder();
			// Movement quantities are multiplied by t_sens to get a net signed quantity, which is
			// then subtracted to undo movements made since the start date.
			query.Append("SELECT SUM(d.qt_mvt * d.t_sens), SUM(d.paht * d.qt_mvt * d.t_sens)");
			query.Append("FROM mvtdet AS d ");
			query.Append("LEFT JOIN mvtlig AS l ON(l.no_mvtlig = d.no_mvtlig) ");
			query.Append("LEFT JOIN mvtmagasin AS mm ON(l.no_mvtmagasin = mm.no_mvtmagasin) ");
			query.AppendFormat("WHERE mm.datevaleur >= \'{0}\' AND ", StringSQL.FormatSQLDate(_DateDeb));
			if ((ModifPamp.Pm == false))
			{
				query.AppendFormat("l.no_critmod = \'{0}\' AND mm.no_magasin = \'{1}\'", _EchapperSQL(ModifPamp.No_CritMod), _EchapperSQL(ModifPamp.No_Magasin));
			}
			else
			{
				query.AppendFormat("d.no_article = \'{0}\'", _EchapperSQL(ModifPamp.No_Article));
			}
			SqlReader = new SQLDirectReader(Pool, query.ToString());
			SqlReader.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult SqlDataResult)
			{
				while (SqlDataResult.DataReader.Read())
				{
					mouvement++;
					Reader.CancelCheck();
					stock = (stock - SqlDataResult.DataReader.GetInt32(0));
					valeur = (valeur - SqlDataResult.DataReader.GetDecimal(1));
				}
			};
			SqlReader.Execute(Traitement);
			// Results go through out parameters, because the locals were changed inside the reader
			// callbacks.
			Mouvement = mouvement;
			Stock = stock;
			Valeur = valeur;
		}
	}
}
