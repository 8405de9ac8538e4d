/*
 * Reads an article row together with its pricing for a sale date. After the normal read,
 * ExecuteReader calls returnsolde twice and derives a sale status, a price and an on-sale flag.
 * The factories store the sale date before reading, by critmod, size label and store, or by
 * article number. PVS_P and PVS_A run returnprochainsolde and returnanciensolde for the same
 * article and date on the given reader's connection.
 */
using System;
using System.Data;
using System.Data.OleDb;
using RepCommon;
using RepGestionBase.Replication;
using RepGestionSQL;
using TemplateObjet;

namespace GestionBase.ClassWrite
{
	/// <summary>
	/// Class de WRITE. Représente un ARTICLE DE VENTE pour la table Article
	/// </summary>
	public class TarificationArticle : LArticle
	{
		private DateTime _DateVente;

		/// <summary>
		/// Passed as the fifth argument to every sale function call below, printed as True or
		/// False.
		/// </summary>
		public bool ReadFull = false;

		private StatutVte _StatutSolde;
		/// <summary>
		/// Retourne les informations INFO1?: None DEBUT_SOLDE ou FIN_SOLDE
		/// </summary>
		public StatutVte StatutSolde
		{
			get {return _StatutSolde;}
		}

		private decimal _PVS;
		/// <summary>
		/// Retourne les informations sur la base INFO1  en fonction de la Date de Vente souhaitée
		/// </summary>
		public decimal PVS
		{
            get { return _PVS; }
		}

		private bool _EnSolde;
		/// <summary>
		/// Retourne vrai si l'article est en solde à la dat de réference
		/// </summary>
		public bool EnSolde
		{
			get { return _EnSolde; }
		}

		private string _No_Magasin = "";

