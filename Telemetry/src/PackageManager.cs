/*
 * Delivers a telemetry package through a fixed fallback chain: an upload to CIS first, then a
 * network-share step that only advances the state, then a zip written under the temp folder.
 * DoUpload loops over the private state field, and each step method sets the next state itself, so
 * the steps keep the order rather than the loop. A live collection is read from a Packager that
 * must already hold collected data. A saved bundle is read from a file path and gets one CIS
 * attempt with no fallback, and a CIS failure is rethrown from DoUpload after any fallback has
 * run.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Telemetry.Communication;
using Telemetry.Resource;

namespace Telemetry
{
    /// <summary>
    /// Manages the states of collect or upload. It guides the manager to the right place
    /// and falls back to other targets when the upload fails.
    /// </summary>
    public class PackageManager
    {
        // uploadSource indicates whether a live collection or a saved bundle is uploaded
        private readonly UploadSource _uploadSource;
        /// <summary>
        /// Set only by the live-collection constructor and null for saved bundles, which is why the
        /// local-disk step that reads from it is reached only for live collections.
        /// </summary>
        private readonly Packager _packager;
        /// <summary>
        /// Set only by the saved-bundle constructor.
        /// </summary>
        private readonly string _bundlePath;
        // uploadState indicates in which state the manager is
        private uploadState _state;
        private readonly PackageContext _context;
        private readonly ICmdletCallback _callback;

        private enum UploadSource
        {
            liveCollect,
            savedBundle
        }

        /// <summary>
        /// Declared in fallback order; each step method moves the state on to the next member, and
        /// complete ends the live-collection loop.
        /// </summary>
        private enum uploadState
        {
            uploadToCis,
            uploadToNetworkShare,
            writeToLocalDisk,
            complete
        }

        public PackageManager(Packager packager, PackageContext context, ICmdletCallback callback)
        {
            _uploadSource = UploadSource.liveCollect;
            _packager = packager;
            _context = context;
            // start with upload to CIS
            _state = uploadState.uploadToCis;
            _callback = callback;
        }

        public PackageManager(string bundlePath, PackageContext context, ICmdletCallback callback)
        {
            _uploadSource = UploadSource.savedBundle;
            _bundlePath = bundlePath;
            _context = context;
            // start with upload to CIS
            _state = uploadState.uploadToCis;
            _callback = callback;
        }

        /// <summary>
        /// This is an async function, and the manager might move to another state in the future
        /// if only state is uploadToCis and the upload is not yet finished, it will keep in this state
        /// </summary>
        private async Task UploadToCis(string uploadToken)
        {
            var client = new CisClient(_callback);
            // Both catch blocks log the message and move the state to uploadToNetworkShare before
            // throwing, so the caller's next loop pass takes the fallback; the original exception
            // is kept as the inner exception of an InvalidOperationException, the one type
            // DoUpload catches.
            try
            {
                string correlationID = "";
                if (_uploadSource == UploadSource.liveCollect)
                {
                    correlationID = await client.DoUploadAsync(_packager, uploadToken, _context);
                }
                else // savedBundle
                {
                    correlationID = await client.DoUploadAsync(_bundlePath, uploadToken, _context);
                }
                // A null context, or any collect type other than Ceip, raises the general uploaded
                // event.
                if (_context != null && _context.CollectType == CollectTypeEnum.Ceip)
                {
                    EventLogger.RaiseCeipPackageUploadedToCis(correlationID);
                }
                else
                {
                    EventLogger.RaisePackageUploadedToCis(correlationID);
                }
            }
            catch (HttpRequestException exception)
            {
                var errMsg = string.Format(Strings.UploadToCISException, exception.Message);
                EventLogger.RaiseUploadToCISException(exception.Message);

                _state = uploadState.uploadToNetworkShare;
                throw new InvalidOperationException(errMsg, exception);
            }
            catch (Exception exception)
            {
                var errMsg = string.Format(Strings.UploadToCISException, exception.Message);
                EventLogger.RaiseUploadToCISException(exception.Message);

                _state = uploadState.uploadToNetworkShare;
                throw new InvalidOperationException(errMsg, exception);
            }

            // Reached only when the upload returned without throwing.
            _state = uploadState.complete;
        }

        private void UploadToNetworkShare()
        {
            // Performs no transfer; it only moves on to the local-disk step.
            _state = uploadState.writeToLocalDisk;
        }

        private void WriteToLocalDisk()
        {
            // hh is the 12-hour clock and tt the current culture's AM/PM designator, so the same
            // moment can give different file names on different locales.
            var fileName = string.Format(CultureInfo.CurrentCulture, "Pkg-{0:yyyy-MM-dd_hh-mm-ss-tt}.zip",
                DateTime.Now);
            var path = Path.Combine(Path.GetTempPath(), Strings.ObrotroTelemetryService);
            // CreateDirectory does nothing when the folder already exists, so repeated runs reuse
            // it.
            Directory.CreateDirectory(path);
            path = Path.Combine(path, fileName);

            // Write failures are only logged; the state becomes complete regardless, so the live
            // loop in DoUpload ends even when nothing was saved.
            try
            {
                WriteToFile(path);
            }
            catch (Exception exception)
            {
                EventLogger.RaiseWriteToLocalDiskException(exception.Message);
            }

            _state = uploadState.complete;
        }

        public void WriteToFile(string path)
        {
            // FileMode.Create overwrites an existing file at path. Known file-system failures are
            // rethrown as the same type with a resource-formatted message, and anything else,
            // including Packager.Upload's error when CollectData has not run, becomes an
            // InvalidOperationException carrying the original.
            try
            {
                using (var output = new FileStream(path, FileMode.Create))
                {
                    _packager.Upload(output);
                    EventLogger.RaisePackageWrittenTo(path);
                }
            }
            catch (UnauthorizedAccessException e)
            {
                throw new UnauthorizedAccessException(string.Format(Strings.UnauthorizedAccessException, e.Message));
            }
            catch (System.Security.SecurityException e)
            {
                throw new System.Security.SecurityException(string.Format(Strings.SecurityException, e.Message));
            }
            catch (DirectoryNotFoundException e)
            {
                throw new DirectoryNotFoundException(string.Format(Strings.DirectoryNotFoundException, e.Message));
            }
            catch (IOException e)
            {
                throw new IOException(string.Format(Strings.IOException, e.Message));
            }
            catch (Exception e)
            {
                throw new InvalidOperationException(e.Message, e);
            }
        }

        /// <summary>
        /// Trace for a live collection whose CIS upload fails: uploadToCis, then
        /// uploadToNetworkShare, then writeToLocalDisk, then complete, in four passes, after which
        /// the stored CIS exception is thrown.
        /// </summary>
        public async Task DoUpload(string uploadToken, string path)
        {
            Exception exception = null;
            int retryCount = 0;
            // For a live collection the loop condition reduces to state not being complete; for a
            // saved bundle it reduces to state being uploadToCis, so one pass ends it.
            do
            {
                switch (_state)
                {
                    case uploadState.uploadToCis:
                        //must not catch infinitely, it will block the application
                        try
                        {
                            await UploadToCis(uploadToken);
                        }
                        catch (InvalidOperationException e)
                        {
                            // Kept rather than thrown so the fallback steps still run before the
                            // caller sees it.
                            exception = e;
                        }
                        retryCount++;
                        break;

                    case uploadState.uploadToNetworkShare:
                        UploadToNetworkShare();
                        break;

                    case uploadState.writeToLocalDisk:
                        WriteToLocalDisk();
                        break;

                    case uploadState.complete:
                        break;
                }
            } while ((_state != uploadState.complete || _uploadSource != UploadSource.liveCollect)
                    && (_uploadSource != UploadSource.savedBundle || _state == uploadState.uploadToCis));

            // Null only when CIS succeeded; otherwise the CIS failure surfaces even if the local
            // copy was written.
            if (exception != null)
            {
                throw exception;
            }
        }
    }
}
