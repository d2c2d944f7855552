namespace Telemetry.HeaderGeneration
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Xml.Serialization;

    /// <summary>
    /// The concrete Header class that extends the generic <see cref="Dictionary{TKey, TValue}"/> type
    /// with support for multi-valued elements.
    /// </summary>
    public class Header : Dictionary<String, Object>
    {
        /// <summary>
        /// Adds HeaderProvider provided values to <see cref="Header"/>, including support for multi-valued elements.
        /// </summary>
        /// <param name="name">The header name.</param>
        /// <param name="value">The value to add.</param>
        public void Add(String name, Object value) 
        {
            // The first value is stored as-is. A second distinct value turns the entry into a
            // List<Object>, and values already present (by Equals) are ignored. For example,
            // adding 1, 2, 1 under "a" gives [1, 2]. If the first value is itself an IList, new
            // values are appended to that list.
            Object o;
            if (TryGetValue(name, out o))
            {
                IList list = o as IList;
                if (list == null)
                {
                    list =  new List<Object>();
                    list.Add(o);
                    this[name] = list;
                }
                if (!list.Contains(value))
                {
                    list.Add(value);
                }
            }
            else
            {
                this[name] = value;
            }
        }
    }
}
