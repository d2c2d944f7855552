/*
 * Wraps the controller's machine, schedule and log endpoints for the agent. The constructor has
 * the injected IApiClient build its request settings from the service name and base path, and
 * Refresh rebuilds them. Each request method creates an HttpRequestMessage, builds the relative
 * URI and any JSON body, and lets PrepareRequest set the method and address. It then awaits
 * GetResponseFromRequestAsync, which returns the decoded result together with the HTTP status
 * code. The using block disposes each request only after the awaited response has been produced.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Obrotro.Diagnostics.Tracing;
using Obrotro.UpdateServices.UpdateAgent.Model;
using Obrotro.Xaxd.DistributedTracing;
using Newtonsoft.Json;
using VdaUpdateServiceTraceModule = Obrotro.Diagnostics.Tracing.TraceModule<Obrotro.UpdateServices.UpdateAgent.VdaUpdateServiceTraceModuleInstaller>;

namespace Obrotro.UpdateServices.UpdateAgent
{
    public class UpdateControllerClient : IUpdateControllerClient
    {
        static readonly object _lock = new object();
        /// <summary>
        /// The service name and base path are given to GenerateRequestSettings both at construction
        /// and in Refresh.
        /// </summary>
        private const string VdaServiceName = "vdaservice";
        private const string BaseServiceUri = "/obrotro/vdaupdateservice/api";
        private readonly  IApiClient _apiClient;

        /// <summary>
        /// Property to get and set machineId
        /// </summary>
        public string MachineId { get; set; }

        public UpdateControllerClient(IApiClient apiClient)
        {
            CustomLogger.TraceInfo("New Object Instantiation:UpdateControllerClient");
            _apiClient = apiClient;
            // Settings are generated once here, before any method can call PrepareRequest.
            _apiClient.GenerateRequestSettings(VdaServiceName, BaseServiceUri);
        }

        /// <summary>
        /// Call the GenerateRequestSettings to reload the settings in case of Manual Update
        /// </summary>
        public void Refresh()
        {
            
            // Repeats the constructor's settings generation with identical arguments, so only what
            // GenerateRequestSettings reads can change the result.
            CustomLogger.TraceVerb("Refresh Entry. Invoking GenerateRequestSettings");
            _apiClient.GenerateRequestSettings(VdaServiceName, BaseServiceUri);
            CustomLogger.TraceVerb("RefreshKeys Exit");
        }



        /// <summary>
        /// Post Version information of the component post the controller
        /// </summary>
        /// <param name="machineId"></param>
        /// <param name="componentType"></param>
        /// <param name="version"></param>
        /// <returns></returns>
        public async Task<Tuple<string, HttpStatusCode>> PostComponentVersionsAsync(string machineId , Model.ComponentType componentType, string version)
        {
            using (var request = new HttpRequestMessage())
            {
                // For a machineId of abc the path is /machines/abc/componentVersions, with the id
                // inserted as given.
                var uri = "/machines/" + machineId + "/componentVersions";
                
                VdaUpdateServiceTraceModule.TraceInformation("Making request to PostComponentVersions API {0}", uri);

                // The body is a JSON object with componentType and version members, built from an
                // anonymous type.
                string body = Newtonsoft.Json.JsonConvert.SerializeObject(new
                {
                    componentType = componentType,
                    version = version
                });

                _apiClient.PrepareRequest(HttpMethod.Post, request, uri);
                
                // ConfigureAwait(false) lets the continuation run without the caller's
                // synchronization context. The request stays undisposed until the await completes
                // because the return is inside the using.
                return await _apiClient.GetResponseFromRequestAsync<string>(request, uri, body).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Post Version information of additional components to the controller
        /// </summary>
        /// <param name="machineId"></param>
        /// <param name="versions"></param>
        /// <returns></returns>
        public async Task<Tuple<string, HttpStatusCode>> PostAdditionalComponentVersionsAsync(string machineId, List<CompVersion> versions)
        {
            using (var request = new HttpRequestMessage())
            {
                // An empty list is only traced, and the request is still sent with [] as the body.
                if(versions.Count <= 0)
                {
                    CustomLogger.TraceInfo("No Versions provided");
                }
                    

                string uri = "/machines/" + machineId + "/AdditionalComponentVersions";
                VdaUpdateServiceTraceModule.TraceInformation("Making request to PostAdditionalComponentVersions API {0}", uri);

                // Each CompVersion is serialized with its ComponentType and Version properties, so
                // two entries give a two-element JSON array.
                string body = Newtonsoft.Json.JsonConvert.SerializeObject(versions);

                _apiClient.PrepareRequest(HttpMethod.Post, request, uri);
                return await _apiClient.GetResponseFromRequestAsync<string>(request, uri, body).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Get the Schedules by machineId
        /// </summary>
        /// <param name="machineId"></param>
        /// <returns></returns>
        public async Task<Tuple<UpgradeInfo, HttpStatusCode>> GetScheduledUpdatesByMachineIdAsync(string machineId)
        {
            using (var request = new HttpRequestMessage())
            {
                // No body is passed for this GET. The response is decoded into UpgradeInfo, the
                // same type whose DownloadLink Proxy reads from the registry.
                var uri = "/machines/" + machineId + "/schedules";
                
                _apiClient.PrepareRequest(HttpMethod.Get, request, uri);
                
                return await _apiClient.GetResponseFromRequestAsync<UpgradeInfo>(request, uri).ConfigureAwait(false);
            }
        }

        /// <summary>
        ///  Put the Scheduled Updates State
        /// </summary>
        /// <param name="machineId"></param>
        /// <param name="scheduleId"></param>
        /// <param name="state"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        public async Task<Tuple<string, HttpStatusCode>> PutScheduledUpdatesStateAsync(string machineId, string scheduleId, MachineScheduleState state, string message)
        {
            using (var request = new HttpRequestMessage())
            {
                // State and message go into an UpgradeStateInfo, so the body carries them as one
                // JSON object.
                UpgradeStateInfo st = new UpgradeStateInfo() { State = state , StatusMessage = message};
                // For machine m1 and schedule s7 the path is /machines/m1/schedules/s7/state.
                var uri = "/machines/" + machineId + "/schedules/" + scheduleId + "/state";
                var body = JsonConvert.SerializeObject(st);
                
                _apiClient.PrepareRequest(HttpMethod.Put, request, uri);
                return await _apiClient.GetResponseFromRequestAsync<string>(request, uri, body).ConfigureAwait(false);

            }
        }

        /// <summary>
        /// Puts the download time
        /// </summary>
        /// <param name="machineId"></param>
        /// <param name="time"></param>
        /// <returns></returns>
        public async Task<Tuple<string, HttpStatusCode>> PutScheduledUpdateDownloadTimeAsync(string machineId, int time)
        {
            using (var request = new HttpRequestMessage())
            {
                var uri = "/machines/" + machineId + "/downloadTime";
                // An int serializes to a bare JSON number, so a time of 30 is sent as the body 30,
                // with no wrapping object.
                var body = JsonConvert.SerializeObject(time);
                
                _apiClient.PrepareRequest(HttpMethod.Put, request, uri);
                return await _apiClient.GetResponseFromRequestAsync<string>(request, uri, body).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// gets machine id from controller by passing machine objectId
        /// </summary>
        /// <param name="machineSid"></param>
        /// <returns></returns>
        public async Task<Tuple<Guid, HttpStatusCode>> GetMachineIdAsync(string machineSid)
        {
            using (var request = new HttpRequestMessage())
            {
                // The path holds only the SID passed in, and the response body is decoded as a
                // Guid.
                var uri = "/machines/" + machineSid;
                _apiClient.PrepareRequest(HttpMethod.Get, request, uri);
                return await _apiClient.GetResponseFromRequestAsync<Guid>(request, uri).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Posts a log entry to the controller
        /// </summary>
        /// <param name="severity"></param>
        /// <param name="message"></param>
        public async Task<Tuple<string, HttpStatusCode>> PostLogsAsync(string severity, string message)
        {
            using (var request = new HttpRequestMessage())
            {
                var uri = "/logs";


                // Severity and Message become the two members of the JSON body, and the path /logs
                // holds no machine id.
                var body = Newtonsoft.Json.JsonConvert.SerializeObject(new
                {
                    Severity = severity,
                    Message = message
                });
               
                _apiClient.PrepareRequest(HttpMethod.Post, request, uri);
                return await _apiClient.GetResponseFromRequestAsync<string>(request, uri, body).ConfigureAwait(false);
            }
        }

    }
}
