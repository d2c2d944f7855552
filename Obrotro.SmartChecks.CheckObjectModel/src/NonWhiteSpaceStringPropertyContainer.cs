using System;

namespace Obrotro.SmartChecks.CheckObjectModel
{
    /// <summary>
    /// Holds an optional string that, when set, must contain a non-white-space character; null
    /// clears it.
    /// </summary>
    public class NonWhiteSpaceStringPropertyContainer : CISObject.PropertyContainer<string>
    {
        protected override object ValidateAndConvertToRawValue(ref string value)
        {
            return ValidateAndConvertToValue(value);
        }

        protected override string ValidateAndConvertToValue(object value)
        {
            if (value == null)
            {
                return null;
            }
            string text = value.ToString();
            if (string.IsNullOrWhiteSpace(text))
            {
                throw new ArgumentException("Value cannot be empty or white space", "value");
            }
            return text;
        }
    }
}
