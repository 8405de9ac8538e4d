namespace sydaZo.PrestaShop.Exporters
{
	/// <summary>
	/// Champ lu par un exportateur : l'expression SQL (colonne ou sous-requête) et le nom sous lequel la
	/// lire dans WorkData.
	/// </summary>
	public class af
	{
		public readonly string Alias;
		public readonly string Sql;

		public af(string alias, string sql)
		{
			Alias = alias;
			Sql = sql;
		}

		/// <summary>
		/// « (expression) AS alias » : une sous-requête « SELECT ... » est ainsi mise entre parenthèses.
		/// </summary>
		public override string ToString() { return string.Format("({0}) AS {1}", Sql, Alias); }
	}
}
