using System.Text;

namespace sydaZo.PrestaShop
{
	/// <summary>
	/// Filtre d'une liste du webservice PrestaShop : ajoute sa partie « &amp;filter[champ]=... » à la requête.
	/// </summary>
	public interface IFilter
	{
		void CompleteQuery(StringBuilder query);
	}
}
