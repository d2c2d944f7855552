/*
 * Runs a trace capture that writes rolling .etl files, compresses each finished file into a
 * timestamped zip and hands the zips to a logger service client for upload. OnStart stops any
 * leftover session with the same name, asks the logger service for authorization, starts the
 * capture with limits from app settings, enables the configured trace providers and then watches
 * the log directory for new .etl files. Each new file triggers a pass, serialized by a lock, that
 * zips every file except the newest and then checks upload permission, stopping the service when
 * it is refused. OnStop and Dispose stop the capture and run one final pass before releasing the
 * watcher.
 */
using Obrotro.Diagnostics.Tracing;
using Obrotro.Xaxd.CdfCapture.LoggerService.Client;
using Obrotro.Xaxd.CdfCapture.Service.Interfaces;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Threading;

namespace Obrotro.Xaxd.CdfCapture.Service.CaptureSessions
{
    using CdfCapture = Obrotro.Diagnostics.Tracing.CdfCapture;

    public sealed class EtlSession : ICaptureSession, IDisposable
    {
        const string SessionName = "CdfCaptureService"; // Don't change as it must be same as name used in DDX installer!

        /// <summary>
        /// Used only by OnStop, and always returns the constant session name.
        /// </summary>
        static object Lock { get { return SessionName; } }

        readonly TraceModule _traceModule;
        readonly ICdfCaptureService _cdfCaptureService;

        CdfCapture _cdfCapture;
        LoggerServiceClient _loggerServiceClient;
        FileSystemWatcher _fileSystemWatcher;
        bool _localOnly;
        string _basename;
        Dictionary<string, TraceProviderInfo> _traceProviderInfosByName;

        /// <summary>
        /// Volatile so the check outside OnStop's lock sees a value set by another thread. While
        /// set, it also keeps a zip pass from calling StopCommand.
        /// </summary>
        volatile bool _disposing;

        /// <summary>
        /// Flush and Rotate are offered only when a service was supplied. ApplyConfig is reported
        /// as unavailable, so DataStoreReader does not call it on this session, but OnStart calls
        /// it directly.
        /// </summary>
        public bool CanFlush { get { return _cdfCaptureService != null; } }
        public bool CanRotate { get { return _cdfCaptureService != null; } }
        public bool CanApplyConfig { get { return false; } }
        public bool CanStop { get { return true; } }

        /// <summary>
        /// Serializes zip passes from OnStart, watcher events and disposal.
        /// </summary>
        readonly object FsLock = new object();

        public EtlSession(ICdfCaptureService cdfCaptureService, TraceModule traceModule)
        {
            _cdfCaptureService = cdfCaptureService;
            _traceModule = traceModule;
        }

        void ICaptureSession.CountErrors(ICdfTraceRecord cdfTraceRecord)
        {
        }

        public void OnStart(Action action)
        {
            // The extension is forced to .etl, so both the directory and the base name used for
            // all later file matching come from this value.
            string baseEtlLocation = ConfigurationManager.AppSettings["EtlSession.BaseFilename"] ?? @"C:\Logs\CDF\CdfCapture";

            string baseFilename = Path.ChangeExtension(baseEtlLocation, ".etl");
            _traceModule.TraceInformation("EtlSession.OnStart - BaseFilename = \"{0}\"", baseFilename);

            string dirname = Path.GetDirectoryName(baseFilename);
            string basename = _basename = Path.GetFileNameWithoutExtension(baseFilename);

            // clean up session left by a previous process that has crashed
            using (CdfCapture cdfCapture = CdfCapture.TryGetSession(SessionName))
            {
                // Stopping a session that still holds the same name lets Start below begin a new
                // one under that name.
                cdfCapture?.Stop();
            }

            _loggerServiceClient = new LoggerServiceClient(dirname, basename + "*.zip", _traceModule);
            // A null result means not authorized. IsAuthorized has already issued StopCommand, so
            // startup ends with no capture and no watcher.
            string loggerServiceToken = IsAuthorized();
            if (loggerServiceToken == null)
            {
                return;
            }

            // LOCAL makes each later pass read a token locally instead of notifying the logger
            // service.
            _localOnly = loggerServiceToken == "LOCAL";

            if (!_localOnly)
            {
                // Otherwise the returned text is written to TraceProviders.new.json beside this
                // assembly, before the provider list is read below.
                File.WriteAllText(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "TraceProviders.new.json"), loggerServiceToken);
            }

