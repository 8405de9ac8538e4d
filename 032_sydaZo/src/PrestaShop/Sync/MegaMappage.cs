using System;
using System.Collections.Generic;
using System.Data;
using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionSQL;

namespace sydaZo.PrestaShop.Sync
{
	/// <summary>
	/// Table de correspondance nommée (mega_mappage_map) entre numéros internes et valeurs externes (ID d'un
	/// site...), rangées par catégorie (mega_mappage_category : « clients », « pays », « stocks_syncinfo »...).
	/// La carte et ses catégories sont créées à la première demande ; les écritures passent par le réplicateur.
	/// </summary>
	public class MegaMappage
	{
		public readonly string Nom;
		public readonly MegaMappageMode Mode;
		public long MappageID { get { return _MappageID; } }
		long _MappageID;
		readonly Dictionary<string, MegaMappageCategory> _Categories = new Dictionary<string, MegaMappageCategory>();

		public MegaMappage(ContexteMetier ctx, string nom, MegaMappageMode mode)
		{
			Nom = nom;
			Mode = mode;
			_MappageID = FindOrCreate(ctx, "mega_mappage_map", "SELECT no_mega_mappage_map FROM mega_mappage_map WHERE nom = @nom", null,
				new Field("nom", nom));
		}

		/// <summary>
		/// Rend la catégorie, créée en base si elle n'existe pas encore.
		/// </summary>
		public MegaMappageCategory GetCategory(ContexteMetier ctx, string nom)
		{
			lock (_Categories)
			{
				MegaMappageCategory cat;
				if (!_Categories.TryGetValue(nom, out cat))
				{
					long no = FindOrCreate(ctx, "mega_mappage_category", "SELECT no_mega_mappage_category FROM mega_mappage_category WHERE no_mega_mappage_map = @map AND nom = @nom", _MappageID,
						new Field("no_mega_mappage_map", _MappageID), new Field("nom", nom));
					cat = new MegaMappageCategory(this, no, nom);
					_Categories.Add(nom, cat);
				}
				return cat;
			}
		}

		/// <summary>
		/// Oublie les valeurs lues : elles seront relues de la base à la prochaine demande.
		/// </summary>
		public void ResetCache()
		{
			lock (_Categories) foreach (var c in _Categories.Values) c.ResetCache();
		}

		static long FindOrCreate(ContexteMetier ctx, string table, string select, object map, params Field[] fields)
		{
			var found = Read(ctx, select, r => r.GetInt64(0), "@nom", fields[fields.Length - 1].Value, "@map", map);
			if (found.Count > 0) return found[0];
			return Convert.ToInt64(ctx.SendToReplicateur(new InstructionInsert(table, fields)).ReturnNo_Interne(table));
		}

		/// <summary>
		/// Lit une requête à paramètres (« @nom », valeur, ...) et rend une valeur par ligne.
		/// </summary>
		internal static List<T> Read<T>(ContexteMetier ctx, string sql, Func<IDataReader, T> lire, params object[] parametres)
		{
			var res = new List<T>();
			ctx.SQLReader(delegate (SQLDirectReader reader)
			{
				using (var cmd = reader.SQLConnection.CreateCommand())
				{
					cmd.CommandText = sql;
					for (int i = 0; i + 1 < parametres.Length; i += 2)
					{
						if (parametres[i + 1] == null) continue;
						var p = cmd.CreateParameter();
						p.ParameterName = (string)parametres[i];
						p.Value = parametres[i + 1];
						cmd.Parameters.Add(p);
					}
					using (var dr = cmd.ExecuteReader()) while (dr.Read()) res.Add(lire(dr));
				}
			});
			return res;
		}
	}
}
