/*
 * Runs an ETW capture whose event handler writes trace records to CSV files through the shared
 * CsvProvider, and handles the files that provider closes. On each ArchiveFile event the closed
 * file is renamed, with an error-count tag when errors were counted. With compression on, a
 * background archiver thread zips every ".archiving" file, and each new zip wakes an upload thread
 * that sends zips to Azure Blob Storage and renames them ".U.zip". Flush and Rotate install a
 * locking wrapper handler so no record is written while the live file is copied or moved. OnStart
 * must run before the other members.
 */
using Azure;
using Azure.Storage.Blobs;
using Obrotro.Diagnostics.Tracing;
using Obrotro.Xaxd.CdfCapture.Service.CaptureSessions.Utils;
using Obrotro.Xaxd.CdfCapture.Service.Interfaces;
using Obrotro.Xaxd.Utils.Windows;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Win32;

namespace Obrotro.Xaxd.CdfCapture.Service.CaptureSessions
{
    /// <summary>
    /// Session state is kept in the fields declared at the end of the class. The archiver and
    /// upload threads read _csvProvider, _errorCount and _etwTraceEventHandler while the calling
    /// thread may replace or null them. Each thread field also serves as that thread's stop flag,
    /// because its loop runs only while the field is non-null.
    /// </summary>
    public sealed class CsvSession : ICaptureSession
    {
        /// <summary>
        /// All four capabilities follow _etwCapture. They turn false whenever the capture is
        /// disposed, for example while ApplyConfig rebuilds it or after StopCapture, and turn true
        /// again once ConfigEtwCapture succeeds.
        /// </summary>
        public bool CanFlush => _etwCapture != null;
        public bool CanRotate => _etwCapture != null;
        public bool CanApplyConfig => _etwCapture != null;
        public bool CanStop => _etwCapture != null;

        /// <summary>
        /// Only traceModule is checked here. cdfCaptureService is used later for the site id and
        /// the current service command.
        /// </summary>
        public CsvSession(ICdfCaptureService cdfCaptureService, TraceModule traceModule)
        {
            _cdfCaptureService = cdfCaptureService;
            _traceModule = traceModule ?? throw new ArgumentNullException(nameof(traceModule));
        }

        /// <summary>
        /// Sets up the session in a fixed order. Settings are read and the CSV provider is prepared
        /// before the caller's action runs, and the ArchiveFile handler is attached after it. The
        /// ETW capture starts only once the archiver and, on the cloud site, the data store reader
        /// exist. Failures in the Splunk registry steps are logged and do not stop startup; any
        /// other exception leaves this method.
        /// </summary>
        public void OnStart(Action action)
        {
            try
            {
                // Deleting the stored refresh count makes UpdateSplunkStatus count from 0 again
                // for this run.
                RemoveSplunkStatus();
            }
            catch (Exception e)
            {
                try
                {
                    _traceModule.TraceError($"{nameof(CsvSession)}.{nameof(OnStart)} - Error: {{0}}", e);
                }
                catch
                {
                }
            }

            // A missing or unparsable setting makes TryParse write default(CompressionLevel),
            // which is Optimal. Compression therefore stays on unless the setting names
            // NoCompression; the parse ignores case.
            Enum.TryParse(ConfigurationManager.AppSettings["TraceProvider.Csv.CompressionLevel"], true, out _compressionLevel);
            _traceModule.TraceInformation($"{nameof(CsvSession)}.{nameof(OnStart)} - TraceProvider.Csv.CompressionLevel = {{0}}", _compressionLevel);

            // The process-wide CSV trace provider must be a CsvProvider; any other type makes this
            // cast throw InvalidCastException.
            _csvProvider = (CsvProvider) Tracing.Log.Csv.TraceProvider;
            _traceModule.TraceInformation($"{nameof(CsvSession)}.{nameof(OnStart)} - Csv BaseFileName = \"{{0}}\"", _csvProvider.BaseFilePathName);

            // Runs after the compression level is known, because that level decides the archive
            // extension and the size estimate used.
            CheckAvailableFreeSpace();

            // Recovers an error count already carried in the provider's current file name, so
            // counting continues from it. This runs whether or not filename decoration is enabled.
            TryParseErrorCount();

            // A missing or unparsable value leaves filename decoration off.
            if (!bool.TryParse(ConfigurationManager.AppSettings["TraceProvider.Csv.DecorateFilenamesWithErrorCount"], out _decorateFilenamesWithErrorCount))
                _decorateFilenamesWithErrorCount = false;
            _traceModule.TraceInformation($"{nameof(CsvSession)}.{nameof(OnStart)} - DecorateFilenamesWithErrorCount = {{0}}", _decorateFilenamesWithErrorCount);

            if (!bool.TryParse(ConfigurationManager.AppSettings["CsvSession.UploadToStorageAccount"], out _uploadtostorageaccount))
                _uploadtostorageaccount = false;
            _traceModule.TraceInformation($"{nameof(CsvSession)}.{nameof(OnStart)} - UploadToStorageAccount = {{0}}", _uploadtostorageaccount);

            // The caller's action runs before any ArchiveFile handler is attached and before the
            // ETW capture starts.
            action();

            // Only one of the two handlers is attached. With compression,
            // ArchiveFileWithCompression renames the closed file to ".archiving", and the archiver
            // thread started next turns it into a zip.
            if (_compressionLevel == CompressionLevel.NoCompression)
            {
                _csvProvider.ArchiveFile += ArchiveFile;
            }
            else
            {
                _csvProvider.ArchiveFile += ArchiveFileWithCompression;
                StartArchiverThread();
            }

            // The data store reader must exist before ConfigEtwCapture, which reads its
            // GrafanaLokiForwarding flag when building the handler.
            if (_cdfCaptureService.SiteId == SiteIds.ObrotroCloud)
            {
                _dataStoreReader = DataStoreReader.Start(this, _traceModule);
                // A change of the forwarding flag rebuilds the capture with force set, so the
                // equal-revision shortcut in ApplyConfig does not skip the rebuild.
                _dataStoreReader.GrafanaLokiForwardingChanged = (bool ft) => { ApplyConfig(true); };
            }

            ConfigEtwCapture();
            // Blocks until tracing is running, but only when the capture includes the
            // CdfCaptureService module.
            if (_etwCapture.HasModuleName("CdfCaptureService"))
            {
                Tracing.Log.WaitForCaptureToStart();
            }

            if (_cdfCaptureService.SiteId == SiteIds.ObrotroCloud)
            {
                // On the cloud site the upload thread starts only when UploadToStorageAccount is
                // true, and its SAS token then comes from the registry.
                if (_uploadtostorageaccount)
                {
                    StartAzureStorageUploadThread();
                }

                try
                {
                    // If the value is absent, GetValue returns its third argument, which is not a
                    // long, so the cached revision keeps its current value (0 after construction).
                    // A missing key returns null, with the same effect.
                    object o = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\XaXdCloudProxy", "SplunkConfigRevision", RegistryValueKind.QWord);
                    if (o is long l)
                    {
                        _splunkConfigRevision = l;
                        _traceModule.TraceVerbose($"{nameof(CsvSession)}.{nameof(OnStart)} - Splunk config revision from registry is: {{0}}", _splunkConfigRevision);
                    }

                    // Records in the volatile Splunk key that the configuration has been applied.
                    // It returns early without writing if Splunk is not initialized.
                    UpdateSplunkStatus();
                }
                catch (Exception e)
                {
                    try
                    {
                        _traceModule.TraceError($"{nameof(CsvSession)}.{nameof(OnStart)} - Error: {{0}}", e);
                    }
                    catch
                    {
                    }
                }
            }
            else if (!string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings["CsvSession.StorageAccountToken"]))
            {
                // Outside the cloud site, a non-blank StorageAccountToken in the .config file is
                // enough to start uploading.
                StartAzureStorageUploadThread();
            }
        }

