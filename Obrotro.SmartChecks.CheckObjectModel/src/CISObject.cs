using System;
using System.Collections.Generic;

namespace Obrotro.SmartChecks.CheckObjectModel
{
    /// <summary>
    /// An object of the check object model. It is itself the dictionary of its raw values (property
    /// name to raw value), the form an output processor hands on; typed access goes through its
    /// property containers, which validate and convert between the two forms.
    /// </summary>
    public abstract class CISObject : Dictionary<string, object>
    {
        /// <summary>
        /// A property of one CISObject; Entity.AddProperty names it and ties it to its owner.
        /// </summary>
        public abstract class PropertyContainer
        {
            internal CISObject Owner;
            internal string Name;
        }

        public abstract class PropertyContainer<T> : PropertyContainer
        {
            protected abstract object ValidateAndConvertToRawValue(ref T value);

            protected abstract T ValidateAndConvertToValue(object value);

            /// <summary>
            /// The setter stores the raw value in the owner (a null raw value removes the entry);
            /// the getter converts the stored raw value back.
            /// </summary>
            public T Value
            {
                get
                {
                    object rawvalue;
                    Owner.TryGetValue(Name, out rawvalue);
                    return ValidateAndConvertToValue(rawvalue);
                }
                set
                {
                    object rawvalue = ValidateAndConvertToRawValue(ref value);
                    if (rawvalue == null)
                    {
                        Owner.Remove(Name);
                    }
                    else
                    {
                        Owner[Name] = rawvalue;
                    }
                }
            }
        }
    }
}
