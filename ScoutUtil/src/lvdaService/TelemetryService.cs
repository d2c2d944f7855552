namespace ScoutUtil.lvdaService {
    using System;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://telemetry.service.example/", ConfigurationName="lvdaService.TelemetryService")]
    public interface TelemetryService {
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        ScoutUtil.lvdaService.getXDCollectResultResponse getXDCollectResult(ScoutUtil.lvdaService.getXDCollectResult request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        System.Threading.Tasks.Task<ScoutUtil.lvdaService.getXDCollectResultResponse> getXDCollectResultAsync(ScoutUtil.lvdaService.getXDCollectResult request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        ScoutUtil.lvdaService.invokeXDCollectScriptResponse invokeXDCollectScript(ScoutUtil.lvdaService.invokeXDCollectScript request);
        
        [System.ServiceModel.OperationContractAttribute(Action="", ReplyAction="*")]
        System.Threading.Tasks.Task<ScoutUtil.lvdaService.invokeXDCollectScriptResponse> invokeXDCollectScriptAsync(ScoutUtil.lvdaService.invokeXDCollectScript request);
    }
}
