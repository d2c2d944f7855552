/*
 * Checks at construction whether the instance's guest-attributes metadata endpoint can be both
 * read and written, then lets callers store a preparation result and image info there. The
 * constructor builds the base URI, does a GET and, if that returns OK, a test PUT; only a
 * successful PUT sets HaveMetadataAccess. SaveResults depends on that flag and PUTs each value
 * under a key appended to the base URI, logging failures rather than throwing. Every request
 * blocks on the shared static HttpClient.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;

namespace Obrotro.MachineCreation.ImagePreparation
{
    public class MetadataAccess
    {
        // The metadata server rejects requests without the Metadata-Flavor header; it is set once on the shared client.
        private static readonly HttpClient Client = new HttpClient { DefaultRequestHeaders = { { "Metadata-Flavor", "Google" } } };

        private const string MetadataUrl = "http://169.254.169.254";
        private const string GcpInstanceGuestAttributePath = "/computeMetadata/v1/instance/guest-attributes/hostkeys/";
        private const string AccessTestKey = "ctxmcs-access";
        private const string PrepResultKey = "ctxmcs-preparation-result";
        private const string PrepImageInfoKey = "ctxmcs-image-info";

        private readonly Uri _metadataUri;

        /// <summary>
        /// Failures in building the URI or in the probe requests are caught and logged, leaving
        /// HaveMetadataAccess false.
        /// </summary>
        public MetadataAccess(ILogSink logger, string metadataUrl = MetadataUrl)
        {
            HaveMetadataAccess = false;
            try
            {
                _metadataUri = new Uri(metadataUrl + GcpInstanceGuestAttributePath);

                // TestGcpMetadataAccess returns true whenever the GET succeeds, even if the test
                // write failed, so the flag must be checked as well.
                if (TestGcpMetadataAccess() && HaveMetadataAccess)
                {
                    logger.TraceMessage($"Metadata access on GCP available");
                }
            }
            catch (Exception e)
            {
                HaveMetadataAccess = false;
                // If the Uri constructor threw, _metadataUri is still null here and the address
                // shows as empty.
                logger.TraceMessage($"Failed to initialize metadata access to '{_metadataUri}' exception: {e.Message}");
            }
        }

        public bool HaveMetadataAccess { get; private set; }
        public void SaveResults(ILogSink logger, string preparationResult, string imageInfo)
        {
            // When the constructor's probe failed, the results are dropped and only this trace
            // records it.
            if (!HaveMetadataAccess)
            {
                logger.TraceMessage($"Metadata.SaveResults: No Metadata Access");
                return;
            }

            try
            {
                // Both keys are written under the same base path; a failure on the first skips the
                // second.
                if (!WriteData(PrepResultKey, preparationResult) || !WriteData(PrepImageInfoKey, imageInfo))
                    throw new HttpRequestException("the metadata service refused the write");
                logger.TraceMessage("Save preparation results to guest-attributes: OK");
            }
            catch (Exception e)
            {
                logger.TraceMessage($"Save preparation results to guest-attributes: FAIL - {e.Message}");
            }
        }

        /// <summary>
        /// The key is appended straight onto the base URI, which ends in a slash, giving for
        /// example .../hostkeys/ctxmcs-image-info. A null value is sent as empty text. Because
        /// .Result blocks, a network error arrives as an AggregateException, which both callers
        /// catch.
        /// </summary>
        private bool WriteData(string key, string value)
        {
            using (var content = new StringContent(value ?? string.Empty, Encoding.UTF8, "text/plain"))
            using (var response = Client.PutAsync($"{_metadataUri?.ToString()}{key}", content).Result)
            {
                if (response.IsSuccessStatusCode)
                {
                    return true;
                }
                return false;
            }
        }

        private bool CanWriteToMetadata()
        {
            // The key's own name is written as its value, only to prove that PUTs are accepted.
            return WriteData(AccessTestKey, AccessTestKey);
        }

        private bool TestGcpMetadataAccess()
        {
            using (var response = Client.GetAsync(_metadataUri).Result)
            {
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    // A successful GET only shows the service is reachable; writes are enabled
                    // only if the test PUT succeeds.
                    HaveMetadataAccess = CanWriteToMetadata();
                    return true;
                }
                return false;
            }
        }
    }
}