            // Unset or unparsable settings fall back to 1 here and to 600 for the flush interval.
            if (!int.TryParse(ConfigurationManager.AppSettings["EtlSession.SizeLimit"], out int sizeLimit))
            {
                sizeLimit = 1;
            }

            if (!int.TryParse(ConfigurationManager.AppSettings["EtlSession.FlushInterval"], out int flushInterval))
            {
                flushInterval = 600;
            }

            _traceModule.TraceInformation("EtlSession.OnStart - SizeLimit = {0}", sizeLimit);
            _traceModule.TraceInformation("EtlSession.OnStart - FlushInterval = {0}", flushInterval);

            _cdfCapture = CdfCapture.Start(SessionName, new CdfCaptureOptions { LogFileName = baseFilename, FileMode = CdfCaptureFileMode.NewFile, MaximumFileSize = sizeLimit, FlushTimer = flushInterval });

            // Seeding the map with the current list means ApplyConfig(false) finds nothing to
            // disable and simply enables every listed provider.
            _traceProviderInfosByName = new TraceProvidersInfo(_traceModule).TraceProviderInfosByName;
            ApplyConfig(false);

            _fileSystemWatcher = new FileSystemWatcher(dirname, basename + "-*.etl");
            // This first pass runs before the handler is attached and raising is enabled, so files
            // already in the directory are zipped at startup.
            OnNewEtlFile(null);
            _fileSystemWatcher.Created += FileSystemWatcher_Created;

            _fileSystemWatcher.EnableRaisingEvents = true;
        }


        /// <summary>
        /// The event's file name is ignored; each event triggers a full scan of the directory.
        /// </summary>
        private void FileSystemWatcher_Created(object sender, FileSystemEventArgs e)
        {
            OnNewEtlFile(null);
        }

        /// <summary>
        /// Expects names like "CdfCapture-12.etl": the base name, '-', and the digits up to the
        /// 4-character ".etl" suffix, so "CdfCapture-12.etl" gives 12. Other names sort as 0.
        /// </summary>
        static int EtlFileSequenceNumber(string etlFile, string basename)
        {
            etlFile = Path.GetFileName(etlFile);
            if (etlFile[basename.Length] != '-')
            {
                return 0;
            }

            int seqNumber;
            if (!int.TryParse(etlFile.Substring(basename.Length + 1, etlFile.Length - basename.Length - 5), out seqNumber))
            {
                return 0;
            }

            return seqNumber;
        }

