using System.Reflection;
using sydaZo.PrestaShop.Types;

namespace sydaZo.PrestaShop.Objects
{
	/// <summary>
	/// Propriété d'un objet PrestaShop et l'attribut qui la lie à son élément XML.
	/// </summary>
	public class PrestaShopProperty
	{
		public readonly PropertyInfo PropInfos;
		public readonly PrestaShopAttribute Attributes;

		public PrestaShopProperty(PropertyInfo propInfos, PrestaShopAttribute attributes)
		{
			PropInfos = propInfos;
			Attributes = attributes;
		}
	}
}
