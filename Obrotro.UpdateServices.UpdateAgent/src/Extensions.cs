/*
 * Reads a PowerShell object's property by name and returns the type's default (null for strings)
 * when the object is null, the name is empty, the property is absent or its value is null. The
 * generic reader also returns the default when the value is not of type T, and GetEnumValue
 * returns the value's ToString text.
 */
using System.Management.Automation;

namespace Obrotro.UpdateServices.UpdateAgent
{
    internal static class Extensions
    {
        public static string GetPropertyValue(this PSObject pso, string property)
        {
            return GetPropertyValue<string>(pso, property);
        }

        public static T GetPropertyValue<T>(this PSObject pso, string property)
        {
            T value = default(T);
            if (!string.IsNullOrEmpty(property))
            {
                PSPropertyInfo prop = pso?.Properties[property];
                // The is-check does not convert, so a boxed int read as long fails here and yields
                // 0 instead of the number.
                if (prop != null && prop.Value != null && prop.Value is T)
                {
                    value = (T)prop.Value;
                }
            }

            return value;
        }

        public static string GetEnumValue(this PSObject pso, string property)
        {
            string value = null;
            if (!string.IsNullOrEmpty(property))
            {
                PSPropertyInfo prop = pso?.Properties[property];
                if (prop != null && prop.Value != null)
                {
                    value = prop.Value.ToString();
                }
            }

            return value;
        }
    }
}
