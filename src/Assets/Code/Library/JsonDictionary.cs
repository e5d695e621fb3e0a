/*
 * Wraps a private Dictionary behind a smaller API. Reads (Count, Keys, ContainsKey, TryGetValue
 * and enumeration) go straight to the inner dictionary without the virtual members, so an override
 * sees only writes.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Assets.Code.Library
{
    /// <summary>
    /// A dictionary whose changes subclasses can observe (the indexer, Add, Remove and Clear are virtual).
    /// </summary>
    [Serializable]
    public class JsonDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>
    {
        private readonly Dictionary<TKey, TValue> items = new Dictionary<TKey, TValue>();

        public virtual TValue this[TKey key]
        {
            // Throws KeyNotFoundException for a missing key; use TryGetValue when the key may be
            // absent.
            get { return items[key]; }
            // Adds or replaces, unlike Add, which throws ArgumentException on a duplicate key.
            set { items[key] = value; }
        }

        public int Count
        {
            get { return items.Count; }
        }

        /// <summary>
        /// A live view of the inner keys; changing the dictionary while iterating it throws.
        /// </summary>
        public Dictionary<TKey, TValue>.KeyCollection Keys
        {
            get { return items.Keys; }
        }

        public virtual void Add(TKey key, TValue value)
        {
            items.Add(key, value);
        }

        public virtual void Remove(TKey key)
        {
            // A missing key is ignored, because the bool result of Dictionary.Remove is dropped.
            items.Remove(key);
        }

        public virtual void Clear()
        {
            items.Clear();
        }

        public bool ContainsKey(TKey key)
        {
            return items.ContainsKey(key);
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            return items.TryGetValue(key, out value);
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
