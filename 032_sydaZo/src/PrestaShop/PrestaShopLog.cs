namespace sydaZo.PrestaShop
{
	/// <summary>
	/// Journal d'un pont PrestaShop, accepté par le constructeur de PrestaShopWebService (qui écrit dans les
	/// journaux du contexte).
	/// </summary>
	public class PrestaShopLog
	{
	}
}
