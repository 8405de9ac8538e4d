using System.Xml;
using sydaZo.PrestaShop.Types;

namespace sydaZo.PrestaShop
{
	/// <summary>
	/// Valeur d'un élément d'objet PrestaShop qui retient si elle a été changée depuis son chargement.
	/// </summary>
	public abstract class PrestaShopBaseType
	{
		protected bool _HasBeenModified;

		public virtual bool HasBeenModified { get { return _HasBeenModified; } }

		public abstract void WriteTo(PrestaShopWebService webService, PrestaShopAttribute attribute, XmlWriter xmlWriter);

		public abstract void LoadFrom(PrestaShopWebService webService, PrestaShopAttribute attribute, XmlNode node);
	}

	/// <summary>
	/// Valeur simple écrite en texte dans son élément.
	/// </summary>
	public abstract class PrestaShopValueType<T> : PrestaShopBaseType
	{
		protected T _Value;

		public T Value
		{
			get { return _Value; }
			set { if (!Equals(_Value, value)) { _Value = value; _HasBeenModified = true; } }
		}

		/// <summary>
		/// Valeur telle qu'échangée avec PrestaShop.
		/// </summary>
		public abstract string StringValue { get; }

		protected abstract T Parse(string text);

		public override void WriteTo(PrestaShopWebService webService, PrestaShopAttribute attribute, XmlWriter xmlWriter)
		{
			xmlWriter.WriteString(StringValue ?? "");
		}

		public override void LoadFrom(PrestaShopWebService webService, PrestaShopAttribute attribute, XmlNode node)
		{
			_Value = Parse(node.InnerText);
			_HasBeenModified = false;
		}

		public override string ToString() { return StringValue; }
	}
}
