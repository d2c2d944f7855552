using System;
using System.Collections.Concurrent;

namespace Obrotro.GroupPolicy.Utilities;

/// <summary>
/// A very plain and unsophisticated property bag that keeps arbitrary values (objects).
/// </summary>
public sealed class PlainPropertyBag
{
    /// <summary>
    /// Gets the properties.
    /// </summary>
    /// <value>All the properties.</value>
    public ConcurrentDictionary<string, object> Properties { get; }

    /// <summary>
    /// Initializes a new instance of the PlainPropertyBag class.
    /// </summary>
    public PlainPropertyBag()
    {
        // Keys ignore case, so "Name" and "name" refer to the same entry.
        this.Properties = new ConcurrentDictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);
    }

    public void Set<T>(string name, T value)
    {
        // A later Set with the same key, in any casing, replaces the stored value.
        this.Properties.AddOrUpdate(name, (object)value, (s, o) => value);
    }

    public T Get<T>(string name)
    {
        if (this.Properties.TryGetValue(name, out var objVal))
        {
            // The cast must fit the stored value's type, otherwise it throws. A missing key gives
            // default(T) rather than throwing.
            return (T)objVal;
        }
        return default(T);
    }

    public void Clear()
    {
        this.Properties.Clear();
    }
}
