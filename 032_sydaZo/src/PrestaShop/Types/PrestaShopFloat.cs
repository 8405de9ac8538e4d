using System.Globalization;

namespace sydaZo.PrestaShop.Types
{
	/// <summary>
	/// Nombre décimal PrestaShop (point décimal, six décimales) ; une valeur vide vaut 0.
	/// </summary>
	public class PrestaShopFloat : PrestaShopValueType<decimal>
	{
		public override string StringValue { get { return _Value.ToString("0.000000", CultureInfo.InvariantCulture); } }

		public bool IsZero { get { return _Value == 0; } }

		protected override decimal Parse(string text)
		{
			decimal d;
			return decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : 0;
		}
	}
}
