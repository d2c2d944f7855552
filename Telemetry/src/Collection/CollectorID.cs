using System;
using System.CodeDom.Compiler;
using System.Xml.Serialization;

namespace Telemetry.Collection
{
    [Serializable]
    [GeneratedCode("xsd", "4.0.30319.33440")]
    [XmlType(Namespace = "DataPoints.xsd")]
    public enum CollectorID
    {
        PowerShell = 0,
    }
}
