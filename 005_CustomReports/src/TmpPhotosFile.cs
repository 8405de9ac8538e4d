using System;
using System.Collections.Concurrent;
using System.IO;

namespace CustomReports
{
    /// <summary>
    /// Photos d'un rendu, par séquence : chacune dans un fichier temporaire, effacé par Dispose.
    /// </summary>
    public class TmpPhotosFile : IDisposable
    {
        private readonly ConcurrentDictionary<string, string> _Fichiers = new ConcurrentDictionary<string, string>();

        public bool Exists(string SeqId)
        {
            return _Fichiers.ContainsKey(SeqId);
        }

        /// <summary>Enregistre la photo (base 64) de la séquence.</summary>
        public void StoreBased64Photo(string SeqId, string Base64)
        {
            string f = Path.GetTempFileName();
            File.WriteAllBytes(f, Convert.FromBase64String(Base64));
            string ancien = null;
            _Fichiers.AddOrUpdate(SeqId, f, (k, a) => { ancien = a; return f; });
            if (ancien != null) File.Delete(ancien);
        }

        /// <summary>Fichier de la photo de la séquence, null si elle n'est pas chargée.</summary>
        public string GetPath(string SeqId)
        {
            string f;
            return SeqId != null && _Fichiers.TryGetValue(SeqId, out f) ? f : null;
        }

        public void Dispose()
        {
            foreach (string f in _Fichiers.Values)
                try { File.Delete(f); } catch (IOException) { }
            _Fichiers.Clear();
        }
    }
}
