using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Obrotro.SmartChecks.CheckObjectModel
{
    /// <summary>
    /// A one-element sequence is stored as that single element, and a longer one is stored as the
    /// sequence itself. Reading back accepts any IEnumerable&lt;T&gt; with elements, or a lone T,
    /// and yields a Sequence holding them.
    /// </summary>
    public class SequencePropertyContainer<T> : CISObject.PropertyContainer<Sequence<T>>
    {
        protected override object ValidateAndConvertToRawValue(ref Sequence<T> value)
        {
            object rawvalue = null;
            if (value != null)
            {
                // The sequence is enumerated up to twice here. With zero elements, neither branch
                // runs and the raw value stays null, so empty and null store the same thing.
                if (value.Count() == 1)

                {
                    rawvalue = (value.First());
                }
                else if (value.Count() > 1)
                {
                    rawvalue = (value);
                }
            }
            return rawvalue;
        }

        protected override Sequence<T> ValidateAndConvertToValue(object value)
        {
            Sequence<T> internalValue = null;
            // A lone T stored by the raw conversion is not an IEnumerable<T>; the else branch below
            // reads it back as a one-element Sequence.
            if ((value != null) && (typeof(System.Collections.Generic.IEnumerable<T>).IsAssignableFrom(value.GetType())) && 0 < ((System.Collections.Generic.IEnumerable<T>)value).Count())
            {
                var tempValueContainer = new Sequence<T>();
                foreach (var elem in (System.Collections.Generic.IEnumerable<T>)value)
                {
                    tempValueContainer.Add(elem);
                }
                // A stored one-element list reads back as a one-element Sequence.
                if (0 < tempValueContainer.Count())
                {
                    internalValue = tempValueContainer;
                }
            }
            else if (value is T)
            {
                internalValue = new Sequence<T> { (T)value };
            }
            return internalValue;
        }
    }
}
