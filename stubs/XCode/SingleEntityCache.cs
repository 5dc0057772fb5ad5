// Stands in for the maker's ORM (outside code that may not be used), written from its callers in
// 003_NewLifeSSOServer: the by-key entity cache (BizApp.FindByID).
using System;

namespace XCode.Cache
{
    /// <summary>Looks an entity up by its key; the rows already live in memory (see Entity).</summary>
    public class SingleEntityCache<TKey, TEntity> where TEntity : class
    {
        private readonly Func<TKey, TEntity> _finder;

        public SingleEntityCache(Func<TKey, TEntity> finder) { _finder = finder; }

        /// <summary>The entity with this key, or null.</summary>
        public TEntity this[TKey key] { get { return _finder(key); } }
    }
}
