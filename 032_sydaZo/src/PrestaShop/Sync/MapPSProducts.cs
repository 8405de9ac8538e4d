using System.Collections.Generic;
using System.Linq;

namespace sydaZo.PrestaShop.Sync
{
	/// <summary>
	/// Articles à rapprocher de PrestaShop, par numéro d'article.
	/// </summary>
	public class MapPSProducts : Dictionary<long, MapPSProductItem>
	{
		Dictionary<string, MapPSProductItem> _ByCombinationID;

		public void Add(MapPSProductItem item) { Add(item.P_NoArticle, item); }

		/// <summary>
		/// Retire les articles donnés.
		/// </summary>
		public void Delete(IEnumerable<long> noArticles)
		{
			foreach (var no in noArticles) Remove(no);
			InvalideCache();
		}

		/// <summary>
		/// Retire les articles sans produit PrestaShop et les ajoute à notFound.
		/// </summary>
		public void DeleteAllNotFound(HashSet<long> notFound)
		{
			foreach (var item in Values.Where(i => i.PS_ProductID == null).ToList())
			{
				notFound.Add(item.P_NoArticle);
				Remove(item.P_NoArticle);
			}
			InvalideCache();
		}

		public MapPSProductItem GetByCombinationID(string combinationID)
		{
			if (_ByCombinationID == null)
			{
				_ByCombinationID = new Dictionary<string, MapPSProductItem>();
				foreach (var item in Values)
					if (item.PS_CombinationID != null && !_ByCombinationID.ContainsKey(item.PS_CombinationID)) _ByCombinationID.Add(item.PS_CombinationID, item);
			}
			MapPSProductItem found;
			return combinationID != null && _ByCombinationID.TryGetValue(combinationID, out found) ? found : null;
		}

		/// <summary>
		/// ID des produits PrestaShop trouvés, chacun une fois.
		/// </summary>
		public List<string> GetPSProductsIDList()
		{
			return Values.Where(i => i.PS_ProductID != null).Select(i => i.PS_ProductID).Distinct().ToList();
		}

		/// <summary>
		/// À appeler après avoir changé les ID des éléments : l'index par déclinaison sera refait.
		/// </summary>
		public void InvalideCache() { _ByCombinationID = null; }
	}
}
