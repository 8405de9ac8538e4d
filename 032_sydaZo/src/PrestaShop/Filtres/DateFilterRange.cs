using System;
using System.Text;
using sydaZo.PrestaShop.Types;

namespace sydaZo.PrestaShop
{
	/// <summary>
	/// Filtre des dates postérieures ou égales à une date : « filter[champ]=[min,max]&amp;date=1 »
	/// (le webservice n'accepte les filtres de date qu'avec date=1).
	/// </summary>
	public class DateFilterRange : FilterRange
	{
		public DateFilterRange(string name, DateTime minimum)
			: base(name, PrestaShopDateTime.ConvertToPrestaShopFormat(minimum), PrestaShopDateTime.ConvertToPrestaShopFormat(DateTime.MaxValue.Date)) { }

		public override void CompleteQuery(StringBuilder query)
		{
			base.CompleteQuery(query);
			query.Append("&date=1");
		}
	}
}
