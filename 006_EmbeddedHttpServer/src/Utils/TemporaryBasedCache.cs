/*
 * Remembers values by key in a concurrent dictionary that stops accepting new entries once it
 * reaches the maximum count. Nothing is ever evicted, so after the cap is reached a new key's
 * value is built on every fetch but never stored.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace EmbeddedHttpServer.Utils
{
    public class TemporaryBasedCache<TypeKey, TypeValue>
    {
        public delegate TypeValue CreateValueHandler(TypeKey key);

        private int _MaxNbElements = 100;
        private readonly ConcurrentDictionary<TypeKey, TypeValue> _Cache = new ConcurrentDictionary<TypeKey, TypeValue>();

        public TemporaryBasedCache(int maxElements = 100)
        {
            this._MaxNbElements = maxElements;
        }

        public TypeValue Fetch(TypeKey key, CreateValueHandler createHandler = null)
        {
            TypeValue result;
            if (_Cache.TryGetValue(key, out result))
            {
                return result;
            }
            else
            {
                if (createHandler == null)
                {
                    // A miss with no factory returns default(TypeValue) and stores nothing.
                    return result;
                }
                result = createHandler(key);
                // The cap is checked before adding, so with the default of 100 the
                // hundred-and-first distinct key is computed but not kept.
                if (_Cache.Count < _MaxNbElements)
                {
                    _Cache.TryAdd(key, result);
                }
                return result;
            }
        }
    }
}
