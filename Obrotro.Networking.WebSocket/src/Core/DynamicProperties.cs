/*
 * Wraps an ordinal-keyed dictionary of named values. Its indexer reads missing keys as null, and
 * its implicit conversions to and from Dictionary copy the entries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Obrotro.Networking.WebSocket.Core
{
    /// <summary>
    /// Named values sent between peers; converts to and from a Dictionary (null stays null).
    /// </summary>
    public class DynamicProperties : IEnumerable<KeyValuePair<string, object>>
    {
        private readonly Dictionary<string, object> m_dictionary;

        public DynamicProperties()
        {
            m_dictionary = new Dictionary<string, object>(StringComparer.Ordinal);
        }

        /// <summary>
        /// The entries are copied, so later changes to dictionary do not show here; a null
        /// dictionary makes the Dictionary constructor throw.
        /// </summary>
        public DynamicProperties(IDictionary<string, object> dictionary)
        {
            m_dictionary = new Dictionary<string, object>(dictionary, StringComparer.Ordinal);
        }

        public object this[string key]
        {
            // A missing key and a key holding null both read as null; TryGetValue and ContainsKey
            // tell them apart.
            get => m_dictionary.TryGetValue(key, out var value) ? value : null;
            set => m_dictionary[key] = value;
        }

        public int Count => m_dictionary.Count;

        /// <summary>
        /// Unlike the indexer's setter, Add throws on a key that is already present.
        /// </summary>
        public void Add(string key, object value) => m_dictionary.Add(key, value);

        public bool TryGetValue(string key, out object value) => m_dictionary.TryGetValue(key, out value);

        public bool ContainsKey(string key) => m_dictionary.ContainsKey(key);

        public static implicit operator Dictionary<string, object>(DynamicProperties properties) =>
            properties == null ? null : new Dictionary<string, object>(properties.m_dictionary, StringComparer.Ordinal);

        public static implicit operator DynamicProperties(Dictionary<string, object> dictionary) =>
            dictionary == null ? null : new DynamicProperties(dictionary);

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => m_dictionary.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// Each entry is written as key=value, so with the default separator two entries give a=1,
        /// b=2.
        /// </summary>
        public string ToString(string separator) => string.Join(separator, m_dictionary.Select(i => i.Key + "=" + i.Value));

        public override string ToString() => ToString(", ");
    }
}
