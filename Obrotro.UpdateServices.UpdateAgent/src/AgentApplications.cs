/*
 * Builds signed HTTP requests to an update controller, sends them with retries, and returns the
 * JSON body parsed as T together with the status code. GenerateRequestSettings must run first. It
 * reads the connection data through GetConnectionInfo, using the key data file or else registry
 * values, and stores it in _requestSettings, which PrepareRequest and CreateServiceKey read.
 * GetResponseFromRequestAsync builds a fresh request on each attempt. PrepareRequest sets that
 * request's URL and headers, and GetAuthorizationHeaderValue signs it through a CCAuth handle
 * keyed with the stored private key. ReadObjectResponseAsync then turns a 200 response body into
 * T.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers; 
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.IO;
using Microsoft.Win32;
using Newtonsoft.Json;
using Polly;
using Polly.Retry;
using Polly.Extensions.Http;
using Obrotro.Diagnostics.Tracing;
using Obrotro.CloudServices.Security.CCAuth;
using Obrotro.CloudServices.Security.CCAuth.Security;
using Obrotro.CloudServices.Security.CCAuth.Net;
using Obrotro.CloudServices.Security.CCAuth.Cryptography;
using Obrotro.CloudServices.Security.CCAuth.Interop;

namespace Obrotro.UpdateServices.UpdateAgent
{
    public class ApiClientBase : IApiClient
    {
        /// <summary>
        /// Null until GenerateRequestSettings assigns it, so it must be set before PrepareRequest,
        /// GetAuthorizationHeaderValue or GetResponseFromRequestAsync run.
        /// </summary>
        protected IRequestSettings _requestSettings;
       
        /// <summary>
        /// Only stores the factory that GetResponseFromRequestAsync uses for its named client; no
        /// connection data or request settings are loaded here.
        /// </summary>
        public ApiClientBase(IHttpClientFactory httpClientFactory)
        {
            CustomLogger.TraceInfo("New Object Instantiation:ApiClientBase");
            _httpClientFactory = httpClientFactory;
        }
        /// <summary>
        /// Returns null when CreateServiceKey fails, and PrepareRequest turns that into an
        /// exception. The handle is disposed as soon as the header string is built, so each header
        /// comes from its own handle and key.
        /// </summary>
        protected string GetAuthorizationHeaderValue(string requestUrl)
        {
            var (handle, serviceKey) = CreateServiceKey(requestUrl, SigningAlgorithm.SHA256);
            if (handle != null)
            {
                using (handle)
                {
                    if (serviceKey != null)
                    {
                        return handle.CreateAuthorizationHeader(null, serviceKey);
                    }
                }
            }
            return null;
        }       
        /// <summary>
        /// Returns the handle together with the key so the caller can build the header and then
        /// dispose the handle, which also disposes the RSA signer because DisposeSigner is set. The
        /// key is built from a POST request message for the given URL. On a CCAuthException the
        /// handle is disposed here and (null, null) comes back; exceptions of other types propagate
        /// to the caller.
        /// </summary>
        private (CCAuthHandle, string) CreateServiceKey(string requestUrl, SigningAlgorithm algorithm)
        {
            CCAuthHandle authHandle = null;
            try
            {
                using (RequestMessage request = new RequestMessage() { Method = RequestMethod.Post, Uri = requestUrl })
                {
                    var rsaSigner = new RSASigner(_requestSettings.ServiceKeyParameters.PrivateKey);
                    CCAuthHandleOptions handleOptions = new CCAuthHandleOptions()
                    {
                        ConfigurationOptions = new CCAuthOptions() { SigningAlgorithm = algorithm, ServiceName = _requestSettings.ServiceKeyParameters.ServiceName, ServiceInstanceId = _requestSettings.ServiceKeyParameters.InstanceId, NativeLibrary = default(NativeLibrary) },
                        Signer = rsaSigner,
                        DisposeSigner = true
                    };

                    authHandle = new CCAuthHandle(options: handleOptions);
                    return (authHandle, authHandle.CreateServiceKey(request, algorithm));
                }
            }
            catch (CCAuthException ex)
            {
                CustomLogger.TraceError(ex.ToString());
                authHandle?.Dispose();
                return (null, null);
            }            
        }
        /// <summary>
        /// Creates a new request for an API action
        /// </summary>
        /// <param name="httpMethod">Which HTTP of action should be used</param>
        /// <param name="request">Http request to be modified for API action</param>        
        /// <param name="requestPath"> Describes which request method shound be used</param>
        public void PrepareRequest(HttpMethod httpMethod, HttpRequestMessage request, string requestPath)
        {
            var endpoint = new Uri(_requestSettings.ServiceUri + requestPath);
            var authHeader = GetAuthorizationHeaderValue(endpoint.AbsoluteUri);
            if (authHeader == null)
            {
                throw new Exception("Could not generate authorization header.");
            }
            // TryAddWithoutValidation skips header format checks, so the CCAuth authorization
            // string and the id values go in exactly as produced.
            request.Headers.TryAddWithoutValidation(Constants.AuthorizationHeader, authHeader);
            request.Headers.TryAddWithoutValidation(Constants.XCustomerIdHeader, _requestSettings.CustomerId);
            request.Headers.TryAddWithoutValidation(Constants.VirtualSiteIdHeader, _requestSettings.VirtualSiteId);
            // The virtual site id is sent under both the plain and the X-prefixed header name.
            request.Headers.TryAddWithoutValidation(Constants.XVirtualSiteIdHeader, _requestSettings.VirtualSiteId); 
            request.Headers.TryAddWithoutValidation(Constants.XObrotroAuthType, _requestSettings.AuthType);
            // Accept is added to, not replaced, so preparing one message twice lists
            // application/json twice; GetResponseFromRequestAsync prepares a fresh message for
            // each attempt.
            request.Headers.Accept.Add(MediaTypeWithQualityHeaderValue.Parse("application/json"));
            request.Method = httpMethod;
            // The caller's RequestUri is replaced by the signed endpoint, so the URI the caller
            // set has no effect on where the request goes.
            request.RequestUri = endpoint;                      
        }
        /// <summary>
        /// Reads only the controller address and leaves _requestSettings untouched; any exception
        /// from GetConnectionInfo is logged and null is returned.
        /// </summary>
        public string GetUpdateControllerAddress()
        {
            string updateControllerAddress = null;
            CustomLogger.TraceInfo("GetUpdateControllerAddress: Entry. Invoking GetConnectionInfo");
            try
            {
                GetConnectionInfo(out updateControllerAddress, out _, out _, out _, out _);
                CustomLogger.TraceInfo("GetUpdateControllerAddress: updateControllerAddress is " + updateControllerAddress);
            }
            catch (Exception exc)
            {
                CustomLogger.TraceError("GetUpdateControllerAddress: Exception Occured in GetConnectionInfo  - Message:" + exc.Message + " Stack Trace " + exc.StackTrace);
            }
            return updateControllerAddress;
        }
        /// <summary>
        /// Generate Request Settings from the Registry
        /// </summary>
        /// <param name="serviceName">Service Name to be used in CC. Ex: "ums"</param>
        /// <param name="baseServiceUri">Base Service URI of the Agent Endpoint. Ex: "api/v2/ums"</param>
        /// <exception cref="Exception"></exception>
        public void GenerateRequestSettings(string serviceName, string baseServiceUri)
        {
            // Nothing is caught here, unlike GetUpdateControllerAddress, so any exception from
            // GetConnectionInfo reaches the caller and _requestSettings keeps its previous value.
            GetConnectionInfo(out var updateControllerAddress, out var privateKey, out var customerId, out var instanceId, out var virtualSiteId);

            var endpointUri = new StringBuilder();
            endpointUri.Append(updateControllerAddress.TrimEnd('/')).Append(baseServiceUri);

            string serviceEndpoint = endpointUri.ToString();
            CustomLogger.TraceInfo("ServiceUri: " + serviceEndpoint);

            // AuthType is fixed to FMATrust and later sent as the X-Obrotro-AuthType header.
            _requestSettings = new RequestSettings()
            {
                ServiceUri = serviceEndpoint,
                ServiceKeyParameters = new ServiceKeyParameters()
                {
                    PrivateKey = privateKey,
                    ServiceName = serviceName,
                    InstanceId = instanceId
                },
                CustomerId = customerId,
                VirtualSiteId = virtualSiteId,
                AuthType = Constants.AuthType.FMATrust
            };            
        }

        /// <summary>
        /// Prefers the key data file. The five values are read from the broker agent's WebSocket
        /// registry key only when ReadKeyData returns null, that is, when the file is missing,
        /// unreadable or unparsable.
        /// </summary>
        private void GetConnectionInfo(out string updateControllerAddress, out string privateKey, out string customerId, out string instanceId, out string virtualSiteId)
        {
            var keyData = KeyUtils.ReadKeyData();
            string siteAddress, privateKeyValue, customerIdValue, instanceIdValue, virtualSiteIdValue;

            if (keyData != null)
            {
                siteAddress = keyData.SiteAddress;
                privateKeyValue = keyData.PrivateKey;
                customerIdValue = keyData.CustomerId;
                instanceIdValue = keyData.VdaInstanceId;
                virtualSiteIdValue = keyData.VirtualSiteId;
            }
            else
            {
                using (var key = Registry.LocalMachine.OpenSubKey(Constants.WebSocketKey))
                {
                    // Each value must be a registry string (REG_SZ). Any other kind stops the
                    // whole read with an exception before the cast, so no partial connection data
                    // comes back.
                    if (key.GetValueKind(Constants.SiteAddressValueName) != RegistryValueKind.String)
                    {
                        throw new Exception("Unexpected registry key value type for SiteAddress.");
                    }
                    siteAddress = (string)key.GetValue(Constants.SiteAddressValueName);

                    if (key.GetValueKind(Constants.PrivateKeyValueName) != RegistryValueKind.String)
                    {
                        throw new Exception("Unexpected registry key value type for PrivateKey.");
                    }
                    privateKeyValue = (string)key.GetValue(Constants.PrivateKeyValueName);

                    if (key.GetValueKind(Constants.CustomerIdValueName) != RegistryValueKind.String)
                    {
                        throw new Exception("Unexpected registry key value type for CustomerId.");
                    }
                    customerIdValue = (string)key.GetValue(Constants.CustomerIdValueName);

                    if (key.GetValueKind(Constants.InstanceIdValueName) != RegistryValueKind.String)
                    {
                        throw new Exception("Unexpected registry key value type for VdaHostId.");
                    }
                    instanceIdValue = (string)key.GetValue(Constants.InstanceIdValueName);

                    if (key.GetValueKind(Constants.VirtualSiteIdValueName) != RegistryValueKind.String)
                    {
                        throw new Exception("Unexpected registry key value type for VirtualSiteId.");
                    }
                    virtualSiteIdValue = (string)key.GetValue(Constants.VirtualSiteIdValueName);
                }
            }

            // Captures the scheme, the host up to the first slash or colon, and an optional :port,
            // with a one-second match timeout; only the host is used below.
            var addrRegex = @"^(?<proto>\w+)://(?<address>[^/:]+){1}(?<port>:\d+)?";
            var regexMatch = Regex.Match(siteAddress, addrRegex, RegexOptions.Compiled | RegexOptions.IgnoreCase, TimeSpan.FromSeconds(1));
            if (!regexMatch.Success)
            {
                throw new Exception("Failed to match DDC address in string " + siteAddress);
            }
            var address = regexMatch.Result("${address}");
            // HTTPS on the default port is used, whatever scheme or port the site address gave,
            // unless the agent's ControllerScheme / ControllerPort settings name others.
            var port = RegistryConfiguration.GetSetting(UpdateAgent.Constants.ConfigRegistry, "ControllerPort", 0);
            updateControllerAddress = RegistryConfiguration.GetSetting(UpdateAgent.Constants.ConfigRegistry, "ControllerScheme", "https") + "://" + address + (port > 0 ? ":" + port : string.Empty);
            privateKey = privateKeyValue;
            customerId = customerIdValue;
            instanceId = instanceIdValue;
            virtualSiteId = virtualSiteIdValue;
        }
        
        /// <summary>
        /// Set once by the constructor and used only to create the "ProxyForRest" client.
        /// </summary>
        private readonly IHttpClientFactory _httpClientFactory;

        /// <summary>
        /// Header names and registry locations shared by PrepareRequest and GetConnectionInfo.
        /// </summary>
        private static class Constants
        {
            public const string AuthorizationHeader = "Authorization";
            public const string VirtualSiteIdHeader = "VirtualSiteId";
            public const string XVirtualSiteIdHeader = "X-Obrotro-VirtualSiteId";
            public const string XCustomerIdHeader = "X-Obrotro-CustomerId";
            public const string XObrotroAuthType = "X-Obrotro-AuthType";
            public const string WebSocketKey = @"SYSTEM\CurrentControlSet\Services\ObrotroBrokerAgent\WebSocket";
            public const string SiteAddressValueName = "SiteAddress";
            public const string PrivateKeyValueName = "PrivateKey";
            public const string CustomerIdValueName = "CustomerId";
            public const string InstanceIdValueName = "VdaHostId";
            public const string VirtualSiteIdValueName = "VirtualSiteId";
            public const int GuidLength = 36;

            internal static class AuthType
            {
                public const string FMATrust = "FMATrust";
                public const string CCTrust = "CCTrust";
            }
        }

        /// <summary>
        /// Returns (body, status), where the body is deserialized only for a 200 response and is
        /// default(T) for any other status. From the passed request only Method really takes
        /// effect, because PrepareRequest rebuilds the URI from path. Non-empty content is sent as
        /// a JSON string body. Exceptions that outlast the retries, and deserialization failures,
        /// propagate to the caller.
        /// </summary>
        public async Task<Tuple<T, HttpStatusCode>> GetResponseFromRequestAsync<T>(HttpRequestMessage request, string path, string content = null)
        {
            HttpResponseMessage response;
            // The client is disposed when the call ends; each call asks the factory for its own
            // instance.
            using (var client = _httpClientFactory.CreateClient("ProxyForRest"))
            {
                TraceModule<VdaUpdateServiceTraceModuleInstaller>.TraceInformation("GetResponseFromRequestAsync: Client created, creating retry policy");
                // Retries on HttpRequestException and on 5xx or 408 responses
                // (OrTransientHttpError), waiting 5^n/5 seconds. That gives waits of 1 s, 5 s and
                // then 25 s, so at most four sends with about 31 s of waiting in total.
                AsyncRetryPolicy<HttpResponseMessage> retryPolicy = Policy.Handle<HttpRequestException>().
                    OrTransientHttpError().
                    WaitAndRetryAsync(3, retryAttempt => TimeSpan.FromSeconds(Math.Pow(5, retryAttempt) / 5), (outcome, delay, retryCount, context) =>
                    {
                        // outcome.Result is null when the attempt threw, so the exception message
                        // is logged instead of a status code; the URI logged is the caller's, not
                        // the prepared one.
                        TraceModule<VdaUpdateServiceTraceModuleInstaller>.TraceInformation("Making request to {0}, Retry Attempt {1} , Response :{2} , WaitTime : {3}", request.RequestUri, retryCount, outcome.Result != null ? (object)outcome.Result.StatusCode : outcome.Exception.Message, delay.ToString());
                    });
                TraceModule<VdaUpdateServiceTraceModuleInstaller>.TraceInformation("GetResponseFromRequestAsync: Invoking Request with retry policy");
                response = await retryPolicy.ExecuteAsync(() =>
                {
                    // The content and the message are rebuilt inside the delegate because an
                    // HttpRequestMessage can be sent only once, and resending the first one on a
                    // retry would throw. A null encoding makes StringContent use UTF-8.
                    var httpContent = string.IsNullOrEmpty(content) ? null : new StringContent(content, encoding: null, "application/json");
                    if (httpContent != null)
                        httpContent.Headers.ContentType = MediaTypeHeaderValue.Parse("application/json");
                    var newRequest =
                        new HttpRequestMessage()
                        {
                            Method = request.Method,
                            RequestUri = request.RequestUri,
                            Content = httpContent,
                        };
                    // Runs on every attempt, so each retry also carries a freshly signed
                    // authorization header.
                    PrepareRequest(request.Method, newRequest, path);
                    return client.SendAsync(newRequest);
                });
                TraceModule<VdaUpdateServiceTraceModuleInstaller>.TraceInformation("GetResponseFromRequestAsync: Request Completed");

                try
                {
                    // The status is compared as invariant-culture text, so only exactly 200
                    // counts; 201 or 204 return default(T) with their status code.
                    var status = ((int)response.StatusCode).ToString(System.Globalization.CultureInfo.InvariantCulture);
                    T resultData = default(T);
                    if (status == "200")
                    {
                        // String mode reads the raw text first, so the text appears in the
                        // exception if parsing fails.
                        var objectResponse = await ReadObjectResponseAsync<T>(response, true).ConfigureAwait(false);

                        resultData = objectResponse.Object;
                    }

                    return new Tuple<T, HttpStatusCode>(resultData, response.StatusCode);
                }
                finally
                {
                    // Disposes the response whether deserialization succeeded or threw; the
                    // returned tuple holds no reference to it.
                    response?.Dispose();
                }
            }
        }

        /// <summary>
        /// String mode keeps the raw text in the result and puts it in any error message; stream
        /// mode deserializes straight from the stream and leaves Text empty. Newtonsoft JSON errors
        /// are wrapped in a plain Exception. A null response or null content gives default(T) with
        /// empty text.
        /// </summary>
        protected virtual async Task<ObjectResponseResult<T>> ReadObjectResponseAsync<T>(HttpResponseMessage response, bool readResponseAsString = true)
        {
            if (response == null || response.Content == null)
            {
                return new ObjectResponseResult<T>(default(T), string.Empty);
            }

            if (readResponseAsString)
            {
                var responseText = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                try
                {
                    var typedBody = JsonConvert.DeserializeObject<T>(responseText);
                    return new ObjectResponseResult<T>(typedBody, responseText);
                }
                catch (Newtonsoft.Json.JsonException exception)
                {
                    throw new Exception(string.Format("Could not deserialize the response body string as {0}, responseText={1}, exception={2}", typeof(T).FullName, responseText, exception));
                }
            }
            else
            {
                try
                {
                    using (var responseStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var streamReader = new StreamReader(responseStream))
                    using (var jsonTextReader = new JsonTextReader(streamReader))
                    {
                        var serializer = JsonSerializer.Create();
                        var typedBody = serializer.Deserialize<T>(jsonTextReader);
                        return new ObjectResponseResult<T>(typedBody, string.Empty);
                    }
                }
                catch (Newtonsoft.Json.JsonException exception)
                {
                    throw new Exception(string.Format("Could not deserialize the response body stream as {0}, exception={1}.", typeof(T).FullName, exception));
                }
            }
        }
        /// <summary>
        /// Pairs the parsed body with the raw text it came from; Text is empty in stream mode and
        /// when there was no content.
        /// </summary>
        protected struct ObjectResponseResult<T>
        {
            public ObjectResponseResult(T responseObject, string responseText)
            {
                this.Object = responseObject;
                this.Text = responseText;
            }

            public T Object { get; }

            public string Text { get; }
        }

    }
    /// <summary>
    /// Shape of keydata.json. GetConnectionInfo reads SiteAddress, PrivateKey, CustomerId,
    /// VdaInstanceId and VirtualSiteId from it, and Newtonsoft matches JSON names to these
    /// properties without regard to case.
    /// </summary>
    public class KeyData
    {
        public string PublicKey { get; set; }
        public string PrivateKey { get; set; }
        public string VdaInstanceId { get; set; }
        public string ServiceName { get; set; }
        public DateTime Timestamp { get; set; }
        public string CustomerId { get; set; }
        public string SiteAddress { get; set; }
        public string VirtualSiteId { get; set; }
    }
}
