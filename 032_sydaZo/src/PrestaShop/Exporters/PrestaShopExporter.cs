using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using sydaZo.PrestaShop.Objects;
using sydaZo.PrestaShop.Sync;

namespace sydaZo.PrestaShop.Exporters
{
	/// <summary>
	/// Exporte vers PrestaShop les lignes d'une table : chaque ligne (GetSqlFrom / GetSqlFields, numéro
	/// GetSqlQueryFieldID) devient un objet T rempli par OnFillItem et enregistré sur le site. Le lien
	/// numéro interne / ID PrestaShop est gardé dans la catégorie MapLocalName du mappage du site ; une ligne
	/// pas encore liée est d'abord cherchée sur le site par sa référence alternative
	/// (AlternativeRefNameOnPrestaShop). SyncChanges n'envoie que les lignes modifiées depuis le dernier
	/// passage (dates GetSqlQueryFieldLastModif, marque gardée dans « ExporterName_syncinfo »).
	/// </summary>
	public abstract class PrestaShopExporter<T> where T : PrestaShopXmlRestObject
	{
		public readonly PrestaShopWebService WebService;
		/// <summary>
		/// Faux : les ID PrestaShop trouvés ou créés ne sont pas gardés dans le mappage.
		/// </summary>
		protected readonly bool WithMapping;
		Dictionary<string, string> _AlternativeIDs;
		bool _StepLoading;

		protected PrestaShopExporter(PrestaShopWebService webService, bool withMapping)
		{
			WebService = webService;
			WithMapping = withMapping;
		}

		#region à définir par chaque exportateur
		public abstract string ExporterName { get; }
		public abstract string MapLocalName { get; }
		/// <summary>
		/// Élément PrestaShop de la référence alternative ; null : pas de recherche par référence alternative.
		/// </summary>
		protected abstract string AlternativeRefNameOnPrestaShop { get; }
		public abstract string GetAlternativeReferenceFor(T obj);
		protected virtual string GetAlternativeRefFor(WorkData data) { return null; }
		protected virtual bool CheckIfAlternativeIsRight(T obj, WorkData data) { return true; }
		protected abstract T CreatePrestaShopObject();
		protected abstract string GetSqlQueryFieldID();
		protected abstract string[] GetSqlQueryFieldLastModif();
		protected abstract IEnumerable<af> GetSqlFields();
		protected abstract string GetSqlFrom();
		protected virtual string GetSqlWhere() { return null; }
		protected virtual string GetSqlWherePublished() { return null; }
		protected virtual string GetSqlOrderBy() { return null; }
		/// <summary>
		/// Remplit l'objet ; faux : la ligne n'est pas (ou plus) exportée.
		/// </summary>
		protected abstract bool OnFillItem(T obj, WorkData data);
		/// <summary>
		/// Appelé après l'enregistrement de l'objet sur le site.
		/// </summary>
		protected virtual void OnExportAfter(T obj, WorkData data, bool hasBeenCreated) { }
		#endregion

		MegaMappageCategory Map { get { return WebService.Mappage.GetCategory(WebService._Ctx, MapLocalName); } }

		/// <summary>
		/// ID PrestaShop déjà lié au numéro, sinon null.
		/// </summary>
		public string FindPrestaShopIDFor(long no)
		{
			var id = Map.Interne2Externe(WebService._Ctx, no);
			return id == null || id == "" ? null : id;
		}

		/// <summary>
		/// ID PrestaShop du numéro, exporté d'abord s'il n'est pas encore lié ; null s'il ne peut pas l'être.
		/// </summary>
		public string AssureExistsOnPrestashopFor(long no)
		{
			return FindPrestaShopIDFor(no) ?? SyncOnPrestaShop(no);
		}

		/// <summary>
		/// Exporte la ligne du numéro (publiée) et rend son ID PrestaShop, null si elle n'est pas exportée.
		/// </summary>
		public string SyncOnPrestaShop(long no)
		{
			string id = null;
			foreach (var data in Read(string.Format("{0} = {1}", GetSqlQueryFieldID(), no), null)) id = Export(data);
			return id;
		}