        /// <summary>
        /// Builds a new EtwTraceEventhandler and starts a new EtwCapture from the trace provider
        /// configuration read now, so each call picks up current settings. traceNumber seeds the
        /// handler's record numbering: 1 at start, and the value taken from the old handler when
        /// ApplyConfig rebuilds. Grafana Loki forwarding is enabled only when a data store reader
        /// exists and reports it. Docker ETW stays off unless the config sets it.
        /// </summary>
        private void ConfigEtwCapture(long traceNumber = 1)
        {
            using (_traceModule.TraceEntryExit($"{nameof(CsvSession)}.{nameof(ConfigEtwCapture)}"))
            {
                TraceProvidersInfo traceProvidersInfo = new TraceProvidersInfo(_traceModule);
                _etwTraceEventHandler = new EtwTraceEventhandler(_cdfCaptureService, _traceModule, _csvProvider,
                                                                 traceProvidersInfo.CdfCaptureConfig, traceProvidersInfo.SplunkFiltersByName,
                                                                 traceProvidersInfo.SplunkEventFiltersByName, _dataStoreReader != null && _dataStoreReader.GrafanaLokiForwarding, traceNumber);
                _etwCapture = EtwCapture.Start(_etwTraceEventHandler, _traceModule, traceProvidersInfo.TraceProviderInfosByName, traceProvidersInfo.CdfCaptureConfig.DockerEtwEnabled.GetValueOrDefault());
            }
        }

        /// <summary>
        /// With compression on, archives get a ".zip" extension, and the free-space check assumes
        /// each archive averages DefaultZipArchiveFileAverageSize bytes. Without compression the
        /// average passed is 0.
        /// </summary>
        private void CheckAvailableFreeSpace()
        {
            long averageFilesize;
            if (_compressionLevel != CompressionLevel.NoCompression)
            {
                _csvProvider.ArchiveExtension = ".zip";
                averageFilesize = DefaultZipArchiveFileAverageSize;
            }
            else
            {
                averageFilesize = 0;
            }
            // CheckAvailableFreeSpace returns true when it lowered the provider's TrailCount, and
            // the new value is then logged as a warning.
            if (_csvProvider.CheckAvailableFreeSpace(averageFilesize: averageFilesize, freeSpaceThresholdForZeroTrailCount: 0))
                _traceModule.TraceWarning($"{nameof(CsvSession)}.{nameof(OnStart)} - Lowered _csvProvider.TrailCount to: {{0}}", _csvProvider.TrailCount);
        }

        /// <summary>
        /// Counts only class E records, and only when filename decoration is enabled. The count is
        /// cleared each time a file with errors is archived.
        /// </summary>
        public void CountErrors(ICdfTraceRecord cdfTraceRecord)
        {
            if (_decorateFilenamesWithErrorCount && cdfTraceRecord.Class == CdfClass.E)
                _errorCount++;
        }

        /// <summary>
        /// Makes the data captured so far available on disk without ending the live file. ETW
        /// buffers and Splunk are flushed and any earlier flush copy is deleted. Then, with event
        /// delivery held, the live file is copied to a ".!---FLUSH---!" name or zipped. Returns
        /// only after that copy can be opened exclusively.
        /// </summary>
        public void Flush()
        {
            // Like Rotate, this needs a running capture; CanFlush reports whether one exists.
            _etwCapture.Flush();

            Thread.Sleep(250);
            _etwTraceEventHandler.FlushSplunk();

            // Only one flush copy is kept. Copies from an earlier Flush, zipped or not, are
            // removed before the new one is written.
            DeleteFlushFile();
            string archivingFilePathName = null;
            IEtwTraceEventHandler traceEventHandlerBeforeFlush = _etwCapture.TraceEventHandler;
            try
            {
                // The wrapper handles every delivered event under its own lock. Holding that lock
                // below pauses event delivery while the live file is copied.
                _etwCapture.TraceEventHandler = new RecordHandlerWithLock(traceEventHandlerBeforeFlush);
                // This is the wrapper just installed, so this lock is the same one
                // OnHandleTraceEvent takes.
                lock (_etwCapture.TraceEventHandler)
                {
                    if (_compressionLevel == CompressionLevel.NoCompression)
                    {
                        // The callback only copies the live file and leaves it in place as the
                        // current file. It records the copy's path for the wait below.
                        _csvProvider.CloseAndReopen(() =>
                                                    {
                                                        archivingFilePathName = FlushCloseAndReopenAction();
                                                        return true;
                                                    });
                    }
                    else
                    {
                        _csvProvider.CloseAndReopen(() =>
                                                    {
                                                        archivingFilePathName = FlushCloseAndReopenActionWithCompression();
                                                        return true;
                                                    });
                    }
                }
            }
            finally
            {
                // Restored in finally, so a failing copy or zip does not leave every later event
                // going through the lock.
                _etwCapture.TraceEventHandler = traceEventHandlerBeforeFlush;
            }

            // Null means the zip could not be made, so there is nothing to wait for. The extension
            // change keeps the copy's own name when uncompressed and points at the zip otherwise.
            if (archivingFilePathName != null)
            {
                WaitForFileToBeUnlocked(
                    _compressionLevel == CompressionLevel.NoCompression ? Path.ChangeExtension(archivingFilePathName, _csvProvider.FileExtension) : Path.ChangeExtension(archivingFilePathName, ".zip"));
            }
        }

