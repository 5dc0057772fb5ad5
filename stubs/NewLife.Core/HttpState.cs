// Stand-in for the maker's core library (outside code that may not be used), written from its
// callers in 002_NewLifeSSOClient and 003_NewLifeSSOServer: only the members they call.
using System;
using System.Collections.Concurrent;
using System.Web;
using System.Web.SessionState;

namespace NewLife.Web
{
    /// <summary>
    /// The current object of type T kept in the ASP.NET Session under Key. Setting Current stores
    /// the value and then runs the Save hook. Each store also records the value under the
    /// SessionID in a process-wide map, which GetCache reads (from another request or session).
    /// </summary>
    public class HttpState<T> where T : class
    {
        static readonly ConcurrentDictionary<String, T> cache = new ConcurrentDictionary<String, T>();

        readonly String Key;

        /// <summary>Hook run after Current is set, with the new value.</summary>
        public Func<T, Boolean> Save { get; set; }

        /// <summary>Keyed by the type's full name.</summary>
        public HttpState() : this(typeof(T).FullName) { }

        /// <summary>Keyed by the given name.</summary>
        public HttpState(String key) { Key = key; }

        /// <summary>The current object: Get on read; Set, then the Save hook, on write.</summary>
        public T Current
        {
            get { return Get(); }
            set
            {
                Set(value);
                if (Save != null) Save(value);
            }
        }

        static HttpSessionState Session
        {
            get { return HttpContext.Current == null ? null : HttpContext.Current.Session; }
        }

        /// <summary>The object in the current session; null without one.</summary>
        public T Get()
        {
            HttpSessionState session = Session;
            return session == null ? null : session[Key] as T;
        }

        /// <summary>Stores the object in the current session (null removes it) and in the SessionID map.</summary>
        public void Set(T entity)
        {
            HttpSessionState session = Session;
            if (session == null) return;

            T old;
            if (entity == null)
            {
                session.Remove(Key);
                cache.TryRemove(session.SessionID, out old);
            }
            else
            {
                session[Key] = entity;
                cache[session.SessionID] = entity;
            }
        }

        /// <summary>The object last stored by the session with this SessionID; null if none.</summary>
        public T GetCache(String key)
        {
            T entity;
            if (String.IsNullOrEmpty(key) || !cache.TryGetValue(key, out entity)) return null;
            return entity;
        }
    }
}
