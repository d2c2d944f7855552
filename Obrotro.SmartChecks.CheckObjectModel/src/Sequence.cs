using System.Collections.Generic;

namespace Obrotro.SmartChecks.CheckObjectModel
{
    /// <summary>
    /// An ordered list of values of one property.
    /// </summary>
    public class Sequence<T> : List<T>
    {
    }
}
