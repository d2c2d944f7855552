/*
 * Declares the contracts the agent uses to reach the update controller. IApiClient builds and
 * sends HTTP requests from an IRequestSettings, whose ServiceKeyParameters hold what the
 * authorization header is signed with. IUpdateControllerClient exposes the controller's calls.
 * Every call returns a Tuple of the decoded body and the HTTP status code, so a caller gets the
 * status alongside the body.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Obrotro.UpdateServices.UpdateAgent.Model;

namespace Obrotro.UpdateServices.UpdateAgent
{
    /// <summary>
    /// Sends signed JSON requests to the update controller.
    /// </summary>
    public interface IApiClient
    {
        void GenerateRequestSettings(string serviceName, string baseServiceUri);
        void PrepareRequest(HttpMethod httpMethod, HttpRequestMessage request, string requestPath);
        /// <summary>
        /// Returns the response body decoded as T, paired with the status code; content defaults to
        /// null, for requests that send no body.
        /// </summary>
        Task<Tuple<T, HttpStatusCode>> GetResponseFromRequestAsync<T>(HttpRequestMessage request, string path, string content = null);
        string GetUpdateControllerAddress();
    }

    /// <summary>
    /// The update controller's web API as the agent uses it.
    /// </summary>
    public interface IUpdateControllerClient
    {
        /// <summary>
        /// MachineId can be set on the client, while most calls still take machineId as a
        /// parameter, so the two can differ.
        /// </summary>
        string MachineId { get; set; }
        void Refresh();
        Task<Tuple<string, HttpStatusCode>> PostComponentVersionsAsync(string machineId, ComponentType componentType, string version);
        Task<Tuple<string, HttpStatusCode>> PostAdditionalComponentVersionsAsync(string machineId, List<CompVersion> versions);
        /// <summary>
        /// Unlike the Post and Put calls, which return a string, this one returns a decoded
        /// UpgradeInfo, and GetMachineIdAsync returns a Guid.
        /// </summary>
        Task<Tuple<UpgradeInfo, HttpStatusCode>> GetScheduledUpdatesByMachineIdAsync(string machineId);
        Task<Tuple<string, HttpStatusCode>> PutScheduledUpdatesStateAsync(string machineId, string scheduleId, MachineScheduleState state, string message);
        Task<Tuple<string, HttpStatusCode>> PutScheduledUpdateDownloadTimeAsync(string machineId, int time);
        Task<Tuple<Guid, HttpStatusCode>> GetMachineIdAsync(string machineSid);
        Task<Tuple<string, HttpStatusCode>> PostLogsAsync(string severity, string message);
    }

    /// <summary>
    /// Connection settings a request is built from.
    /// </summary>
    public interface IRequestSettings
    {
        string ServiceUri { get; set; }
        ServiceKeyParameters ServiceKeyParameters { get; set; }
        string CustomerId { get; set; }
        string VirtualSiteId { get; set; }
        string AuthType { get; set; }
    }

    /// <summary>
    /// Plain property bag: every member starts null and nothing is validated when set.
    /// </summary>
    public class RequestSettings : IRequestSettings
    {
        public string ServiceUri { get; set; }
        public ServiceKeyParameters ServiceKeyParameters { get; set; }
        public string CustomerId { get; set; }
        public string VirtualSiteId { get; set; }
        public string AuthType { get; set; }
    }

    /// <summary>
    /// What the authorization header is signed with and for.
    /// </summary>
    public class ServiceKeyParameters
    {
        public string PrivateKey { get; set; }
        public string ServiceName { get; set; }
        public string InstanceId { get; set; }
    }
}