		/// <summary>
		/// Initialise une nouvelle instance de la classe TarificationArticle.
		/// </summary>
		public TarificationArticle():base()
		{}

		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		public override string GetNameTable()
		{
			return "article";
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="No_Critmod"></param>
		/// <param name="No_LibTaille"></param>
		/// <param name="No_Magasin"></param>
		/// <param name="Source"></param>
		/// <returns></returns>
		public static TarificationArticle CreateOnArticle(string No_Critmod, string No_LibTaille, string No_Magasin, DateTime DateVente, SQLDirectReader Source)
		{
			TarificationArticle UnArticle = new TarificationArticle();
			UnArticle._No_Magasin = No_Magasin;
			UnArticle._DateVente = DateVente;
			UnArticle.Traitment = Source;
			// AddOn joins libtaille and restricts the read to the store, so the size number in the
			// condition is matched on libtaille.
			UnArticle.AddOn = "article.no_libtaille = libtaille.no_libtaille AND article.no_magasin = '"+("" + No_Magasin).Replace("'", "''")+"'";
			UnArticle.Read("article.no_critmod = '"+("" + No_Critmod).Replace("'", "''")+"' and libtaille.no_libtaille = '"+("" + No_LibTaille).Replace("'", "''")+"'");
			
			return UnArticle;
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="No_Article"></param>
		/// <param name="Source"></param>
		/// <returns></returns>
		public static TarificationArticle CreateOnNo_article(string No_Article, DateTime DateVente, SQLDirectReader Source)
		{
			TarificationArticle UnArticle = new TarificationArticle();
			UnArticle._No_Magasin = "article.no_article";
			UnArticle._DateVente = DateVente;
			UnArticle.Traitment = Source;
			UnArticle.Read("article.no_article = '"+("" + No_Article).Replace("'", "''")+"'");
			
			return UnArticle;
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="Reader"></param>
		/// <param name="Promo"></param>
		/// <returns></returns>
		public decimal PVS_P(SQLDirectReader Reader, bool Promo)
		{
			decimal Solde = 0;
			// No_Interne goes in unquoted, and the booleans print as True or False. With Promo
			// true and ReadFull false, this reads returnprochainsolde(<no>, '<date>' :: date,
			// False, True, False, true).
			string SqlText = "SELECT returnprochainsolde("+No_Interne+", '"+StringSQL.FormatSQLDate(_DateVente)+"' :: date, "+ (!Promo) +", "+Promo+", "+ReadFull +", true)";
            SQLDirectReader Sql = new SQLDirectReader(Reader.SQLConnection, SqlText);
			// The handler writes into the captured Solde, so 0 is returned when no row is read.
			Sql.DatasTraitment += delegate(SQLDirectReader sender, SQLReaderResult data)
			{
				if (data.DataReader.Read())
				{
					Solde = data.DataReader.GetDecimal(0);
				}
			};
			Sql.Execute(_Traitment);
			return Solde;
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="Reader"></param>
		/// <param name="Promo"></param>
		/// <returns></returns>
		public decimal PVS_A(SQLDirectReader Reader, bool Promo)
		{
            decimal Solde = 0;
			// Same call shape as PVS_P, with the other function name and the same flag pair driven
			// by Promo.
			string SqlText = "SELECT returnanciensolde("+No_Interne+", '"+StringSQL.FormatSQLDate(_DateVente)+"' :: date, "+ (!Promo) +", "+Promo+", "+ReadFull +", true)";
			SQLDirectReader Sql = new SQLDirectReader(Reader.SQLConnection, SqlText);
			Sql.DatasTraitment += delegate(SQLDirectReader sender, SQLReaderResult data)
			{
				if (data.DataReader.Read())
				{
					Solde = data.DataReader.GetDecimal(0);
				}
			};
			Sql.Execute(_Traitment);
			return Solde;
		}

		/// <summary>
		/// 
		/// </summary>
		public override void ExecuteReader()
		{
			// Locking the instance means another lock on this object cannot interleave with the
			// read and the sale fields it sets.
			lock(this)
			{
				base.ExecuteReader ();
				// An empty No_Interne after the read leaves the sale fields as they were.
				if (No_Interne != "")
				{
					decimal Soldes = 0;
					decimal Soldep = 0;
					// The two returnsolde calls differ only in their third and fourth flags:
					// true,false fills Soldes, and false,true fills Soldep.
					string SqlText = "SELECT returnsolde("+No_Interne+", '"+StringSQL.FormatSQLDate(_DateVente)+"' :: date, true, false, "+ReadFull+", true, '')"; 
					SQLDirectReader Solder = new SQLDirectReader(GetConnection (), SqlText);
					Solder.DatasTraitment += delegate(SQLDirectReader sender, SQLReaderResult data)
					{
						if (data.DataReader.Read())
						{
							Soldes = data.DataReader.GetDecimal(0);
						}
					};
					Solder.Execute(_Traitment);

					SqlText = "SELECT returnsolde("+No_Interne+", '"+StringSQL.FormatSQLDate(_DateVente)+"' :: date, false, true, "+ReadFull+", true, '')"; 
					SQLDirectReader Solderp = new SQLDirectReader(GetConnection (), SqlText);
					Solderp.DatasTraitment += delegate(SQLDirectReader sender, SQLReaderResult data)
					{
						if (data.DataReader.Read())
						{
							Soldep = data.DataReader.GetDecimal(0);
						}
					};
					Solderp.Execute(_Traitment);

					// When both are non-zero, only the smaller survives, and a tie goes to Soldes.
					// For example, 20 and 25 keeps 20 as DEBUT_SOLDE, while 30 and 25 keeps 25 as
					// FIN_SOLDE.
					if (Soldes != 0 && Soldep != 0)
					{
						if (Soldes <= Soldep) 
						{
							Soldep = 0;
						}
						else
						{
							Soldes = 0;
						}
					}
					if (Soldes != 0)
					{					
						_StatutSolde = StatutVte.DEBUT_SOLDE;
						_PVS = Soldes;
						_EnSolde = true;
					}
					else
					{
						if (Soldep != 0)
						{					
							_StatutSolde = StatutVte.FIN_SOLDE;
							_PVS = Soldep;
							_EnSolde = true;
						}
						else
						{
							// With neither price found, the status is NONE, PVS is 0 and the
							// article is not on sale.
							_StatutSolde = StatutVte.NONE;
							_PVS = 0;
							_EnSolde = false;
						}
					}
				}
			}
		}
	}
}
