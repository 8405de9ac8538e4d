using System.Collections.Generic;

namespace InfosReaders
{
    /// <summary>
    /// Pendant une lecture, rend une seule instance pour des fiches égales (même clé) : les lignes qui partagent un
    /// pays, une monnaie ou une société partagent alors le même objet.
    /// </summary>
    public class InfosReaderAntiDoubleInstance
    {
        private readonly Dictionary<object, object> _Instances = new Dictionary<object, object>();

        /// <summary>
        /// La première instance égale à Info déjà vue, sinon Info elle-même, retenue pour la suite.
        /// </summary>
        public T MakeUnique<T>(T Info) where T : class
        {
            if (Info == null) return null;
            object Existant;
            if (_Instances.TryGetValue(Info, out Existant)) return (T)Existant;
            _Instances.Add(Info, Info);
            return Info;
        }
    }
}
