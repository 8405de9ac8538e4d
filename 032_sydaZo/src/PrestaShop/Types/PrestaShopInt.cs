/*
 * Holds a PrestaShop integer written in invariant culture.
 */
using System.Globalization;

namespace sydaZo.PrestaShop.Types
{
	/// <summary>
	/// Entier PrestaShop ; une valeur vide vaut 0.
	/// </summary>
	public class PrestaShopInt : PrestaShopValueType<int>
	{
		public override string StringValue { get { return _Value.ToString(CultureInfo.InvariantCulture); } }

		public bool IsZero { get { return _Value == 0; } }

		protected override int Parse(string text)
		{
			decimal d;
			// Text is parsed as a decimal so "3.000000" reads as 3. The cast truncates, so "2.9"
			// gives 2, and unreadable text gives 0.
			return decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? (int)d : 0;
		}
	}
}
