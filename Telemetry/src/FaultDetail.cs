using System.Runtime.Serialization;

namespace Telemetry
{
    /// <summary>
    /// The detail type of the service faults (FaultException&lt;FaultDetail&gt;).
    /// </summary>
    [DataContract]
    public class FaultDetail
    {
    }
}
