/*
 * Converts between a RefSequence and its stored form. A null or empty sequence stores null, one
 * reference stores that Reference alone, and two or more store the sequence object itself. Reading
 * back turns any non-empty IEnumerable<Reference>, or a lone Reference, into a new RefSequence and
 * anything else into null, so an empty sequence comes back as null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Obrotro.SmartChecks.CheckObjectModel
{
    public class RefSequencePropertyContainer : CISObject.PropertyContainer<RefSequence>
    {
        protected override object ValidateAndConvertToRawValue(ref RefSequence value)
        {
            object rawvalue = null;
            if (value != null)
            {
                if (value.Count() == 1)

                {
                    rawvalue = (value.First());
                }
                else if (value.Count() > 1)
                {
                    // The sequence instance itself is stored, not a copy; reading back copies its
                    // items into a fresh RefSequence.
                    rawvalue = (value);
                }
            }
            return rawvalue;
        }

        protected override RefSequence ValidateAndConvertToValue(object value)
        {
            RefSequence internalValue = null;
            // A single stored Reference is not an IEnumerable<Reference>; the else branch below
            // reads it back as a one-item RefSequence.
            if ((value != null) && (typeof(System.Collections.Generic.IEnumerable<Reference>).IsAssignableFrom(value.GetType())) && 0 < ((System.Collections.Generic.IEnumerable<Reference>)value).Count())
            {
                var tempValueContainer = new RefSequence();
                foreach (Reference elem in (System.Collections.Generic.IEnumerable<Reference>)value)
                {
                    tempValueContainer.Add(elem);
                }
                // Exactly one copied reference gives a one-item RefSequence.
                if (0 < tempValueContainer.Count())
                {
                    internalValue = tempValueContainer;
                }
            }
            else if (value is Reference)
            {
                internalValue = new RefSequence { (Reference)value };
            }
            // Null, an empty enumerable or an object of any other type all end here as null.
            return internalValue;
        }
    }
}