		/// <summary>
		/// Exporte les lignes publiées modifiées depuis le dernier passage (toutes avec resyncAll) ; stepLoading
		/// montre l'avancement du téléchargement des objets du site.
		/// </summary>
		public void SyncChanges(bool stepLoading, bool resyncAll)
		{
			_StepLoading = stepLoading;
			var ctx = WebService._Ctx;
			using (ctx.Logs.Do("Synchronisation {0}", ExporterName))
			{
				var syncInfo = WebService.Mappage.GetCategory(ctx, ExporterName + "_syncinfo");
				var mark = resyncAll ? null : syncInfo.Interne2Externe(ctx, 1);
				var rows = Read(null, mark == "" ? null : mark);
				string newMark = mark;
				int n = 0;
				foreach (var data in rows)
				{
					ctx.ProgressTraitment.CancelCheck();
					ctx.Logs.DoStep("{0}/{1}", ++n, rows.Count);
					Export(data);
					if (data.LastModif != null && (newMark == null || string.CompareOrdinal(data.LastModif, newMark) > 0)) newMark = data.LastModif;
				}
				if (newMark != null && newMark != mark) syncInfo.Set(ctx, 1, newMark);
			}
		}

		string Export(WorkData data)
		{
			var ctx = WebService._Ctx;
			T obj = CreatePrestaShopObject();
			var id = WithMapping ? FindPrestaShopIDFor(data.No) : null;
			if (id != null && !obj.Load(id)) { obj = CreatePrestaShopObject(); id = null; }
			if (id == null && AlternativeRefNameOnPrestaShop != null)
			{
				var alt = GetAlternativeRefFor(data);
				string altID;
				if (alt != null && alt != "" && GetAlternativeIDs().TryGetValue(alt, out altID) && obj.Load(altID))
				{
					if (!CheckIfAlternativeIsRight(obj, data)) obj = CreatePrestaShopObject();
				}
				else obj = CreatePrestaShopObject();
			}
			if (!OnFillItem(obj, data)) return obj.IsOnCreation ? null : obj.ID;
			var created = obj.IsOnCreation;
			id = obj.Store();
			if (WithMapping && id != null && id != "") Map.Set(ctx, data.No, id);
			if (created && AlternativeRefNameOnPrestaShop != null && _AlternativeIDs != null)
			{
				var alt = GetAlternativeReferenceFor(obj);
				if (alt != null && alt != "") _AlternativeIDs[alt] = id;
			}
			OnExportAfter(obj, data, created);
			return id;
		}

		/// <summary>
		/// Référence alternative -> ID de tous les objets du site, lus une fois.
		/// </summary>
		Dictionary<string, string> GetAlternativeIDs()
		{
			if (_AlternativeIDs == null)
			{
				var ids = new Dictionary<string, string>();
				var obj = CreatePrestaShopObject();
				obj.ForEach(delegate ()
				{
					var alt = GetAlternativeReferenceFor(obj);
					if (alt != null && alt != "" && !ids.ContainsKey(alt)) ids.Add(alt, obj.ID);
				}, null, null, _StepLoading);
				_AlternativeIDs = ids;
			}
			return _AlternativeIDs;
		}

		/// <summary>
		/// Lignes publiées de l'exportateur, restreintes par condition, ou modifiées après la marque.
		/// </summary>
		List<WorkData> Read(string condition, string afterMark)
		{
			var lastModifs = GetSqlQueryFieldLastModif();
			var lastModif = lastModifs == null || lastModifs.Length == 0 ? "NULL" : string.Format("GREATEST({0})::VARCHAR", string.Join(", ", lastModifs));
			var sql = new StringBuilder();
			sql.AppendFormat("SELECT {0} AS _no, {1} AS _lastmodif", GetSqlQueryFieldID(), lastModif);
			foreach (var f in GetSqlFields()) sql.Append(", ").Append(f);
			sql.Append(" FROM ").Append(GetSqlFrom());
			var where = new List<string> { GetSqlWhere(), GetSqlWherePublished(), condition };
			if (afterMark != null && lastModif != "NULL") where.Add(string.Format("{0} > '{1}'", lastModif, TemplateObjet.API.FormatString.SqlEscape(afterMark)));
			where = where.Where(w => w != null && w != "").Select(w => "(" + w + ")").ToList();
			if (where.Count > 0) sql.Append(" WHERE ").Append(string.Join(" AND ", where));
			var orderBy = GetSqlOrderBy();
			sql.Append(" ORDER BY ").Append(orderBy == null || orderBy == "" ? "" : orderBy + ", ").Append(GetSqlQueryFieldID());

			var rows = new List<WorkData>();
			WebService._Ctx.SQLReader(sql.ToString(), delegate (RepGestionSQL.SQLReaderResult result)
			{
				var dr = result.DataReader;
				var data = new WorkData { No = Convert.ToInt64(dr.GetValue(0)), LastModif = dr.IsDBNull(1) ? null : Convert.ToString(dr.GetValue(1)) };
				for (int i = 2; i < dr.FieldCount; i++) data[dr.GetName(i)] = dr.IsDBNull(i) ? null : dr.GetValue(i);
				rows.Add(data);
			});
			return rows;
		}

