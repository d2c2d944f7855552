/*
 * Checks values put into a data property. Null and dictionaries pass unchanged. Any other value
 * must be a class other than string or Uri, or a non-primitive struct other than DateTime or Guid,
 * and that type must expose a public field or a public property with a public getter. Anything
 * else throws ArgumentException, so the container only accepts composite data objects.
 */
using System;
using System.Collections;
using System.Reflection;

namespace Obrotro.SmartChecks.CheckObjectModel
{
    public class DataPropertyContainer : CISObject.PropertyContainer<object>
    {
        /// <summary>
        /// Stores the value exactly as given, once it passes the same check that is used on read.
        /// </summary>
        protected override object ValidateAndConvertToRawValue(ref object value)
        {
            return ValidateAndConvertToValue(value);
        }

        protected override object ValidateAndConvertToValue(object value)
        {
            if (value == null)
            {
                return value;
            }
            Type objectType = value.GetType();
            if (typeof(System.Collections.IDictionary).IsAssignableFrom(objectType))
            {
                return value;
            }
            // For example, int is primitive and string is excluded by name, so both reach the
            // final throw.
            if (isTypeApplicable(objectType))
            {
                if (typeHasPublicField(objectType) == true)
                {
                    return value;
                }
                else if (typeHasPublicProperty(objectType) == true)
                {
                    // GetGetMethod returns only a public getter, so a type whose public properties
                    // all have non-public getters falls through to the throw below.
                    foreach (PropertyInfo property in objectType.GetProperties())
                    {
                        if (property.GetGetMethod() != null)
                        {
                            return value;
                        }
                    }
                }

                throw new ArgumentException(string.Format("No public fields/properties for data field type: {0}", objectType));
            }
            throw new ArgumentException(string.Format("Data field does not support type: {0}", objectType));
        }

        private bool isTypeApplicable(Type type)
        {
            return ((type.IsClass == true)
                    && (type != typeof(string))
                    && (type != typeof(Uri)))
                || ((type.IsValueType == true)
                    && (type.IsPrimitive == false)
                    && (type != typeof(DateTime))
                    && (type != typeof(Guid)));
        }

        private bool typeHasPublicField(Type type)
        {
            return ((type.GetFields() != null) && (type.GetFields().Length > 0));
        }

        private bool typeHasPublicProperty(Type type)
        {
            return ((type.GetProperties() != null) && (type.GetProperties().Length > 0));
        }
    }
}
