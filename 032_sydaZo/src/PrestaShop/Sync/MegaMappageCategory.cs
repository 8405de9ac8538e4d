/*
 * Caches one category's pairs of internal and external numbers in two dictionaries. They are
 * loaded from mega_mappage_item on first use, then kept in step by Set and Delete. Every public
 * method takes the object lock and calls Load first, so only the first call runs the query until
 * ResetCache clears the maps. Changes go out through ctx.SendToReplicateur as insert, update or
 * delete instructions, and the maps are updated directly rather than re-read.
 */
using System.Collections.Generic;
using RepGestionBase;
using RepGestionBase.Replication;

namespace sydaZo.PrestaShop.Sync
{
	/// <summary>
	/// Une catégorie d'une MegaMappage : couples (no_interne, no_externe) de mega_mappage_item, lus une fois
	/// puis tenus à jour en mémoire par Set et Delete. Un numéro interne sans correspondance donne 0 / null.
	/// </summary>
	public class MegaMappageCategory
	{
		public readonly MegaMappage Mappage;
		public readonly long No;
		public readonly string Nom;
		/// <summary>
		/// _I2E can hold null external values, but _E2I holds only non-null ones, so the two maps
		/// can differ in size.
		/// </summary>
		Dictionary<long, string> _I2E;
		Dictionary<string, long> _E2I;

		internal MegaMappageCategory(MegaMappage mappage, long no, string nom)
		{
			Mappage = mappage;
			No = no;
			Nom = nom;
		}

		/// <summary>
		/// This runs under the same lock as the readers, so no call sees one map cleared while the
		/// other is still set; the next call reloads both.
		/// </summary>
		internal void ResetCache() { lock (this) { _I2E = null; _E2I = null; } }

		void Load(ContexteMetier ctx)
		{
			// Only _I2E is tested because both maps are assigned together after a full read.
			if (_I2E != null) return;
			var i2e = new Dictionary<long, string>();
			var e2i = new Dictionary<string, long>();
			foreach (var kv in MegaMappage.Read(ctx, "SELECT no_interne, no_externe FROM mega_mappage_item WHERE no_mega_mappage_category = @cat ORDER BY no_mega_mappage_item",
				r => new KeyValuePair<long, string>(r.GetInt64(0), r.IsDBNull(1) ? null : r.GetString(1)), "@cat", No))
			{
				// Rows arrive in item-number order, so for a repeated internal number the last row
				// wins, and the same holds for a repeated external value in e2i.
				i2e[kv.Key] = kv.Value;
				if (kv.Value != null) e2i[kv.Value] = kv.Key;
			}
			// The maps are built in locals and published only after the loop, so if the read
			// throws, the cache stays empty and the next call retries.
			_I2E = i2e;
			_E2I = e2i;
		}

		public long Externe2Interne(ContexteMetier ctx, string externe)
		{
			lock (this)
			{
				Load(ctx);
				long no;
				return externe != null && _E2I.TryGetValue(externe, out no) ? no : 0;
			}
		}

		public string Interne2Externe(ContexteMetier ctx, long interne)
		{
			lock (this)
			{
				Load(ctx);
				string ext;
				return _I2E.TryGetValue(interne, out ext) ? ext : null;
			}
		}

		public void Set(ContexteMetier ctx, long interne, string externe)
		{
			lock (this)
			{
				Load(ctx);
				string old;
				bool exists = _I2E.TryGetValue(interne, out old);
				// An unchanged value sends nothing; for example, setting 12 to "A" when 12 already
				// maps to "A" returns here.
				if (exists && old == externe) return;
				if (exists)
					ctx.SendToReplicateur(new InstructionUpdateWithCondition("mega_mappage_item", new Field("no_externe", externe),
						"no_mega_mappage_category = {0} AND no_interne = {1}", new Field("no_mega_mappage_category", No), new Field("no_interne", interne)));
				else
					ctx.SendToReplicateur(new InstructionInsert("mega_mappage_item", new Field("no_mega_mappage_category", No), new Field("no_interne", interne), new Field("no_externe", externe)));
				// The reverse entry of the old value is removed first. For example, moving 12 from
				// "A" to "B" drops "A", so Externe2Interne("A") then gives 0.
				if (old != null) _E2I.Remove(old);
				_I2E[interne] = externe;
				if (externe != null) _E2I[externe] = interne;
			}
		}

		public void Delete(ContexteMetier ctx, long interne)
		{
			lock (this)
			{
				Load(ctx);
				ctx.SendToReplicateur(new InstructionDeleteWithCondition("mega_mappage_item", "no_mega_mappage_category = {0} AND no_interne = {1}",
					new Field("no_mega_mappage_category", No), new Field("no_interne", interne)));
				string old;
				// The reverse entry can only be found through the old external value, so it is
				// removed before the forward entry.
				if (_I2E.TryGetValue(interne, out old) && old != null) _E2I.Remove(old);
				_I2E.Remove(interne);
			}
		}
	}
}
