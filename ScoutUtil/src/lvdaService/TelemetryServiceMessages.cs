/*
 * Declares the request and response message shapes for two service operations: one fetches a
 * collect result and one invokes a collect script. Each message class holds a single body member
 * marked IsWrapped=false, so that body element, named after the operation, is the SOAP body
 * itself. Its DataContract class carries the parameters or the return value.
 */
namespace ScoutUtil.lvdaService {
    using System.Runtime.Serialization;
    using System.ServiceModel;

    // Message contracts of the Linux VDA telemetry service (document/literal wrapped, namespace
    // http://telemetry.service.example/), in the form svcutil generates for TelemetryService.

    [MessageContract(IsWrapped=false)]
    public partial class getXDCollectResult {
        /// <summary>
        /// With the message unwrapped, this Name and Namespace define the body element the service
        /// matches on; changing either breaks the call.
        /// </summary>
        [MessageBodyMember(Name="getXDCollectResult", Namespace="http://telemetry.service.example/", Order=0)]
        public getXDCollectResultBody Body;
        /// <summary>
        /// The parameterless constructors let the serializer create instances; the other
        /// constructor sets Body directly.
        /// </summary>
        public getXDCollectResult() { }
        public getXDCollectResult(getXDCollectResultBody Body) { this.Body = Body; }
    }

    [DataContract(Namespace="")]
    public partial class getXDCollectResultBody {
    }

    [MessageContract(IsWrapped=false)]
    public partial class getXDCollectResultResponse {
        [MessageBodyMember(Name="getXDCollectResultResponse", Namespace="http://telemetry.service.example/", Order=0)]
        public getXDCollectResultResponseBody Body;
        public getXDCollectResultResponse() { }
        public getXDCollectResultResponse(getXDCollectResultResponseBody Body) { this.Body = Body; }
    }

    [DataContract(Namespace="")]
    public partial class getXDCollectResultResponseBody {
        /// <summary>
        /// The element is omitted when null, and the byte array travels as base64 text.
        /// </summary>
        [DataMember(EmitDefaultValue=false, Order=0)]
        public byte[] @return;
    }

    [MessageContract(IsWrapped=false)]
    public partial class invokeXDCollectScript {
        [MessageBodyMember(Name="invokeXDCollectScript", Namespace="http://telemetry.service.example/", Order=0)]
        public invokeXDCollectScriptBody Body;
        public invokeXDCollectScript() { }
        public invokeXDCollectScript(invokeXDCollectScriptBody Body) { this.Body = Body; }
    }

    [DataContract(Namespace="")]
    public partial class invokeXDCollectScriptBody {
        /// <summary>
        /// Namespace="" leaves arg0 unqualified inside the operation element; it is omitted when
        /// null.
        /// </summary>
        [DataMember(EmitDefaultValue=false, Order=0)]
        public string arg0;
    }

    [MessageContract(IsWrapped=false)]
    public partial class invokeXDCollectScriptResponse {
        [MessageBodyMember(Name="invokeXDCollectScriptResponse", Namespace="http://telemetry.service.example/", Order=0)]
        public invokeXDCollectScriptResponseBody Body;
        public invokeXDCollectScriptResponse() { }
        public invokeXDCollectScriptResponse(invokeXDCollectScriptResponseBody Body) { this.Body = Body; }
    }

    [DataContract(Namespace="")]
    public partial class invokeXDCollectScriptResponseBody {
        /// <summary>
        /// The @ prefix lets the C# keyword return serve as the field name, so the element is named
        /// return.
        /// </summary>
        [DataMember(EmitDefaultValue=false, Order=0)]
        public string @return;
    }
}
