/*
 * Keeps the site's sessions of type T, keyed by ID, in a concurrent dictionary. RegisterSession
 * stores a session and, given a response, sets the SESSION_ID cookie and attaches the session to
 * that request. Fetch looks a session up by id, Search filters all sessions with a predicate, and
 * DestroySession removes a session and disposes it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;
using EmbeddedHttpServer.Core;

namespace EmbeddedHttpServer
{
    /// <summary>
    /// Gère les sessions virtuelles du site
    /// </summary>
    public class VirtualSessionsManager<T> : IVirtualSessionsManager where T : VirtualSession
    {
        public VirtualSession _Fetch(string sessionId)
        {
            return this.Fetch(sessionId) as VirtualSession;
        }
        public T Fetch(string sessionId)
        {
            // A null or empty id returns null without a lookup, and an unknown id also yields
            // null.
            if (sessionId == null || sessionId == "")
            {
                return null;
            }
            else
            {
                T result = null;
                this._Sessions.TryGetValue(sessionId, out result);
                return result;
            }
        }

        public delegate bool SessionsSelector(T session);
        public VirtualSessionsManager()
        {
        }
        public T[] Search(SessionsSelector predicate)
        {
            List<T> results = new List<T>();
            // ConcurrentDictionary.Values is a snapshot, so sessions added or removed during the
            // search do not disturb the loop.
            foreach (var item in _Sessions.Values)
            {
                if (predicate(item))
                {
                    results.Add(item);
                }
            }
            return results.ToArray();
        }
        private readonly ConcurrentDictionary<string, T> _Sessions = new ConcurrentDictionary<string, T>();
        public void RegisterSession(T session, HttpResponse response = null)
        {
            // TryAdd keeps an existing entry with the same ID, yet the cookie and request link
            // below are still set to the passed session.
            this._Sessions.TryAdd(session.ID, session);
            if (response != null)
            {
                response.SetCookie("SESSION_ID", session.ID, true, 0, "/");
                response.Request._Session = session;
            }
        }
        public void DestroySession(T session)
        {
            if (session == null)
            {
                return;
            }
            T removed = null;
            // Removal is by ID, so the stored instance is the one disposed. Destroying twice
            // disposes only once, because the second removal finds nothing.
            this._Sessions.TryRemove(session.ID, out removed);
            if (removed != null)
            {
                removed.Dispose();
            }

        }
        public void DestroySession(string sessionId)
        {

            if (sessionId == null || sessionId == "")
            {
                return;
            }
            T removed = null;
            this._Sessions.TryRemove(sessionId, out removed);
            if (removed != null)
            {
                removed.Dispose();
            }
        }
    }
}
