/*
 * Holds PrestaShop text exactly as received and writes it back unchanged.
 */
namespace sydaZo.PrestaShop.Types
{
	public class PrestaShopString : PrestaShopValueType<string>
	{
		public override string StringValue { get { return _Value; } }

		/// <summary>
		/// Null, empty and "0" all count as zero.
		/// </summary>
		public bool IsZero { get { return _Value == null || _Value == "" || _Value == "0"; } }

		protected override string Parse(string text) { return text; }
	}
}
