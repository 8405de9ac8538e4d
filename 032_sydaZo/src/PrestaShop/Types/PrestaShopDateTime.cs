using System;
using System.Globalization;

namespace sydaZo.PrestaShop.Types
{
	/// <summary>
	/// Date PrestaShop « yyyy-MM-dd HH:mm:ss » ; « 0000-00-00 00:00:00 » ou vide donne null.
	/// </summary>
	public class PrestaShopDateTime : PrestaShopValueType<DateTime?>
	{
		public const string Format = "yyyy-MM-dd HH:mm:ss";

		public override string StringValue { get { return _Value == null ? "" : ConvertToPrestaShopFormat(_Value.Value); } }

		protected override DateTime? Parse(string text)
		{
			DateTime d;
			if (DateTime.TryParseExact(text, Format, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return d;
			return null;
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
