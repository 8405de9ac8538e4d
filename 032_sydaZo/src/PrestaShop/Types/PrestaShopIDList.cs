using System.Collections.Generic;

namespace sydaZo.PrestaShop.Types
{
	/// <summary>
	/// Liste d'ID d'une association (&lt;images&gt;&lt;image&gt;&lt;id&gt;3&lt;/id&gt;&lt;/image&gt;...).
	/// </summary>
	public class PrestaShopIDList : List<string>
	{
		public void Empty() { Clear(); }

		/// <summary>
		/// Ajoute l'ID s'il n'y est pas déjà ; un ID vide ou « 0 » n'est pas ajouté.
		/// </summary>
		public void AssureValue(string id)
		{
			if (id != null && id != "" && id != "0" && !Contains(id)) Add(id);
		}
	}
}
