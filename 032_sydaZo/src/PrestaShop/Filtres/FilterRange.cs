/*
 * Appends one webservice filter for a single value or a min,max range, with both values written in
 * invariant culture and URL-escaped.
 */
using System;
using System.Globalization;
using System.Text;

namespace sydaZo.PrestaShop
{
	/// <summary>
	/// Filtre sur une valeur (« filter[champ]=[valeur] ») ou un intervalle (« filter[champ]=[min,max] »).
	/// </summary>
	public class FilterRange : IFilter
	{
		public readonly string Name;
		public readonly string Min;
		public readonly string Max;

		public FilterRange(string name, object value) : this(name, value, null) { }

		public FilterRange(string name, object min, object max)
		{
			Name = name;
			Min = Convert.ToString(min, CultureInfo.InvariantCulture);
			// A null max selects the single-value form.
			Max = max == null ? null : Convert.ToString(max, CultureInfo.InvariantCulture);
		}

		public virtual void CompleteQuery(StringBuilder query)
		{
			// The name goes in unescaped; for example, name "id" with min 3 and max 7 appends
			// "&filter[id]=[3,7]".
			query.Append("&filter[").Append(Name).Append("]=[").Append(Uri.EscapeDataString(Min));
			if (Max != null) query.Append(",").Append(Uri.EscapeDataString(Max));
			query.Append("]");
		}
	}
}
