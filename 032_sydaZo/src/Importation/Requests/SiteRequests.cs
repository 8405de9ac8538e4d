using System;
using System.Collections.Generic;
using RepGestionBase;
using RepGestionSQL;

namespace sydaZo.Importation.Requests
{
	/// <summary>
	/// Lectures communes aux demandes des sites.
	/// </summary>
	static class SiteRequests
	{
		/// <summary>
		/// Magasin du site (si_site.no_magasin), 0 s'il est inconnu.
		/// </summary>
		public static long NoMagasinDuSite(ContexteMetier ctx, string idSite)
		{
			long no;
			if (!long.TryParse(idSite, out no)) return 0;
			foreach (var n in Read(ctx, "SELECT no_magasin FROM si_site WHERE no_si_site = @site AND no_magasin IS NOT NULL", "@site", no)) return n;
			return 0;
		}

		/// <summary>
		/// Première colonne (numéro) de chaque ligne d'une requête à un paramètre.
		/// </summary>
		public static List<long> Read(ContexteMetier ctx, string sql, string nom, object valeur)
		{
			var res = new List<long>();
			ctx.SQLReader(delegate (SQLDirectReader reader)
			{
				using (var cmd = reader.SQLConnection.CreateCommand())
				{
					cmd.CommandText = sql;
					var p = cmd.CreateParameter();
					p.ParameterName = nom;
					p.Value = valeur;
					cmd.Parameters.Add(p);
					using (var dr = cmd.ExecuteReader()) while (dr.Read()) res.Add(Convert.ToInt64(dr.GetValue(0)));
				}
			});
			return res;
		}
	}
}
