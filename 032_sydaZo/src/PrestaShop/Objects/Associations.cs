using sydaZo.PrestaShop.Types;

namespace sydaZo.PrestaShop.Objects
{
	/// <summary>
	/// Associations d'un produit : ses catégories, ses déclinaisons et ses images.
	/// </summary>
	public class ProductAssociations : PrestaShopAssociations
	{
		public readonly PrestaShopIDList CategoriesID;
		public readonly PrestaShopIDList CombinationsID;
		public readonly PrestaShopIDList ImagesID;

		public ProductAssociations()
		{
			CategoriesID = Declare("categories", "category");
			CombinationsID = Declare("combinations", "combination");
			ImagesID = Declare("images", "image");
		}
	}

	/// <summary>
	/// Associations d'une déclinaison : ses valeurs d'options et ses images.
	/// </summary>
	public class CombinationAssociations : PrestaShopAssociations
	{
		public readonly PrestaShopIDList ProductOptionsID;
		public readonly PrestaShopIDList ImagesID;

		public CombinationAssociations()
		{
			ProductOptionsID = Declare("product_option_values", "product_option_value");
			ImagesID = Declare("images", "image");
		}
	}

	/// <summary>
	/// Associations d'une ligne de commande : ses taxes.
	/// </summary>
	public class OrderDetailAssociations : PrestaShopAssociations
	{
		public readonly PrestaShopIDList TaxesID;

		public OrderDetailAssociations()
		{
			TaxesID = Declare("taxes", "tax");
		}
	}
}
