using System;

namespace sydaZo.PrestaShop.Types
{
	/// <summary>
	/// Lie une propriété d'un objet PrestaShop à l'élément XML « Name ». MinVersion (« 1.5 »...) : version
	/// du webservice à partir de laquelle l'élément existe ; ReadOnly : élément lu mais jamais renvoyé.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
	public class PrestaShopAttribute : Attribute
	{
		public readonly string Name;
		public readonly string MinVersion;
		public readonly bool ReadOnly;

		public PrestaShopAttribute(string name, string minVersion = null, bool readOnly = false)
		{
			Name = name;
			MinVersion = minVersion;
			ReadOnly = readOnly;
		}

		public bool IsAvailableFor(Version version)
		{
			return MinVersion == null || version == null || version >= new Version(MinVersion);
		}
	}
}
