using System;
using System.Collections.Generic;
using sydaZo.PrestaShop.Types;

namespace sydaZo.PrestaShop.Objects
{
	/// <summary>
	/// Propriétés liées (PrestaShopAttribute) d'un type d'objet pour une version du webservice, lues une
	/// fois par couple type/version. Properties : par nom d'élément en minuscules ; PropertiesToClean :
	/// éléments des versions plus récentes, à ne pas renvoyer.
	/// </summary>
	public class PrestaShopMegaCache
	{
		public readonly Dictionary<string, PrestaShopProperty> Properties = new Dictionary<string, PrestaShopProperty>();
		public readonly HashSet<string> PropertiesToClean = new HashSet<string>();

		static readonly Dictionary<string, PrestaShopMegaCache> _Cache = new Dictionary<string, PrestaShopMegaCache>();

		public static PrestaShopMegaCache GetProperties(Type type, Version version)
		{
			var key = type.FullName + "|" + version;
			lock (_Cache)
			{
				PrestaShopMegaCache cache;
				if (_Cache.TryGetValue(key, out cache)) return cache;
				cache = new PrestaShopMegaCache();
				foreach (var p in type.GetProperties())
				{
					var attr = Attribute.GetCustomAttribute(p, typeof(PrestaShopAttribute), true) as PrestaShopAttribute;
					if (attr == null) continue;
					var name = attr.Name.ToLower();
					if (attr.IsAvailableFor(version)) cache.Properties[name] = new PrestaShopProperty(p, attr);
					else cache.PropertiesToClean.Add(name);
				}
				_Cache.Add(key, cache);
				return cache;
			}
		}
	}
}
