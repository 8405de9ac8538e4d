/*
 * Loads, in one read, a collection of TArticle for every article whose critmod belongs to the
 * given model.
 */
using System;
using RepGestionBase.Replication;
using RepGestionSQL;

namespace GestionBase.ClassWrite
{
	/// <summary>
	/// 
	/// </summary>
	public class TArticles : TClassWrites<TArticle>
	{
		/// <summary>
		/// 
		/// </summary>
		/// <param name="No_Modele"></param>
		/// <param name="Source"></param>
		/// <returns></returns>
		public static TArticles CreateArticlesFromModele(string No_Modele, SQLDirectReader Source) 
		{
			TArticles UnArticle = new TArticles();
			UnArticle.Traitment = Source;
			// The subquery selects the model's critmod numbers. Quotes in the model number are
			// doubled so it stays a single literal.
			UnArticle.Read("article.no_critmod IN (SELECT no_critmod FROM critmod WHERE no_modele = '"+("" + No_Modele).Replace("'", "''")+"')");
			return UnArticle;
		}

        /// <summary>
        /// 
        /// </summary>
		public TArticles():base()
		{}
	}
}
