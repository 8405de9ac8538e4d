using RepGestionBase.Replication;
using RepGestionSQL;
using GestionBase.ClassWrite.StuctureTable;

namespace GestionBase.ClassWrite
{
	/// <summary>
	/// 
	/// </summary>
	public class TArticle : AArticle
	{	
		/// <summary>
		/// 
		/// </summary>
		/// <param name="No_CritMod"></param>
		/// <param name="No_Magasin"></param>
		/// <param name="No_LibTaille"></param>
		/// <param name="Source"></param>
		/// <returns></returns>
		public static TArticle CreateArticleFromCMT(string No_CritMod, string No_Magasin, string No_LibTaille, SQLDirectReader Source) 
		{
			TArticle UnArticle= new TArticle();
			UnArticle.Traitment = Source;
			UnArticle.Read("article.no_critmod = '"+("" + No_CritMod).Replace("'", "''")+"' AND article.no_magasin = '"+("" + No_Magasin).Replace("'", "''")+"' AND article.no_libtaille = '"+("" + No_LibTaille).Replace("'", "''")+"'");
			return UnArticle;
		}

        /// <summary>
        /// 
        /// </summary>
        /// <param name="No_Magasin"></param>
        /// <param name="No_Critmod"></param>
        /// <param name="PA"></param>
        /// <returns></returns>
        public static Instructions ChgPrix(string No_Magasin, string No_Critmod, decimal PA)
        {
            Instructions Inst = new Instructions();
            // One update sets the purchase price of every article with this store and criteria
            // record. PA.ToString uses the invariant culture.
            Inst.Add(new InstructionUpdateWithCondition("article", new Field[]{new Field("pa", PA.ToString(System.Globalization.CultureInfo.InvariantCulture))}, 
                            "no_magasin = '{0}' AND no_critmod = '{1}'", 
                            new Field("no_magasin", No_Magasin), 
                            new Field("no_critmod", No_Critmod)) { Erreur = false }); 
            return Inst;
        }

        /// <summary>
		/// Set le numéro du modèle (Critmod)
		/// </summary>
        /// <param name="Critmod"></param>
		public void SetCritMod(SCritMod Critmod)
		{
			if (_C_No_Critmod != Critmod.No_Interne) 
			{
				_C_No_Critmod = Critmod.No_Interne;
				_Modifier = true;
			}
		}

        /// <summary>
        /// 
        /// </summary>
        /// <param name="No_Article"></param>
		public void SetNoArticle(string No_Article)
		{
			_I_No_Article = No_Article;
			// Setting the number marks the article unmodified, so it is not written again only
			// because it received its number.
			_Modifier = false;
		}

		/// <summary>
		/// Set la quantité stock alerte
		/// </summary>
		/// <param name="QteStkAlerte"></param>
		public void SetQSM(int QteStkAlerte)
		{
			_C_QSM = QteStkAlerte;
			// The article is marked modified even when the quantity has not changed.
			_Modifier = true;
		}
    }
}