        /// <summary>
        /// Deletes every earlier flush copy of this trace file, whatever its extension, in the
        /// provider's folder only. A file that cannot be deleted is skipped silently.
        /// </summary>
        private void DeleteFlushFile()
        {
            foreach (string pathName in Directory.EnumerateFiles(_csvProvider.FolderPath, _csvProvider.BaseFileNameWithoutExtension + ".????-??-??.??.??.*.!---FLUSH---!.*", SearchOption.TopDirectoryOnly))
            {
                try
                {
                    File.Delete(pathName);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Copies the live file next to itself under a flush name, overwriting any earlier copy.
        /// With FileExtension ".csv", "Log.csv" becomes "Log.!---FLUSH---!.csv". With 3 errors
        /// counted it becomes "Log.(Errors=3).!---FLUSH---!.csv".
        /// </summary>
        private string FlushCloseAndReopenAction()
        {
            string filePathName = _csvProvider.FilePathName;
            string destinationFilePathName = Path.ChangeExtension(_errorCount == 0 ? filePathName : GetFilePathNameWithErrorCount(), $".!---FLUSH---!{_csvProvider.FileExtension}");
            File.Copy(filePathName, destinationFilePathName, true);
            return destinationFilePathName;
        }

        private string FlushCloseAndReopenActionWithCompression()
        {
            string filePathName = _csvProvider.FilePathName;
            string destinationFilePathName = Path.ChangeExtension(_errorCount == 0 ? filePathName : GetFilePathNameWithErrorCount(), $".!---FLUSH---!{_csvProvider.FileExtension}");
            // Example: "Log.!---FLUSH---!.csv" gives the zip "Log.!---FLUSH---!.zip", whose single
            // entry is named "Log.!---FLUSH---!.csv".
            string zipFilePathName = Path.ChangeExtension(destinationFilePathName, ".zip");
            // The zip entry is named after the uncompressed flush name, so unzipping gives back
            // the ".!---FLUSH---!" file.
            // Null when the zip could not be made, so Flush does not wait for it.
            return CreateZipFile(filePathName, zipFilePathName, Path.GetFileName(destinationFilePathName)) ? zipFilePathName : null;
        }

        /// <summary>
        /// Ends the live file and starts a new one. It runs the same flushes and flush-copy cleanup
        /// as Flush, then moves the live file to a "!---ROTATE---!" name while event delivery is
        /// held by the locking wrapper. Without compression the file goes straight to its final
        /// extension; with compression it goes to ".archiving" for the archiver to zip. The method
        /// then waits until the resulting file or zip can be opened exclusively.
        /// </summary>
        public void Rotate()
        {
            _etwCapture.Flush();

            Thread.Sleep(250);
            _etwTraceEventHandler.FlushSplunk();

            DeleteFlushFile();
            string archivingFilePathName = null;
            IEtwTraceEventHandler etwTraceEventHandlerBeforeFlush = _etwCapture.TraceEventHandler;
            try
            {
                _etwCapture.TraceEventHandler = new RecordHandlerWithLock(etwTraceEventHandlerBeforeFlush);
                lock (_etwCapture.TraceEventHandler)
                {
                    // ApplyConfig passes FlushSortingHandler's result on as the starting trace
                    // number, and numbering starts at 1. So only a value above 1 means records
                    // were numbered. Otherwise nothing is moved and archivingFilePathName stays
                    // null.
                    if (_etwTraceEventHandler.FlushSortingHandler() > 1)
                    {
                        string rotateArchiving;
                        string rotateArchivingFormat;
                        // The format puts a three-digit counter before the rotate marker. It is
                        // used only when the plain rotate name is already taken.
                        if (_compressionLevel == CompressionLevel.NoCompression)
                        {
                            rotateArchiving = $"!---ROTATE---!{_csvProvider.FileExtension}";
                            rotateArchivingFormat = "{0}{1:000}." + rotateArchiving;
                        }
                        else
                        {
                            rotateArchiving = "!---ROTATE---!.archiving";
                            rotateArchivingFormat = "{0}{1:000}." + rotateArchiving;
                        }

                        _csvProvider.CloseAndReopen(() =>
                                                    {
                                                        archivingFilePathName = RotateCloseAndReopenAction(rotateArchiving, rotateArchivingFormat);
                                                        // Returning false here, unlike the true returned in
                                                        // Flush, makes CloseAndReopen open a new file and raise
                                                        // ArchiveFile, which wakes the archiver for the moved file.
                                                        return false;
                                                    });
                    }
                }
            }
            finally
            {
                _etwCapture.TraceEventHandler = etwTraceEventHandlerBeforeFlush;
            }

            // Without compression this waits for the moved file itself. With compression it waits
            // for the zip the archiver thread makes from the ".archiving" file, so Rotate does not
            // return until that zip exists and is closed.
            if (archivingFilePathName != null)
            {
                WaitForFileToBeUnlocked(
                    _compressionLevel == CompressionLevel.NoCompression ? Path.ChangeExtension(archivingFilePathName, _csvProvider.FileExtension) : Path.ChangeExtension(archivingFilePathName, ".zip"));
            }
        }

        /// <summary>
        /// Polls once a second, starting with a sleep, until the file can be opened for reading
        /// with no sharing. Any failure, including the file not existing yet, is swallowed and
        /// retried. There is no timeout, so the call returns only once the open succeeds.
        /// </summary>
        private static void WaitForFileToBeUnlocked(string filePathName)
        {
            while (true)
            {
                try
                {
                    Thread.Sleep(1000);
                    using (new FileStream(filePathName, FileMode.Open, FileAccess.Read, FileShare.None, 0xff, FileOptions.SequentialScan | FileOptions.WriteThrough))
                        break;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Moves the live file to basePathName plus rotateArchiving, trying numbered names on
        /// collision, and returns the name used. ChangeExtension with "" keeps the trailing dot, so
        /// with ".csv" the file "Log.csv" becomes "Log.!---ROTATE---!.csv". If that name exists,
        /// the next try is "Log.001.!---ROTATE---!.csv", then 002, and so on. An error-count tag,
        /// when errors were counted, stays in the name.
        /// </summary>
        private string RotateCloseAndReopenAction(string rotateArchiving, string rotateArchivingFormat)
        {
            string filePathName = _csvProvider.FilePathName;
            string basePathName = Path.ChangeExtension(_errorCount == 0 ? filePathName : GetFilePathNameWithErrorCount(), "");
            string archivingFilePathName = basePathName + rotateArchiving;
            for (int i = 1;; ++i)
            {
                try
                {
                    File.Move(filePathName, archivingFilePathName);
                    break;
                }
                catch (IOException e)
                {
                    // Only IOExceptions carrying this one HResult lead to trying another name.
                    // Every other failure, including FileNotFoundException, goes to the caller.
                    if (e.HResult != -2147024713)
                        throw;
                }

                archivingFilePathName = string.Format(CultureInfo.InvariantCulture, rotateArchivingFormat, basePathName, i);
            }

            return archivingFilePathName;
        }

        /// <summary>
        /// Rebuilds the ETW capture and its handler so new trace provider settings take effect. On
        /// the cloud site the rebuild is skipped when the registry revision equals the cached one,
        /// unless force is set; on other sites it always runs. Each stage has its own try, so a
        /// failure is logged and the next stage still runs. The old handler's record numbering
        /// carries into the new one.
        /// </summary>
        public void ApplyConfig(bool force)
        {
            long registryConfigRevision = 0;

            if (_cdfCaptureService.SiteId == SiteIds.ObrotroCloud)
            {
                // A missing value leaves registryConfigRevision at 0, which is then compared and
                // cached like any other revision.
                object o = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\XaXdCloudProxy", "SplunkConfigRevision", RegistryValueKind.QWord);
                if (o is long l)
                    registryConfigRevision = l;

                if (_splunkConfigRevision == registryConfigRevision)
                {
                    _traceModule.TraceVerbose($"{nameof(CsvSession)}.{nameof(ApplyConfig)} - Nothing to do because cached Splunk config revision: {{0}} is the same as registry config revision", _splunkConfigRevision);
                    if (!force)
                        return;
                }
                else
                {
                    _traceModule.TraceVerbose($"{nameof(CsvSession)}.{nameof(ApplyConfig)} - Re-initializing Splunk because cached config revision: {{0}} is different than registry value: {{1}}", _splunkConfigRevision, registryConfigRevision);
                }
            }

            try
            {
                // The capture is disposed before its handler. The handler is read for its trace
                // number just before it is disposed.
                DisposeEtwCapture();
            }
            catch (Exception e)
            {
                try
                {
                    _traceModule.TraceError($"{nameof(CsvSession)}.{nameof(ApplyConfig)} - Error: {{0}}", e);
                }
                catch
                {
                }
            }

            // The new handler numbers on from the records already in the live file.
            long traceNumber = 1;
            try
            {
                // With no current handler, numbering restarts at 1.
                traceNumber = _etwTraceEventHandler?.FlushSortingHandler() ?? 1;
                DisposeEtwTraceEventHandler();
            }
            catch (Exception e)
            {
                try
                {
                    _traceModule.TraceError($"{nameof(CsvSession)}.{nameof(ApplyConfig)} - Error: {{0}}", e);
                }
                catch
                {
                }
            }

            try
            {
                // If this fails, _etwCapture stays null and the Can* properties report false until
                // a later ApplyConfig succeeds.
                ConfigEtwCapture(traceNumber);
            }
            catch (Exception e)
            {
                try
                {
                    _traceModule.TraceError($"{nameof(CsvSession)}.{nameof(ApplyConfig)} - Error: {{0}}", e);
                }
                catch
                {
                }
            }

            try
            {
                if (_etwCapture.HasModuleName("CdfCaptureService"))
                {
                    Tracing.Log.WaitForCaptureToStart();
                }
            }
            catch (Exception e)
            {
                try
                {
                    _traceModule.TraceError($"{nameof(CsvSession)}.{nameof(ApplyConfig)} - Error: {{0}}", e);
                }
                catch
                {
                }
            }

            if (_cdfCaptureService.SiteId == SiteIds.ObrotroCloud)
            {
                // The new revision is cached even if a stage above failed, so a later call without
                // force does not retry that revision.
                _splunkConfigRevision = registryConfigRevision;

                try
                {
                    // Bumps the refresh counter in the volatile registry key after every rebuild
                    // on the cloud site.
                    UpdateSplunkStatus();
                }
                catch (Exception e)
                {
                    try
                    {
                        _traceModule.TraceError($"{nameof(CsvSession)}.{nameof(ApplyConfig)} - Error: {{0}}", e);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Full shutdown under _lock. The data store reader is released first. StopCapture then
        /// finishes the last file and stops the threads, waiting up to five minutes on each join
        /// instead of the ten-second default.
        /// </summary>
        public void Stop()
        {
            lock (_lock)
            {
                try
                {
                    TimeSpan timeout = TimeSpan.FromMinutes(5);
                    // Exchange takes the reader out of the field before disposing it, so it is
                    // disposed at most once even if Stop runs again.
                    Interlocked.Exchange(ref _dataStoreReader, null)?.Dispose();
                    StopCapture(timeout);
                    StopAzureStorageUploadThread(timeout);
                }
                catch (Exception e)
                {
                    try
                    {
                        _traceModule.TraceError($"{nameof(CsvSession)}.{nameof(Stop)} - Error: {{0}}", e);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Returns -2 when Splunk is not initialized and -1 when the key cannot be created;
        /// otherwise it writes and returns the new refresh count. A newly created key is volatile,
        /// so Windows drops it at restart. No value, or one not read back as int, gives 0; a
        /// negative value gives 1; any other n gives n+1. After RemoveSplunkStatus the calls
        /// therefore yield 0, 1, 2, and so on.
        /// </summary>
        private int UpdateSplunkStatus()
        {
            if (!_etwTraceEventHandler.IsSplunkInitialized)
                return -2;
            using (RegistryKey subKey = Registry.LocalMachine.CreateSubKey(CdfCaptureServiceSplunkReg, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryOptions.Volatile))
            {
                if (subKey == null)
                    return -1;
                int refreshCount;
                object o = subKey.GetValue(ConfigRefreshCountName);
                if (o is int iConfigRefreshCount)
                {
                    if (iConfigRefreshCount >= 0)
                        refreshCount = iConfigRefreshCount + 1;
                    else
                        refreshCount = 1;
                }
                else
                {
                    refreshCount = 0;
                }

                subKey.SetValue(ConfigRefreshCountName, refreshCount, RegistryValueKind.DWord);
                return refreshCount;
            }
        }

        /// <summary>
        /// Deletes only the refresh count value, not the key. Returns false when the key does not
        /// exist, and does not throw when the value is absent.
        /// </summary>
        private static bool RemoveSplunkStatus()
        {
            using (RegistryKey subKey = Registry.LocalMachine.OpenSubKey(CdfCaptureServiceSplunkReg, RegistryKeyPermissionCheck.ReadWriteSubTree))
            {
                if (subKey == null)
                    return false;

                subKey.DeleteValue(ConfigRefreshCountName, false);
                return true;
            }
        }

        /// <summary>
        /// Attached when compression is off. When errors were counted, it renames the file at the
        /// provider's FilePathName to carry the error count, except during shutdown. The count is
        /// then reset so the next file starts at zero. A file already gone is ignored; any other
        /// error is logged.
        /// </summary>
        private void ArchiveFile(object sender, EventArgs e)
        {
            using (_traceModule.TraceEntryExit($"{nameof(CsvSession)}.{nameof(ArchiveFile)} - FilePathName=\"{{0}}\"", _csvProvider.FilePathName))
            {
                try
                {
                    if (_errorCount > 0)
                    {
                        try
                        {
                            if (_cdfCaptureService.ServiceCommand != ServiceCommands.CkShutdown)
                            {
                                File.Move(_csvProvider.FilePathName, GetFilePathNameWithErrorCount());
                            }
                        }
                        catch (FileNotFoundException)
                        {
                        }
                        finally
                        {
                            _errorCount = 0;
                        }
                    }
                }
                catch (Exception f)
                {
                    try
                    {
                        _traceModule.TraceError($"{nameof(CsvSession)}.{nameof(ArchiveFile)} - Error: {{0}}", f);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Attached when compression is on. Renames the file at the provider's FilePathName to an
        /// ".archiving" name, tagged when errors were counted, and wakes the archiver thread.
        /// During shutdown the rename is skipped, but the count is still reset and the archiver
        /// still woken.
        /// </summary>
        private void ArchiveFileWithCompression(object sender, EventArgs e)
        {
            try
            {
                string filePathName = _csvProvider.FilePathName;
                // With ".csv", "Log.csv" becomes "Log.archiving", or "Log.(Errors=2).archiving"
                // when two errors were counted.
                string archivingFilePathName = Path.ChangeExtension(_errorCount == 0 ? filePathName : GetFilePathNameWithErrorCount(), ".archiving");
                try
                {
                    if (_cdfCaptureService.ServiceCommand != ServiceCommands.CkShutdown)
                    {
                        File.Move(filePathName, archivingFilePathName);
                    }
                }
                catch (FileNotFoundException)
                {
                }
                finally
                {
                    _errorCount = 0;
                    _archiverEvent.Set();
                }
            }
            catch (Exception ex)
            {
                try
                {
                    _traceModule.TraceError($"{nameof(CsvSession)}.{nameof(ArchiveFileWithCompression)} - Error: {{0}}", ex);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Background loop started by StartArchiverThread. Each wake-up zips every ".archiving"
        /// file of this trace in the folder and deletes each source once its zip is written. The
        /// loop repeats until StopArchiverThread clears _archiverThread. A last pass then zips any
        /// remaining files with the provider's extension other than the live file.
        /// </summary>
        private void ArchiverThread()
        {
            using (_traceModule.TraceEntryExit($"{nameof(CsvSession)}.{nameof(ArchiverThread)}"))
            {
                try
                {
                    do
                    {
                        // The event is auto-reset, so several signals before this wait collapse
                        // into one pass, and that pass still enumerates every pending file.
                        _archiverEvent.WaitOne();

                        foreach (string filePathName in Directory.EnumerateFiles(_csvProvider.FolderPath, _csvProvider.BaseFileNameWithoutExtension + ".????-??-??.??.??.*.archiving", SearchOption.TopDirectoryOnly))
                        {
                            // The one-second pauses before zipping and before deleting apply only
                            // while the thread is running. Once _archiverThread is cleared for
                            // shutdown, they are skipped.
                            if (_archiverThread != null)
                                Thread.Sleep(1000);

                            _traceModule.TraceInformation($"{nameof(CsvSession)}.{nameof(ArchiverThread)} - Zip: \"{{0}}\"...", filePathName);
                            using (_traceModule.TracePerformance($"{nameof(CsvSession)}.{nameof(ArchiverThread)} - \"{{0}}\" Took: {{{{Elapsed}}}}", filePathName))
                            {
                                string zipFilePathName = Path.ChangeExtension(filePathName, ".zip");
                                // Example with ".csv": "Log.(Errors=2).archiving" becomes
                                // "Log.(Errors=2).zip" with one entry, "Log.(Errors=2).csv".
                                string entryName = Path.GetFileNameWithoutExtension(filePathName) + _csvProvider.FileExtension;
                                // A file that could not be zipped is kept for the next pass.
                                if (!CreateZipFile(filePathName, zipFilePathName, entryName))
                                    continue;

                                if (_archiverThread != null)
                                    Thread.Sleep(1000);

                                try
                                {
                                    _traceModule.TraceInformation($"{nameof(CsvSession)}.{nameof(ArchiverThread)} - Delete: \"{{0}}\"...", filePathName);
                                    File.Delete(filePathName);
                                }
                                catch (Exception e)
                                {
                                    try
                                    {
                                        _traceModule.TraceError($"{nameof(CsvSession)}.{nameof(ArchiverThread)} - Error: {{0}}", e);
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                        }
                    }
                    while (_archiverThread != null);

                    // Runs once, after the stop request. Files still carrying the plain extension,
                    // such as those left unrenamed during shutdown, are zipped the same way. The
                    // live file is excluded by comparing against the provider's FilePathName.
                    foreach (string filePathName in Directory.EnumerateFiles(_csvProvider.FolderPath, _csvProvider.BaseFileNameWithoutExtension + ".????-??-??.??.??.*" + _csvProvider.FileExtension, SearchOption.TopDirectoryOnly))
                    {
                        if (filePathName != _csvProvider.FilePathName)
                        {
                            _traceModule.TraceInformation($"{nameof(CsvSession)}.{nameof(ArchiverThread)} - Zip: \"{{0}}\"...", filePathName);
                            using (_traceModule.TracePerformance($"{nameof(CsvSession)}.{nameof(ArchiverThread)} - \"{{0}}\" Took: {{{{Elapsed}}}}", filePathName))
                            {
                                string zipFilePathName = Path.ChangeExtension(filePathName, ".zip");
                                string entryName = Path.GetFileNameWithoutExtension(filePathName) + _csvProvider.FileExtension;
                                if (!CreateZipFile(filePathName, zipFilePathName, entryName))
                                    continue;
                                try
                                {
                                    _traceModule.TraceInformation($"{nameof(CsvSession)}.{nameof(ArchiverThread)} - Delete: \"{{0}}\"...", filePathName);
                                    File.Delete(filePathName);
                                }
                                catch (Exception e)
                                {
                                    try
                                    {
                                        _traceModule.TraceError($"{nameof(CsvSession)}.{nameof(ArchiverThread)} - Error: {{0}}", e);
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    try
                    {
                        _traceModule.TraceError($"{nameof(CsvSession)}.{nameof(ArchiverThread)} - Error: {{0}}", e);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// True when the zip was written; a failure is logged (or lowers the trail count on a full disk) and gives false.
        /// </summary>
        private bool CreateZipFile(string sourceFilePathName, string zipFilePathname, string entryName)
        {
            try
            {
                try
                {
                    // ZipFile.Open in Create mode fails if the file already exists, so a leftover
                    // zip from an earlier attempt is deleted first. A failed delete is ignored and
                    // then surfaces as a failure of the open.
                    File.Delete(zipFilePathname);
                }
                catch
                {
                }

                using (ZipArchive zipArchive = ZipFile.Open(zipFilePathname, ZipArchiveMode.Create))
                {
                    zipArchive.CreateEntryFromFile(sourceFilePathName, entryName, _compressionLevel);
                }
                // Each written zip wakes the upload thread, if one is running.
                SetAzureStorageUploadEvent();
                return true;
            }
            catch (Exception e)
            {
                bool handled = false;
                if (e is IOException ioe)
                {
                    // Only the low 16 bits of the HResult are compared; they hold the Win32 error
                    // code.
                    int code = ioe.HResult & 0xffff;
                    if (code == 112) // HResult = 0x80070070 - ERROR_DISK_FULL (0x70)
                    {
                        if (_csvProvider.CheckAvailableFreeSpace(averageFilesize: DefaultZipArchiveFileAverageSize, freeSpaceThresholdForZeroTrailCount: 0))
                            _traceModule.TraceWarning($"{nameof(CsvSession)}.{nameof(ArchiverThread)} - Lowered _csvProvider.TrailCount to: {{0}}",
                                                      _csvProvider.TrailCount);
                        handled = true;
                    }
                }

                if (!handled)
                {
                    try
                    {
                        _traceModule.TraceError($"{nameof(CsvSession)}.{nameof(ArchiverThread)} - Error: {{0}}", e);
                    }
                    catch
                    {
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// The event starts signalled, so the first pass runs at once and zips ".archiving" files
        /// left by an earlier run. The thread is a background thread, so it does not keep the
        /// process alive.
        /// </summary>
        private void StartArchiverThread()
        {
            _archiverEvent = new AutoResetEvent(true);
            _archiverThread = new Thread(ArchiverThread) {Name = nameof(ArchiverThread), IsBackground = true, Priority = ThreadPriority.Normal};
            _archiverThread.Start();
        }

        /// <summary>
        /// Stops the archiver and disposes its event. Does nothing if the archiver was never
        /// started or is already stopped. The default timeout is ten seconds.
        /// </summary>
        private void StopArchiverThread(TimeSpan timeout = default)
        {
            if (_archiverThread == null)
                return;

            try
            {
                if (timeout == default)
                    timeout = TimeSpan.FromSeconds(10);

                Thread t = _archiverThread;
                // The field is cleared before the event is set. The woken thread therefore sees
                // the stop request when it tests _archiverThread, finishes its current pass, and
                // then runs its final pass.
                _archiverThread = null;
                _archiverEvent.Set();
                t.Join(timeout);
            }
            catch (Exception e)
            {
                try
                {
                    _traceModule.TraceError($"{nameof(CsvSession)}.{nameof(StopArchiverThread)} - Error: {{0}}", e);
                }
                catch
                {
                }
            }

            try
            {
                // Exchange clears the field before disposing, so the event is disposed only once.
                Interlocked.Exchange(ref _archiverEvent, null)?.Dispose();
            }
            catch (Exception e)
            {
                try
                {
                    _traceModule.TraceError($"{nameof(CsvSession)}.{nameof(StopArchiverThread)} - Error: {{0}}", e);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Background loop that uploads zips to Azure Blob Storage. It waits for its event and gets
        /// a SAS credential if it has none. It then walks every zip of this trace in the log folder
        /// that is neither already uploaded (".U.zip") nor a flush copy, uploads it, and renames it
        /// with ".U". The credential is kept across passes and dropped on a 403 response. The loop
        /// runs while _azureStorageUploadThread is set.
        /// </summary>
        private void AzureStorageUploadThread()
        {

            using (_traceModule.TraceEntryExit($"{nameof(CsvSession)}.{nameof(AzureStorageUploadThread)}"))
            {
                string logFolderPath = _csvProvider.FolderPath;
                string logFileBaseName = _csvProvider.BaseFileNameWithoutExtension;

                string controlPlaneId = null;
                string tenantId = null;
                AzureSasCredential credentials = null; // created when we have the SAS Token

                while (_azureStorageUploadThread != null)
                {
                    try
                    {
                        // The event is set by every successful zip, by
                        // StopAzureStorageUploadThread, and once at start because it is created
                        // signalled.
                        _azureStorageUploadEvent.WaitOne();
                        // A failure to get a token ends the pass with continue, which goes back to
                        // waiting. The next attempt therefore comes with the next zip or stop
                        // signal.
                        if (credentials == null)
                        {
                            string sasToken = null;

                            if (_cdfCaptureService.SiteId == SiteIds.ObrotroCloud)
                            {
                                // ControlPlaneId and TenantId are cached once found. Each one
                                // still missing ends the pass until the next signal.
                                if (controlPlaneId == null)
                                {
                                    controlPlaneId = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\Config", "ControlPlaneId", null) as string;
                                    if (string.IsNullOrEmpty(controlPlaneId))
                                    {
                                        _traceModule.TraceVerbose($"{nameof(CsvSession)}.{nameof(AzureStorageUploadThread)} - ControlPlaneId not available");
                                        continue;
                                    }
                                }

                                if (tenantId == null)
                                {
                                    tenantId = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\Config", "TenantId", null) as string;

                                    if (string.IsNullOrEmpty(tenantId))
                                    {
                                        _traceModule.TraceVerbose($"{nameof(CsvSession)}.{nameof(AzureStorageUploadThread)} - TenantIdValue not available");
                                        continue;
                                    }
                                }

                                // The AzureConfig registry value is a DPAPI-protected byte array.
                                // If it is absent, or unprotecting or parsing fails, sasToken
                                // stays null and the pass ends below.
                                if (Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\XaXdCloudProxy", "AzureConfig", null) is byte[] protectedData)
                                {
                                    try
                                    {
                                        string edgeServerId = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\CloudServices\AgentFoundation", "EdgeServerId", null) as string;
                                        // The entropy given to the protector is the tenant id,
                                        // followed by the EdgeServerId when that registry value
                                        // exists.
                                        string[] entropy = edgeServerId != null ? new[] {tenantId, edgeServerId} : new string[] {tenantId};
                                        DpapiDataProtector dataProtector = new DpapiDataProtector("CdfCaptureService", controlPlaneId, entropy);
                                        byte[] data = dataProtector.Unprotect(protectedData);
                                        using (MemoryStream memoryStream = new MemoryStream(data))
                                        {
                                            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(AzureConfig));
                                            AzureConfig azureConfig = (AzureConfig) serializer.ReadObject(memoryStream);
                                            sasToken = azureConfig.sasToken;
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        _traceModule.TraceError($"{nameof(CsvSession)}.{nameof(AzureStorageUploadThread)} - Unable to obtain AzureConfig. Error: {{0}}", e);
                                    }
                                }

                                if (string.IsNullOrEmpty(sasToken))
                                {
                                    _traceModule.TraceVerbose($"{nameof(CsvSession)}.{nameof(AzureStorageUploadThread)} - SasToken not available in registry");
                                    continue;
                                }
                            }
                            else
                            {
                                // Off the cloud site the token comes from the .config file. A
                                // blank token ends the thread for good instead of waiting.
                                sasToken = ConfigurationManager.AppSettings["CsvSession.StorageAccountToken"];
                                if (string.IsNullOrWhiteSpace(sasToken))
                                {
                                    _traceModule.TraceVerbose($"{nameof(CsvSession)}.{nameof(AzureStorageUploadThread)} - SasToken not available in .config file");
                                    return;
                                }
                            }

                            credentials = new AzureSasCredential(sasToken);
                        }

                        ServiceCommands lastCommand;
                        // A pass is repeated only when log capture became the current service
                        // command during it. Otherwise there is one walk through the folder per
                        // wake-up.
                        do
                        {
                            lastCommand = _cdfCaptureService.ServiceCommand;
                            foreach (string filePathName in Directory.EnumerateFiles(logFolderPath, $"{logFileBaseName}.????-??-??.??.??.*.zip", SearchOption.TopDirectoryOnly))
                            {
                                // After a stop request the walk ends, unless log capture is the
                                // current command, in which case uploading continues.
                                if (_azureStorageUploadThread == null && _cdfCaptureService.ServiceCommand != ServiceCommands.CkLogCapture)
                                    break;

                                // The folder pattern also matches uploaded ".U.zip" files and
                                // zipped flush copies. Both are skipped, which is why the zip made
                                // by Flush is never uploaded.
                                if (!filePathName.EndsWith(".U.zip", StringComparison.OrdinalIgnoreCase) && 
                                    !filePathName.EndsWith("!---FLUSH---!.zip", StringComparison.OrdinalIgnoreCase))
                                {
                                    Thread.Sleep(1000);

                                    if (_azureStorageUploadThread == null && _cdfCaptureService.ServiceCommand != ServiceCommands.CkLogCapture)
                                        break;

                                    try
                                    {
                                        _traceModule.TraceInformation($"{nameof(CsvSession)}.{nameof(AzureStorageUploadThread)} - File: \"{{0}}\"...", filePathName);
                                        using (_traceModule.TracePerformance($"{nameof(CsvSession)}.{nameof(AzureStorageUploadThread)} - \"{{0}}\" Took: {{{{Elapsed}}}}", filePathName))
                                        {
                                            // Example: "Log.zip" is renamed "Log.U.zip" after a
                                            // successful upload. Any stale file of that name is
                                            // deleted first so the later move can succeed.
                                            string uploadingFilePathName = Path.Combine(Path.GetDirectoryName(filePathName), Path.GetFileNameWithoutExtension(filePathName)) + ".U" + Path.GetExtension(filePathName);
                                            File.Delete(uploadingFilePathName);

                                            string zipFileName = Path.GetFileName(filePathName);

                                            // determine custom name components
                                            DateTime logCreation = File.GetCreationTime(@"C:\Logs\EnvironmentDescriptor.log");
                                            // The blob folder date is the creation time of a fixed
                                            // file, written as year_month_day_hour with no part
                                            // zero-padded.
                                            string blobDate = logCreation.Year.ToString(CultureInfo.InvariantCulture) + "_" + logCreation.Month.ToString() + "_" + logCreation.Day.ToString() + "_" + logCreation.Hour.ToString();
                                            // The environment name is the first two
                                            // hyphen-separated parts of the machine name:
                                            // "ab-cd-ef" gives "ab-cd", and a name with no hyphen
                                            // is used whole. The blob path is
                                            // environment\machine\date\zip name.
                                            string envName = String.Join("-", Environment.MachineName.Split('-').Take(2));
                                            string blobDir = envName + @"\" + Environment.MachineName + @"\" + blobDate + @"\" + zipFileName;


                                            string urlSubPart = @"logs.blob.core.windows.net/";

                                            // With no current handler, for example while
                                            // ApplyConfig is rebuilding it, nothing is uploaded or
                                            // renamed, and the file is tried again on a later
                                            // pass.
                                            if (_etwTraceEventHandler != null && credentials != null)
                                            {
                                                Uri blobUri;
                                                if (!string.IsNullOrEmpty(_etwTraceEventHandler.ControlPlaneIdValue))
                                                {
                                                    // Regex.IsMatch with "gov" is a case-sensitive
                                                    // substring test. A match switches to the US
                                                    // Government cloud blob host.
                                                    if (Regex.IsMatch(_etwTraceEventHandler.ControlPlaneIdValue, "gov"))
                                                    {
                                                        urlSubPart = @"logs.blob.core.usgovcloudapi.net/";
                                                    }

                                                    blobUri = new Uri($@"https://{_etwTraceEventHandler.ControlPlaneIdValue + urlSubPart + GetLogsContainerName(_etwTraceEventHandler.TenantIdValue)}" + @"/" + blobDir);
                                                }
                                                else
                                                {
                                                    // Without a control plane id, the blob goes straight
                                                    // under the StorageContainerUri setting, named by
                                                    // the zip file name alone, with no environment,
                                                    // machine or date folders.
                                                    blobUri = new Uri($@"{ConfigurationManager.AppSettings["CsvSession.StorageContainerUri"] + @"/" + zipFileName}");
                                                }

                                                BlobClient blobClient = new BlobClient(blobUri, credentials);

                                                try
                                                {
                                                    // An upload without overwrite fails when the blob
                                                    // exists. That case is treated as already uploaded,
                                                    // so the file is still renamed.
                                                    blobClient.Upload(filePathName);
                                                }
                                                catch (RequestFailedException rfe)
                                                {
                                                    // if blob already exists - ignore error
                                                    if (rfe.ErrorCode != "BlobAlreadyExists")
                                                        throw;
                                                }

                                                // Renaming to ".U.zip" marks the file as done, and
                                                // the folder walk skips it from then on.
                                                File.Move(filePathName, uploadingFilePathName);
                                                _traceModule.TraceInformation($"{nameof(CsvSession)}.{nameof(AzureStorageUploadThread)} - Renamed: \"{{0}}\" (Uploaded to: \"{{1}}\")", uploadingFilePathName, blobUri);
                                            }
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        try
                                        {
                                            _traceModule.TraceError($"{nameof(CsvSession)}.{nameof(AzureStorageUploadThread)} - Error uploading '{{0}}': {{1}}", filePathName, e);
                                            // A 403 drops the credential and ends this walk, so
                                            // the next wake-up builds a credential from a freshly
                                            // read token.
                                            if (e is RequestFailedException requestFailedException && requestFailedException.Status == (int) HttpStatusCode.Forbidden)
                                            {
                                                credentials = null;
                                                break;
                                            }
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                            }
                        }
                        while (_cdfCaptureService.ServiceCommand == ServiceCommands.CkLogCapture && lastCommand != ServiceCommands.CkLogCapture); // Upload anything we missed when new log capture starts
                    }
                    catch (Exception e)
                    {
                        try
                        {
                            _traceModule.TraceError($"{nameof(CsvSession)}.{nameof(AzureStorageUploadThread)} - Error: {{0}}", e);
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Tenant ids longer than two characters are used as the container name unchanged. Shorter
        /// ones get "-logs" appended, so "ab" gives "ab-logs".
        /// </summary>
        private static string GetLogsContainerName(string tenantId)
        {
            if (tenantId.Length > 2)
                return tenantId;
            return tenantId + "-logs";
        }

        /// <summary>
        /// Does nothing when the upload thread was never started or has been stopped, since its
        /// event is null then.
        /// </summary>
        private void SetAzureStorageUploadEvent()
        {
            if (_azureStorageUploadEvent == null)
                return;

            using (_traceModule.TraceEntryExit($"{nameof(CsvSession)}.{nameof(SetAzureStorageUploadEvent)}"))
            {
                try
                {
                    _azureStorageUploadEvent.Set();
                }
                catch (Exception e)
                {
                    try
                    {
                        _traceModule.TraceError($"{nameof(CsvSession)}.{nameof(SetAzureStorageUploadEvent)} - Error: {{0}}", e);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// The event starts signalled, so the thread makes a pass right away and uploads zips left
        /// from an earlier run.
        /// </summary>
        private void StartAzureStorageUploadThread()
        {
            using (_traceModule.TraceEntryExit($"{nameof(CsvSession)}.{nameof(StartAzureStorageUploadThread)}"))
            {
                _azureStorageUploadEvent = new AutoResetEvent(true);
                _azureStorageUploadThread = new Thread(AzureStorageUploadThread) {Name = nameof(AzureStorageUploadThread), IsBackground = true, Priority = ThreadPriority.Normal};
                _azureStorageUploadThread.Start();
            }
        }

        /// <summary>
        /// Stops the upload thread in the same way as the archiver: clear the field, set priority
        /// back to Normal, signal, join (ten seconds by default), then dispose the event. Returns
        /// at once when the thread is not running, so repeated calls do nothing after the first.
        /// </summary>
        private void StopAzureStorageUploadThread(TimeSpan timeout = default)
        {
            if (_azureStorageUploadThread == null)
                return;

            using (_traceModule.TraceEntryExit($"{nameof(CsvSession)}.{nameof(StopAzureStorageUploadThread)}"))
            {
                try
                {
                    if (timeout == default)
                        timeout = TimeSpan.FromSeconds(10);

                    Thread t = _azureStorageUploadThread;
                    _azureStorageUploadThread = null;
                    t.Priority = ThreadPriority.Normal;
                    _azureStorageUploadEvent.Set();
                    t.Join(timeout);
                }
                catch (Exception e)
                {
                    try
                    {
                        _traceModule.TraceError($"{nameof(CsvSession)}.{nameof(StopAzureStorageUploadThread)} - Error: {{0}}", e);
                    }
                    catch
                    {
                    }
                }

                try
                {
                    Interlocked.Exchange(ref _azureStorageUploadEvent, null)?.Dispose();
                }
                catch (Exception e)
                {
                    try
                    {
                        _traceModule.TraceError($"{nameof(CsvSession)}.{nameof(StopAzureStorageUploadThread)} - Error: {{0}}", e);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Reads N from a ".(Errors=N)" tag just before the extension. The 10 subtracted covers the
        /// nine characters of ".(Errors=" plus the closing parenthesis. With ".csv", the tail of
        /// "Log.(Errors=12).csv" from the tag is 16 characters, so the length is 16 - 10 - 4 = 2
        /// and "12" is parsed. A non-numeric value makes TryParse set the count to 0; no tag leaves
        /// it unchanged.
        /// </summary>
        private void TryParseErrorCount()
        {
            string filePathName = _csvProvider.FilePathName;
            int screeningIndex = filePathName.LastIndexOf(".(Errors=", StringComparison.Ordinal);
            if (screeningIndex >= 0)
            {
                int length = filePathName.Length - screeningIndex - 10 - _csvProvider.FileExtension.Length;
                if (length > 0)
                    int.TryParse(filePathName.Substring(screeningIndex + 9, length), out _errorCount);
            }
        }

        /// <summary>
        /// Builds the current file name with the error count in it, assuming the name ends with
        /// FileExtension. Without a tag, "Log.csv" and 3 errors give "Log.(Errors=3).csv". With a
        /// tag only the number is replaced, so "Log.(Errors=12).csv" and 15 errors give
        /// "Log.(Errors=15).csv".
        /// </summary>
        private string GetFilePathNameWithErrorCount()
        {
            string filePathName = _csvProvider.FilePathName;
            int index = filePathName.LastIndexOf(".(Errors=", StringComparison.Ordinal);
            if (index < 0)
                return filePathName.Substring(0, filePathName.Length - _csvProvider.FileExtension.Length) + ".(Errors=" + _errorCount + ")" + _csvProvider.FileExtension;
            return filePathName.Substring(0, index + 9) + _errorCount + ")" + _csvProvider.FileExtension;
        }

        /// <summary>
        /// Stops capture under _lock with the default ten-second joins. Unlike Stop, it leaves the
        /// data store reader running.
        /// </summary>
        public void OnStop()
        {
            lock (_lock)
            {
                try
                {
                    StopCapture();
                }
                catch (Exception e)
                {
                    try
                    {
                        _traceModule.TraceError($"{nameof(CsvSession)}.{nameof(OnStop)} - Error: {{0}}", e);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Runs in a fixed order. ETW is flushed and given 250 ms, then the capture is disposed.
        /// Splunk and the handler are flushed next, and the handler's number decides whether the
        /// last file is moved to a "!---STOP---!" name. Disposing the provider stops the archiver
        /// before the upload thread is stopped.
        /// </summary>
        private void StopCapture(TimeSpan timeout = default)
        {
            if (_etwCapture != null)
            {
                _etwCapture.Flush();

                Thread.Sleep(250);
            }

            DisposeEtwCapture();

            long recordsFlushed = 0;
            if (_etwTraceEventHandler != null)
            {
                _etwTraceEventHandler.FlushSplunk();

                recordsFlushed = _etwTraceEventHandler.FlushSortingHandler();
            }

            DisposeEtwTraceEventHandler();
            // A result above 1 means the same as in Rotate: records were numbered, so the last
            // file is moved aside.
            DisposeCsvProvider(recordsFlushed > 1, timeout);

            StopAzureStorageUploadThread(timeout);
        }

        /// <summary>
        /// Tears everything down under _lock. Each step has its own try, so one failure does not
        /// skip the rest. The provider is disposed without the final move StopCapture may do, and
        /// the stored Splunk refresh count is removed.
        /// </summary>
        public void Dispose()
        {
            lock (_lock)
            {
                try
                {
                    RemoveSplunkStatus();
                }
                catch (Exception e)
                {
                    try
                    {
                        _traceModule.TraceError($"{nameof(CsvSession)}.{nameof(Dispose)} - Error: {{0}}", e);
                    }
                    catch
                    {
                    }
                }

                try
                {
                    StopArchiverThread();
                }
                catch (Exception e)
                {
                    try
                    {
                        _traceModule.TraceError($"{nameof(CsvSession)}.{nameof(Dispose)} - Error: {{0}}", e);
                    }
                    catch
                    {
                    }
                }

                try
                {
                    StopAzureStorageUploadThread();
                }
                catch (Exception e)
                {
                    try
                    {
                        _traceModule.TraceError($"{nameof(CsvSession)}.{nameof(Dispose)} - Error: {{0}}", e);
                    }
                    catch
                    {
                    }
                }

                try
                {
                    DisposeEtwCapture();
                }
                catch (Exception e)
                {
                    try
                    {
                        _traceModule.TraceError($"{nameof(CsvSession)}.{nameof(Dispose)} - Error: {{0}}", e);
                    }
                    catch
                    {
                    }
                }

                try
                {
                    DisposeEtwTraceEventHandler();
                }
                catch (Exception e)
                {
                    try
                    {
                        _traceModule.TraceError($"{nameof(CsvSession)}.{nameof(Dispose)} - Error: {{0}}", e);
                    }
                    catch
                    {
                    }
                }

                try
                {
                    DisposeCsvProvider(false);
                }
                catch (Exception e)
                {
                    try
                    {
                        _traceModule.TraceError($"{nameof(CsvSession)}.{nameof(Dispose)} - Error: {{0}}", e);
                    }
                    catch
                    {
                    }
                }

                try
                {
                    StopAzureStorageUploadThread();
                }
                catch (Exception e)
                {
                    try
                    {
                        _traceModule.TraceError($"{nameof(CsvSession)}.{nameof(Dispose)} - Error: {{0}}", e);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Detaches the provider from the global CSV tracer and disposes it. It then optionally
        /// moves the last file to a "!---STOP---!" name and stops the archiver thread, whose last
        /// pass picks up that file. The field is cleared in finally even when a step fails, so
        /// later calls return at once.
        /// </summary>
        private void DisposeCsvProvider(bool rotate, TimeSpan timeout = default)
        {
            if (_csvProvider == null)
                return;

            try
            {
                if (_csvProvider == null)
                    return;

                try
                {
                    try
                    {
                        // Cleared before Dispose, so code reading Tracing.Log.Csv.TraceProvider
                        // afterwards gets null rather than a disposed provider.
                        Tracing.Log.Csv.TraceProvider = null;
                        _csvProvider.Dispose();

                        if (rotate)
                        {
                            // Same naming as Rotate with a stop marker. An existing
                            // "Log.!---STOP---!.csv" leads to "Log.001.!---STOP---!.csv", and so
                            // on.
                            if (_compressionLevel == CompressionLevel.NoCompression)
                            {
                                string rotateArchiving = $"!---STOP---!{_csvProvider.FileExtension}";
                                string rotateArchivingFormat = "{0}{1:000}." + rotateArchiving;
                                RotateCloseAndReopenAction(rotateArchiving, rotateArchivingFormat);
                            }
                            else
                            {
                                RotateCloseAndReopenAction("!---STOP---!.archiving", "{0}{1:000}.!---STOP---!.archiving");
                            }
                        }

                        StopArchiverThread(timeout);
                    }
                    catch (Exception e)
                    {
                        try
                        {
                            _traceModule.TraceError($"{nameof(CsvSession)}.{nameof(DisposeCsvProvider)} - Error: {{0}}", e);
                        }
                        catch
                        {
                        }
                    }
                }
                finally
                {
                    _csvProvider.ArchiveFile -= ArchiveFileWithCompression;
                    _csvProvider = null;
                }
            }
            catch (Exception e)
            {
                try
                {
                    _traceModule.TraceError($"{nameof(CsvSession)}.{nameof(DisposeCsvProvider)} - Error: {{0}}", e);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Exchange clears the field before disposing, so repeated or concurrent calls dispose the
        /// capture only once, and the Can* properties turn false.
        /// </summary>
        private void DisposeEtwCapture()
        {
            if (_etwCapture == null)
                return;

            try
            {
                Interlocked.Exchange(ref _etwCapture, null)?.Dispose();
            }
            catch (Exception e)
            {
                try
                {
                    _traceModule.TraceError($"{nameof(CsvSession)}.{nameof(DisposeEtwCapture)} - Error: {{0}}", e);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Same exchange-then-dispose pattern as DisposeEtwCapture; a failure is logged.
        /// </summary>
        private void DisposeEtwTraceEventHandler()
        {
            if (_etwTraceEventHandler == null)
                return;
            try
            {
                Interlocked.Exchange(ref _etwTraceEventHandler, null)?.Dispose();
            }
            catch (Exception e)
            {
                try
                {
                    _traceModule.TraceError($"{nameof(CsvSession)}.{nameof(DisposeEtwTraceEventHandler)} - Error: {{0}}", e);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Wraps the current handler so each event is handled while holding the wrapper's own lock.
        /// Flush and Rotate install it and lock on it themselves, so incoming events wait until the
        /// file work is done.
        /// </summary>
        private sealed class RecordHandlerWithLock : IEtwTraceEventHandler
        {
            private readonly IEtwTraceEventHandler _traceRecordHandler;

            public RecordHandlerWithLock(IEtwTraceEventHandler traceRecordHandler)
            {
                _traceRecordHandler = traceRecordHandler;
            }

            public void OnHandleTraceEvent(TraceEvent traceEvent)
            {
                lock (this)
                    _traceRecordHandler.OnHandleTraceEvent(traceEvent);
            }
        }

        private readonly TraceModule _traceModule;
        private readonly ICdfCaptureService _cdfCaptureService;

        /// <summary>
        /// Serializes Stop, OnStop and Dispose. Flush, Rotate and ApplyConfig do not take it.
        /// </summary>
        private readonly object _lock = new object();
        private CsvProvider _csvProvider;
        private bool _decorateFilenamesWithErrorCount;
        private bool _uploadtostorageaccount;
        private EtwCapture _etwCapture;

        /// <summary>
        /// Last Splunk config revision applied, compared with the registry value in ApplyConfig. It
        /// is 0 until a revision is read.
        /// </summary>
        private long _splunkConfigRevision;
 
        private EtwTraceEventhandler _etwTraceEventHandler;
        /// <summary>
        /// Optimal until OnStart reads the setting. NoCompression switches both the archive handler
        /// and the flush and rotate file naming.
        /// </summary>
        private CompressionLevel _compressionLevel = CompressionLevel.Optimal;
        /// <summary>
        /// Average zip size, in bytes, assumed by the free-space checks (about 13 MB).
        /// </summary>
        private const long DefaultZipArchiveFileAverageSize = 13000000;

        /// <summary>
        /// Auto-reset event and thread of the archiver. Both are null while it is not running, and
        /// the thread field doubles as its run flag.
        /// </summary>
        private AutoResetEvent _archiverEvent;
        private Thread _archiverThread;
        /// <summary>
        /// Auto-reset event and thread of the uploader, set and cleared in the same way as the
        /// archiver pair.
        /// </summary>
        private AutoResetEvent _azureStorageUploadEvent;
        private Thread _azureStorageUploadThread;
        private DataStoreReader _dataStoreReader;

        /// <summary>
        /// Errors counted for the live file. The count appears in file names as ".(Errors=N)" and
        /// is reset when a file with errors is archived.
        /// </summary>
        private int _errorCount;
        public const bool DefaultUseCcAgentLogger = true;
        /// <summary>
        /// Path under HKEY_LOCAL_MACHINE of the key holding the ConfigRefreshCount value that
        /// UpdateSplunkStatus writes.
        /// </summary>
        private const string CdfCaptureServiceSplunkReg = @"SOFTWARE\Obrotro\CdfCaptureService\Splunk";
        private const string ConfigRefreshCountName = "ConfigRefreshCount";
    }
}
