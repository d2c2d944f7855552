using System;

namespace Obrotro.SmartChecks.CheckObjectModel
{
    /// <summary>
    /// Holds an optional Guid; the raw value is the Guid itself, or nothing when it is null.
    /// </summary>
    public class GuidPropertyContainer : CISObject.PropertyContainer<Guid?>
    {
        protected override object ValidateAndConvertToRawValue(ref Guid? value)
        {
            return value.HasValue ? (object)value.Value : null;
        }

        protected override Guid? ValidateAndConvertToValue(object value)
        {
            if (value == null)
            {
                return null;
            }
            return value is Guid ? (Guid)value : new Guid(value.ToString());
        }
    }
}
