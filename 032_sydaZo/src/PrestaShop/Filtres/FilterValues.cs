/*
 * Appends one webservice filter that matches any value in a list, joining the values with "|" and
 * URL-escaping each one.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace sydaZo.PrestaShop
{
	/// <summary>
	/// Filtre sur une liste de valeurs : « filter[champ]=[v1|v2|...] ».
	/// </summary>
	public class FilterValues : IFilter
	{
		public readonly string Name;
		public readonly List<string> Values;

		public FilterValues(string name, IEnumerable<string> values)
		{
			Name = name;
			// Later changes to the passed sequence don't reach the filter, and an empty sequence
			// yields "&filter[name]=[]".
			Values = new List<string>(values);
		}

		public void CompleteQuery(StringBuilder query)
		{
			query.Append("&filter[").Append(Name).Append("]=[");
			for (int i = 0; i < Values.Count; i++)
			{
				if (i > 0) query.Append("|");
				query.Append(Uri.EscapeDataString(Values[i]));
			}
			query.Append("]");
		}
	}
}
