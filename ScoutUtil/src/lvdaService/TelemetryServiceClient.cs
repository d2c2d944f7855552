using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading.Tasks;

namespace ScoutUtil.lvdaService {
    [DebuggerStepThrough()]
    [GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class TelemetryServiceClient : ClientBase<ScoutUtil.lvdaService.TelemetryService>, ScoutUtil.lvdaService.TelemetryService {
        
        public TelemetryServiceClient() {
        }
        
        public TelemetryServiceClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public TelemetryServiceClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public TelemetryServiceClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public TelemetryServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }

        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        ScoutUtil.lvdaService.getXDCollectResultResponse ScoutUtil.lvdaService.TelemetryService.getXDCollectResult(ScoutUtil.lvdaService.getXDCollectResult request) {
            return base.Channel.getXDCollectResult(request);
        }
        
        public byte[] getXDCollectResult() {
            ScoutUtil.lvdaService.getXDCollectResult inValue = new ScoutUtil.lvdaService.getXDCollectResult();
            inValue.Body = new ScoutUtil.lvdaService.getXDCollectResultBody();
            ScoutUtil.lvdaService.getXDCollectResultResponse retVal = ((ScoutUtil.lvdaService.TelemetryService)(this)).getXDCollectResult(inValue);
            return retVal.Body.@return;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<ScoutUtil.lvdaService.getXDCollectResultResponse> ScoutUtil.lvdaService.TelemetryService.getXDCollectResultAsync(ScoutUtil.lvdaService.getXDCollectResult request) {
            return base.Channel.getXDCollectResultAsync(request);
        }
        
        public System.Threading.Tasks.Task<ScoutUtil.lvdaService.getXDCollectResultResponse> getXDCollectResultAsync() {
            ScoutUtil.lvdaService.getXDCollectResult inValue = new ScoutUtil.lvdaService.getXDCollectResult();
            inValue.Body = new ScoutUtil.lvdaService.getXDCollectResultBody();
            return ((ScoutUtil.lvdaService.TelemetryService)(this)).getXDCollectResultAsync(inValue);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        ScoutUtil.lvdaService.invokeXDCollectScriptResponse ScoutUtil.lvdaService.TelemetryService.invokeXDCollectScript(ScoutUtil.lvdaService.invokeXDCollectScript request) {
            return base.Channel.invokeXDCollectScript(request);
        }
        
        public string invokeXDCollectScript(string arg0) {
            ScoutUtil.lvdaService.invokeXDCollectScript inValue = new ScoutUtil.lvdaService.invokeXDCollectScript();
            inValue.Body = new ScoutUtil.lvdaService.invokeXDCollectScriptBody();
            inValue.Body.arg0 = arg0;
            ScoutUtil.lvdaService.invokeXDCollectScriptResponse retVal = ((ScoutUtil.lvdaService.TelemetryService)(this)).invokeXDCollectScript(inValue);
            return retVal.Body.@return;
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        System.Threading.Tasks.Task<ScoutUtil.lvdaService.invokeXDCollectScriptResponse> ScoutUtil.lvdaService.TelemetryService.invokeXDCollectScriptAsync(ScoutUtil.lvdaService.invokeXDCollectScript request) {
            return base.Channel.invokeXDCollectScriptAsync(request);
        }
        
        public System.Threading.Tasks.Task<ScoutUtil.lvdaService.invokeXDCollectScriptResponse> invokeXDCollectScriptAsync(string arg0) {
            ScoutUtil.lvdaService.invokeXDCollectScript inValue = new ScoutUtil.lvdaService.invokeXDCollectScript();
            inValue.Body = new ScoutUtil.lvdaService.invokeXDCollectScriptBody();
            inValue.Body.arg0 = arg0;
            return ((ScoutUtil.lvdaService.TelemetryService)(this)).invokeXDCollectScriptAsync(inValue);
        }
    }
}