		#region Lecture des champs
		object GetData(WorkData data, string name)
		{
			object o;
			return data.TryGetValue(name, out o) ? o : null;
		}

		/// <summary>
		/// Texte du champ, "" s'il est nul.
		/// </summary>
		protected string GetStringData(WorkData data, string name)
		{
			var o = GetData(data, name);
			return o == null ? "" : Convert.ToString(o, CultureInfo.InvariantCulture);
		}

		protected long GetNoData(WorkData data, string name)
		{
			var o = GetData(data, name);
			return o == null || o is string && (string)o == "" ? 0 : Convert.ToInt64(o, CultureInfo.InvariantCulture);
		}

		protected int GetIntData(WorkData data, string name)
		{
			var o = GetData(data, name);
			return o == null || o is string && (string)o == "" ? 0 : Convert.ToInt32(o, CultureInfo.InvariantCulture);
		}

		protected decimal GetDecimalData(WorkData data, string name)
		{
			var o = GetData(data, name);
			return o == null || o is string && (string)o == "" ? 0 : Convert.ToDecimal(o, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Numéros d'un champ tableau (bigint[]) ou d'une liste « 1,2,3 » ; vide si le champ est nul.
		/// </summary>
		protected List<long> GetListNoData(WorkData data, string name)
		{
			var o = GetData(data, name);
			var res = new List<long>();
			if (o is Array) { foreach (var v in (Array)o) if (v != null) res.Add(Convert.ToInt64(v, CultureInfo.InvariantCulture)); }
			else if (o != null)
				foreach (var s in Convert.ToString(o, CultureInfo.InvariantCulture).Trim('{', '}').Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
					res.Add(Convert.ToInt64(s.Trim(), CultureInfo.InvariantCulture));
			return res;
		}
		#endregion

		#region Outils
		/// <summary>
		/// Première valeur ni nulle ni vide.
		/// </summary>
		protected static string FirstNotNull(params string[] values)
		{
			foreach (var v in values) if (v != null && v.Trim() != "") return v;
			return null;
		}

		protected static int OnlyPositive(int value) { return value < 0 ? 0 : value; }

		/// <summary>
		/// Partie d'adresse PrestaShop (link_rewrite) : minuscules sans accents, autre chose que lettres et
		/// chiffres remplacé par « - ».
		/// </summary>
		protected static string SmartURLFrom(string text)
		{
			if (text == null) return "";
			var sb = new StringBuilder();
			foreach (var c in text.Normalize(NormalizationForm.FormD).ToLowerInvariant())
			{
				if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
				if (c >= 'a' && c <= 'z' || c >= '0' && c <= '9') sb.Append(c);
				else if (sb.Length > 0 && sb[sb.Length - 1] != '-') sb.Append('-');
			}
			return sb.ToString().Trim('-');
		}

		/// <summary>
		/// Référence d'un article sur le site : code du modèle, puis libellés des niveaux et de la taille
		/// présents dans la ligne (« m_code_modele », « n1_libelle » à « n4_libelle », « lt_libelle »), séparés par « - ».
		/// </summary>
		protected string ComputeReference(WorkData data)
		{
			var parts = new[] { "m_code_modele", "n1_libelle", "n2_libelle", "n3_libelle", "n4_libelle", "lt_libelle" }
				.Select(n => GetStringData(data, n).Trim()).Where(s => s != "" && s != ".");
			return string.Join("-", parts);
		}
		#endregion
	}
}
