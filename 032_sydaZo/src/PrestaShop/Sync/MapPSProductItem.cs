namespace sydaZo.PrestaShop.Sync
{
	/// <summary>
	/// Un article et le produit (et la déclinaison) PrestaShop qui lui correspond ; null tant qu'il n'est pas trouvé.
	/// </summary>
	public class MapPSProductItem
	{
		public long P_NoArticle;
		public string PS_ProductID;
		public string PS_CombinationID;

		public MapPSProductItem() { }

		public MapPSProductItem(long noArticle) { P_NoArticle = noArticle; }
	}
}
