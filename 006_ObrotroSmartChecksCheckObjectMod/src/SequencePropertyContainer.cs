using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Obrotro.SmartChecks.CheckObjectModel
{
    /// <summary>
    /// A one-element sequence is stored as that single element, and a longer one is stored as the
    /// sequence itself. Reading back accepts any IEnumerable&lt;T&gt;, but it yields a Sequence
    /// only when there are two or more elements.
    /// </summary>
    public class SequencePropertyContainer<T> : CISObject.PropertyContainer<Sequence<T>>
    {
        protected override object ValidateAndConvertToRawValue(ref Sequence<T> value)
        {
            object rawvalue = null;
            if (value != null)
            {
                var tempValueContainer = value;
                // The sequence is enumerated up to twice here. With zero elements, neither branch
                // runs and the raw value stays null, so empty and null store the same thing.
                if (tempValueContainer.Count() == 1)

                {
                    rawvalue = (tempValueContainer.First());
                }
                else if (tempValueContainer.Count() > 1)
                {
                    rawvalue = (value);
                }
            }
            return rawvalue;
        }

        protected override Sequence<T> ValidateAndConvertToValue(object value)
        {
            Sequence<T> internalValue = null;
            // A lone T stored by the raw conversion is not an IEnumerable<T>, so it reads back as
            // null unless T itself is enumerable.
            if ((value != null) && (typeof(System.Collections.Generic.IEnumerable<T>).IsAssignableFrom(value.GetType())) && 0 < ((System.Collections.Generic.IEnumerable<T>)value).Count())
            {
                var tempValueContainer = new Sequence<T>();
                foreach (var elem in (System.Collections.Generic.IEnumerable<T>)value)
                {
                    tempValueContainer.Add(elem);
                }
                // A single element copied here is dropped and null is returned, so the value read
                // back from a stored one-element list is null.
                if (1 < tempValueContainer.Count())
                {
                    internalValue = tempValueContainer;
                }
            }
            return internalValue;
        }
    }
}
