/*
 * Reads any non-blank text other than "0" as true, for example " 2 " or "true", and writes "1" or
 * "0".
 */
namespace sydaZo.PrestaShop.Types
{
	/// <summary>
	/// Booléen PrestaShop : « 1 » ou « 0 ».
	/// </summary>
	public class PrestaShopBool : PrestaShopValueType<bool>
	{
		public override string StringValue { get { return _Value ? "1" : "0"; } }

		protected override bool Parse(string text) { return text != null && text.Trim() != "" && text.Trim() != "0"; }
	}
}
