using System.Collections.Generic;

namespace sydaZo.PrestaShop.Sync
{
	/// <summary>
	/// Quantités réservées par les commandes PrestaShop valides pas encore importées, par produit et déclinaison.
	/// </summary>
	public class PrestaShopReservedStock
	{
		readonly Dictionary<string, int> _Qtes = new Dictionary<string, int>();

		static string Key(string productID, string combinationID)
		{
			return productID + "/" + (combinationID == null || combinationID == "" ? "0" : combinationID);
		}

		public void Add(string productID, string combinationID, int qty)
		{
			int q;
			var k = Key(productID, combinationID);
			_Qtes.TryGetValue(k, out q);
			_Qtes[k] = q + qty;
		}

		public int GetReservedStocksFor(string productID, string combinationID)
		{
			int q;
			return _Qtes.TryGetValue(Key(productID, combinationID), out q) ? q : 0;
		}
	}
}
