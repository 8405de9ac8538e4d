using System;
using System.Collections.Generic;
using System.Linq;

namespace TemplateObjet
{
    /// <summary>
    /// Cache de données lues en base, par clé « table » ou « table.détail ». Un avis
    /// d'invalidation (le nom d'une table) retire ses entrées ; un avis vide vide tout.
    /// </summary>
    public class UCache
    {
        public static readonly UCache GlobalCache = new UCache();

        private readonly Dictionary<string, object> _Datas = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public T Get<T>(string Key, Func<T> Load)
        {
            lock (_Datas)
            {
                object v;
                if (_Datas.TryGetValue(Key, out v)) return (T)v;
            }
            T r = Load();
            lock (_Datas) _Datas[Key] = r;
            return r;
        }

        public void Invalidate(string Notice)
        {
            Notice = (Notice ?? "").Trim();
            lock (_Datas)
                foreach (string k in _Datas.Keys.Where(k => Notice.Length == 0 || k.Equals(Notice, StringComparison.OrdinalIgnoreCase)
                                                             || k.StartsWith(Notice + ".", StringComparison.OrdinalIgnoreCase)).ToList())
                    _Datas.Remove(k);
        }
    }
}