        void OnNewEtlFile(string newEtlFileName)
        {
            lock (FsLock)
            {
                // A null watcher means watching never started or disposal has finished, so there
                // is nothing to do.
                FileSystemWatcher fsWatcher = _fileSystemWatcher;
                if (fsWatcher == null)
                {
                    return;
                }

                // [1] Zip etl files, in chronological order, that have already been closed
                string[] etlFiles = Directory.GetFiles(fsWatcher.Path, _fileSystemWatcher.Filter);

                // Sorting by the parsed number rather than the name keeps -10 after -2. Names that
                // don't parse sort first as 0.
                etlFiles = etlFiles.OrderBy(f => EtlFileSequenceNumber(f, _basename)).ToArray();

                // The loop stops one short of the end, so the highest-numbered file is left alone.
                // Example: for -2, -3 and -10, only -2 and -3 are zipped.
                for (int i = 0, cnt = etlFiles.Length - 1; i < cnt; i++)
                {
                    string etlFile = etlFiles[i];
                    //
                    // Check to see the file is new or the volume has been applied
                    //
                    try
                    {
                        using (FileStream etlFileStream = new FileStream(etlFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 128, FileOptions.None))
                        {
                            // Length of  MS etl file containing volume is 524288
                            // offset 0x78/120 is start of ETL magic
                            // check readable offset 120 are "Ft\x12\xa0" if so this has volume info and not to be uploaded
                            etlFileStream.Position = 120;
                            // A file is skipped when it is shorter than 524288 bytes, or exactly
                            // that size with the four bytes at offset 120 matching. Larger files
                            // always go on to zipping. Skipped files are not deleted, so they are
                            // checked again on every pass.
                            if (etlFileStream.Length < 524288 || etlFileStream.Length <= 524288 && etlFileStream.ReadByte() == 'F' && 
                                etlFileStream.ReadByte() == 't' && etlFileStream.ReadByte() == 0x12 && etlFileStream.ReadByte() == 0xa0)
                            {
                                // close just in case
                                try { etlFileStream.Close(); } catch(Exception ex1) { _traceModule.TraceError("EtlSession.OnNewEtlFile - Error: {0}", ex1); }

                                // skip this file
                                _traceModule.TraceVerbose("EtlSession.OnNewEtlFile - Skip empty file '{0}'", etlFile);
                                continue;
                            }
                        }

                        using (_traceModule.TraceEntryExit("EtlSession.OnNewEtlFile - EtlFileName='{0}'", etlFile))
                        {
                            FileInfo fi = new FileInfo(etlFile);
                            // Named from the base name and the file's last write time to the
                            // second, with milliseconds added if that zip exists. If the
                            // millisecond name also exists, ZipFile.Open in Create mode throws and
                            // the outer catch logs it.
                            string capName = _basename + "." + fi.LastWriteTime.ToString("yyyy-MM-dd.HH.mm.ss", CultureInfo.InvariantCulture);
                            string zipFilename = Path.Combine(Path.GetDirectoryName(etlFile), capName + ".zip");
                            if (File.Exists(zipFilename))
                            {
                                capName = _basename + "." + fi.LastWriteTime.ToString("yyyy-MM-dd.HH.mm.ss.fff", CultureInfo.InvariantCulture);
                                zipFilename = Path.Combine(Path.GetDirectoryName(etlFile), capName + ".zip");
                            }

                            string entryName = capName + ".etl";
                            bool zipped = false;

                            using (var archive = ZipFile.Open(zipFilename, ZipArchiveMode.Create))
                            {
                                // Up to 10 tries, one second apart, only for sharing violations.
                                // If every try fails, the empty zip is removed and the .etl file is
                                // kept for a later pass.
                                for (int retries = 1; retries <= 10; retries++)
                                {
                                    try
                                    {
                                        archive.CreateEntryFromFile(etlFile, entryName, CompressionLevel.Optimal);
                                        zipped = true;
                                        break;
                                    }
                                    catch (IOException exception) when (exception.HResult == unchecked((int)0x80070020))
                                    {
                                        // This exception is a share violation - aka file is still open.
                                        // The file is set to share read-write and to the best of my knowledge this error code is really
                                        // only returned from DOS so not sure yet, why I'm getting this message intermittently,
                                        // but there are two possible reasons: [1] Not fully flushed in which case a retry will
                                        // succeed or [2] no perms in which case retrying will get the same exception.
                                        _traceModule.TraceVerbose("EtlSession.OnNewEtlFile - Zip retry {0} for file '{1}'", retries, etlFile);
                                        Thread.Sleep(1000);
                                    }
                                }
                            }
                            // The archive is closed before either delete, so on success the zip is
                            // complete on disk before the .etl file goes.
                            if (zipped)
                            {
                                File.Delete(etlFile);
                            }
                            else
                            {
                                File.Delete(zipFilename);
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        // Per-file errors are logged and the loop moves on. A failure while
                        // logging is swallowed, so one file can't end the pass.
                        try
                        {
                            _traceModule.TraceError("EtlSession.OnNewEtlFile - Error: {0}", exception);
                        }
                        catch
                        {
                        }
                    }
                }

                try
                {
                    // Runs on every pass, even when nothing was zipped. In local mode the service
                    // stops when no token can be read; otherwise it stops when the client returns
                    // false for the new-file notice. Neither stop happens once disposal has begun.
                    if ((_localOnly ? string.IsNullOrEmpty(LoggerServiceClient.ReadToken()) : !_loggerServiceClient.NotifyNewFileForUpload()) && !_disposing)
                    {
                        _cdfCaptureService.StopCommand();
                    }
                    return;
                }
                catch (Exception exception)
                {
                    try
                    {
                        _traceModule.TraceError("EtlSession.OnNewEtlFile - Error: {0}", exception);
                    }
                    catch
                    {
                    }
                    return;
                }
            }
        }

        string IsAuthorized()
        {
            // OnStart treats LOCAL as local-only mode and writes any other returned text to the
            // provider file.
            string newConfig = _loggerServiceClient.IsAuthorized();
            if (newConfig == null)
            {
                _traceModule.TraceInformation("EtlSession.IsAuthorized - Stopping service because there is no token");
                _cdfCaptureService.StopCommand();
                return null;
            }
            return newConfig;
        }

        public void Flush()
        {
            // Throws a NullReferenceException if the capture was never started or has been
            // disposed, since the field is then null.
            _cdfCapture.Flush();
        }

        public void Rotate()
        {
            _cdfCapture.Flush();
        }

        /// <summary>
        /// Providers missing from the newly read list are disabled, then every listed provider is
        /// enabled with its current class and level. Example: old {A,B} and new {B,C} disables A
        /// and enables B and C.
        /// </summary>
        public void ApplyConfig(bool force)
        {
            Dictionary<string, TraceProviderInfo> newTraceProviderInfosByName = new TraceProvidersInfo(_traceModule).TraceProviderInfosByName;

            foreach (KeyValuePair<string, TraceProviderInfo> oldTraceProviderInfo in _traceProviderInfosByName)
            {
                if (!newTraceProviderInfosByName.ContainsKey(oldTraceProviderInfo.Key))
                {
                    _cdfCapture.DisableModule(oldTraceProviderInfo.Value.Guid);
                }
            }

            foreach (TraceProviderInfo newTraceProviderInfo in newTraceProviderInfosByName.Values)
            {
                _cdfCapture.EnableModule((int)newTraceProviderInfo.Class, newTraceProviderInfo.Level, newTraceProviderInfo.Guid);
            }

            _traceProviderInfosByName = newTraceProviderInfosByName;
        }

        public void Stop()
        {
        }

        public void OnStop()
        {
            // Double-checked: the first test skips the lock once stopping has begun, and the
            // second keeps two callers from both disposing. The capture is disposed before the
            // watcher, so the final zip pass runs after the capture is released.
            if (!_disposing)
            {
                lock (Lock)
                {
                    if (!_disposing)
                    {
                        _disposing = true;
                        DisposeCdfCapture();
                        DisposeFileSystemWatcher();
                    }
                }
            }
        }

        public void Dispose()
        {
            try
            {
                // Errors from stopping are logged rather than thrown, and a failure while logging
                // is swallowed.
                OnStop();
            }
            catch (Exception exception)
            {
                try
                {
                    _traceModule.TraceError("EtlSession.Dispose - Error: {0}", exception);
                }
                catch
                {
                }
            }
        }

        void DisposeCdfCapture()
        {
            if (_cdfCapture != null)
            {
                // The exchange ensures only one caller gets the instance to dispose.
                Interlocked.Exchange(ref _cdfCapture, null)?.Dispose();
            }
        }

        void DisposeFileSystemWatcher()
        {
            if (_fileSystemWatcher != null)
            {
                // Must run while the field is still set, because a null watcher makes the pass
                // return early. Since _disposing is already true, this pass won't stop the
                // service.
                OnNewEtlFile(null); // to upload any remaining files

                FileSystemWatcher fileSystemWatcher = Interlocked.Exchange(ref _fileSystemWatcher, null);
                if (fileSystemWatcher != null)
                {
                    // Events are turned off and the handler removed before the watcher is
                    // disposed.
                    fileSystemWatcher.EnableRaisingEvents = false;
                    fileSystemWatcher.Created -= FileSystemWatcher_Created;
                    fileSystemWatcher.Dispose();
                }
            }
        }
    }
}
