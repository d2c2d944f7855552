using System.Collections;
using System.Collections.Generic;

namespace Telemetry.Collection
{
    /// <summary>
    /// Adapter exposing an enumerator of <see cref="System.Collections.DictionaryEntry"/> as an
    /// <see cref="IDictionaryEnumerator"/>.
    /// </summary>
    public class DictionaryIteratorAdapter : IDictionaryEnumerator
    {
        /// <summary>
        /// Every member forwards to this enumerator, so it must be non-null and positioned by
        /// MoveNext before Current, Key or Value are read.
        /// </summary>
        private readonly IEnumerator<System.Collections.DictionaryEntry> _enumerator;

        public DictionaryIteratorAdapter(IEnumerator<System.Collections.DictionaryEntry> enumerator)
        {
            _enumerator = enumerator;
        }

        /// <summary>
        /// Gets both the key and the value of the current dictionary entry.
        /// </summary>
        public System.Collections.DictionaryEntry Entry
        {
            // Entry and Current return the same DictionaryEntry; Current boxes it as an object.
            get { return _enumerator.Current; }
        }

        /// <summary>
        /// Gets the key of the current dictionary entry.
        /// </summary>
        public object Key
        {
            get { return _enumerator.Current.Key; }
        }

        /// <summary>
        /// Gets the value of the current dictionary entry.
        /// </summary>
        public object Value
        {
            get { return _enumerator.Current.Value; }
        }

        /// <summary>
        /// Gets the current element in the collection.
        /// </summary>
        public object Current
        {
            get { return _enumerator.Current; }
        }

        /// <summary>
        /// Advances the enumerator to the next element of the collection.
        /// </summary>
        public bool MoveNext()
        {
            return _enumerator.MoveNext();
        }

        /// <summary>
        /// Sets the enumerator to its initial position, which is before the first element in the collection.
        /// </summary>
        public void Reset()
        {
            // Forwards Reset; enumerators produced by iterator blocks throw NotSupportedException
            // here.
            _enumerator.Reset();
        }
    }
}
