/*
 * Thread-safe set built on the keys of a ConcurrentDictionary whose bool values are never read.
 * The optional comparer decides which keys count as equal.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace ScoutUtil.Utils.Common
{
    public class ConcurrentSet<TKey>
    {
        private readonly ConcurrentDictionary<TKey, bool> dict;

        public ConcurrentSet()
        {
            this.dict = new ConcurrentDictionary<TKey, bool>();
        }

        public ConcurrentSet(IEqualityComparer<TKey> comparer)
        {
            this.dict = new ConcurrentDictionary<TKey, bool>(comparer);
        }
        public bool Add(TKey key)
        {
            // Returns false and leaves the set unchanged when the key is already present.
            return this.dict.TryAdd(key, true);
        }

        public bool Contains(TKey key)
        {
            return this.dict.ContainsKey(key);
        }

        public bool TryRemove(TKey key)
        {
            return this.dict.TryRemove(key, out _);
        }

        public List<TKey> ToList()
        {
            // Returns a snapshot copy, so later adds and removes do not change it.
            return this.dict.Keys.ToList();
        }
    }
}
