using System;
using System.Globalization;

namespace sydaZo.PrestaShop.Types
{
	/// <summary>
	/// Date PrestaShop « yyyy-MM-dd HH:mm:ss » ; « 0000-00-00 00:00:00 » ou vide donne DateTime.MinValue,
	/// renvoyé de même. StringValue est le texte reçu tant que la valeur n'a pas été changée.
	/// </summary>
	public class PrestaShopDateTime : PrestaShopValueType<DateTime>
	{
		public const string Format = "yyyy-MM-dd HH:mm:ss";
		string _Text;

		public override string StringValue
		{
			get
			{
				if (!HasBeenModified && _Text != null) return _Text;
				return _Value == DateTime.MinValue ? "0000-00-00 00:00:00" : ConvertToPrestaShopFormat(_Value);
			}
		}

		protected override DateTime Parse(string text)
		{
			_Text = text;
			DateTime d;
			return DateTime.TryParseExact(text, Format, CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? d : DateTime.MinValue;
		}

		public static DateTime ConvertFromPrestaShopFormat(string text)
		{
			return DateTime.ParseExact(text, Format, CultureInfo.InvariantCulture);
		}

		public static string ConvertToPrestaShopFormat(DateTime date)
		{
			return date.ToString(Format, CultureInfo.InvariantCulture);
		}
	}
}
