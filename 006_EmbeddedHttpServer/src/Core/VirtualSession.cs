using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using EmbeddedHttpServer.Utils;

namespace EmbeddedHttpServer.Core
{
    /// <summary>
    /// Une session virtuelle du site, retrouvée d'une requête à l'autre par son identifiant (cookie SESSION_ID ou paramètre sessionId)
    /// </summary>
    public class VirtualSession : IDisposable
    {
        private static readonly BaseConverter _Converter = new BaseConverter();
        private static readonly RandomNumberGenerator _Random = RandomNumberGenerator.Create();

        /// <summary>
        /// 128 random bits, written as four base-36 groups of 7 digits.
        /// </summary>
        public readonly string ID;
        /// <summary>
        /// The id that ACL rules "for &lt;id&gt;" and "&lt;kind&gt; &lt;id&gt;" compare with ("mail:bob"); null
        /// while nobody is identified.
        /// </summary>
        public string UnifiedId;
        /// <summary>
        /// Values kept across the requests of the session.
        /// </summary>
        public readonly ConcurrentDictionary<string, object> Values = new ConcurrentDictionary<string, object>();

        public VirtualSession()
        {
            byte[] bytes = new byte[16];
            lock (_Random)
            {
                _Random.GetBytes(bytes);
            }
            StringBuilder id = new StringBuilder();
            for (int q = 0; q < bytes.Length; q += 4)
            {
                id.Append(_Converter.Encode(BitConverter.ToUInt32(bytes, q)).PadLeft(7, '0'));
            }
            ID = id.ToString();
        }

        public object this[string key]
        {
            get
            {
                object result = null;
                Values.TryGetValue(key, out result);
                return result;
            }
            set
            {
                Values[key] = value;
            }
        }

        /// <summary>
        /// Called by the sessions manager when the session is destroyed: disposable values are
        /// disposed and every value is dropped.
        /// </summary>
        public virtual void Dispose()
        {
            foreach (var item in Values.Values)
            {
                IDisposable disposable = item as IDisposable;
                if (disposable != null)
                {
                    disposable.Dispose();
                }
            }
            Values.Clear();
        }
    }
}
