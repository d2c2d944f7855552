/*
 * Manages a folder of trace files whose names combine a prefix, the host name and a millisecond
 * timestamp. It builds new names, lists files by recency or age, and trims the folder to a size
 * limit by deleting the oldest files. Subclasses pick the folder and the limit through
 * SetPersistDirectory and SetMaxTraceSizeBytes, which SetConfigurations calls in that order. The
 * parameterless CleanTraceFiles, GetTraceFilesByTime and GetNewFileNameWithPath then read whatever
 * _cacheLocation and _maxTraceSizeInMB hold at call time. Newest-first order comes from sorting
 * names in descending order; for names built by GetNewFileName this matches time order, since they
 * differ only in the fixed-width timestamp.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

using Telemetry.Collection;

namespace Telemetry.Tracing
{
    public abstract class AotTraceCache
    {
        /// <summary>
        /// Resolved once per instance. It appears in every generated name and every search pattern,
        /// so files written under another host name are never listed or cleaned here.
        /// </summary>
        protected readonly string _machineName = Dns.GetHostName();
        protected string _cacheLocation = String.Empty;
        protected string _filePrefix;
        protected const string _fileExtension = @".etl";
        protected const string _timestampFormat = @"yyyyMMddHHmmssfff";
        protected uint _maxTraceSizeInMB;

        /// <summary>
        /// Values are stored as given; subclasses may later overwrite _cacheLocation and
        /// _maxTraceSizeInMB from their Set methods.
        /// </summary>
        protected AotTraceCache(string cacheLocation, string filePrefix, uint maxTraceSizeInMB)
        {
            _cacheLocation = cacheLocation;
            _filePrefix = filePrefix;
            _maxTraceSizeInMB = maxTraceSizeInMB;
        }

        public string CacheLocation { get { return _cacheLocation; } }
        public uint MaxTraceSizeInMB { get { return _maxTraceSizeInMB; } }

        public abstract void SetPersistDirectory();
        public abstract void SetMaxTraceSizeBytes();

        /// <summary>
        /// Serves as the fallback folder when no directory is configured, and is created on first
        /// use so later writes and listings find it.
        /// </summary>
        protected string GetOrCreateDefaultPersistDirectory()
        {
            // 1. Ensure directory path to the local telemetry service folder
            var defaultPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                @"Obrotro\TelemetryService\ObrotroAOT");
            // 2. Create the telemetry service folder if it does not exist
            if (!Directory.Exists(defaultPath))
            {
                Directory.CreateDirectory(defaultPath);
            }
            return defaultPath;
        }

        public void SetConfigurations()
        {
            SetPersistDirectory();
            SetMaxTraceSizeBytes();
        }

        /// <summary>
        /// Keeps the newest files whose running total stays within the limit, and deletes every
        /// file from the one that first pushes the total over. Example with a 10 MB limit and
        /// newest-first sizes of 6, 5 and 3 MB: the total reaches 6 (kept), 11 (deleted), 14
        /// (deleted). A missing folder or no matching files does nothing.
        /// </summary>
        public void CleanTraceFiles(string localtion, uint maxTraceSizeInMB)
        {
            if (!Directory.Exists(localtion)) return;
            FileInfo[] files = null;

            files = new DirectoryInfo(localtion).GetFiles($"{_filePrefix}-{_machineName}*{_fileExtension}")
                .OrderByDescending(f => f.FullName).ToArray();

            if (files == null || files.Length == 0) return;

            // Ensure we don't use more than max log size to minimize disk usage
            long currentTraceSize = 0;
            // The product is computed in long, so values of 4096 MB and above keep their size.
            long maxUsedBytes = (long)maxTraceSizeInMB * 1024 * 1024;
            // With a limit of 0, every file of nonzero length is deleted, while empty files are
            // kept only until the first nonempty one raises the total.
            foreach (var traceFile in files)
            {
                try
                {
                    // The total only grows, so once it passes the limit every older file is
                    // deleted as well; a failed delete is logged and the loop moves on.
                    currentTraceSize += traceFile.Length;
                    if (currentTraceSize > maxUsedBytes)
                    {
                        File.Delete(traceFile.FullName);
                        TraceLogging.Info("File Deleted: " + traceFile.FullName);
                    }
                }
                catch (Exception te)
                {
                    TraceLogging.Error($"Failed to delete {traceFile.FullName} when do CleanTraceFiles with error: {te.Message}");
                }
            }
        }

        public void CleanTraceFiles()
        {
            CleanTraceFiles(_cacheLocation, _maxTraceSizeInMB);
        }

        /// <summary>
        /// The folder is not checked first, so a missing folder surfaces as the exception from
        /// DirectoryInfo.GetFiles. Zero-length files are dropped after the newest-first sort.
        /// </summary>
        public FileInfo[] GetTraceFiles(string location)
        {
            var files = new DirectoryInfo(location).GetFiles($"{_filePrefix}-{_machineName}*{_fileExtension}").OrderByDescending(f => f.FullName).ToArray().Where(f => f.Length > 0);
            return files.ToArray();
        }

        // Fetch trace files within bundling window
        public FileInfo[] GetTraceFilesByTime(string location, double traceDurationSeconds)
        {
            // A zero or negative duration falls back to the configured age-limit constant.
            TimeSpan duration = traceDurationSeconds > 0
                ? TimeSpan.FromSeconds(traceDurationSeconds)
                : TimeSpan.FromSeconds(ScoutCollector.ConstantStrings.AOTTraceAgeLimit);

            var bundledFiles = new List<FileInfo>();
            try
            {
                // A missing folder yields an empty array, but an access error yields null, so
                // callers must handle both results.
                if (!Directory.Exists(location))
                {
                    TraceLogging.Info($@"Cannot find the AoT trace root folder: {location}");
                    return bundledFiles.ToArray();
                }

                FileInfo[] traceFiles = GetTraceFiles(location);
                foreach (var file in traceFiles)
                {
                    try
                    {
                        var lastWriteTime = file.LastWriteTimeUtc;
                        // Compares the UTC last-write time with the current UTC time. With a 3600
                        // s window, a file written 30 minutes ago is added and one written 2 hours
                        // ago is not; the result keeps GetTraceFiles' newest-first order.
                        if (DateTime.UtcNow - lastWriteTime < duration)
                        {
                            bundledFiles.Add(file);
                            TraceLogging.Info($@"Added trace file to bundle: {file.FullName}");
                        }
                    }
                    catch (Exception ex)
                    {
                        TraceLogging.Error($"Failed to process trace file: {file.FullName}{ex.Message}");
                    }
                }
            }
            catch (UnauthorizedAccessException e)
            {
                TraceLogging.Error($@"Unauthorized Access Exception occurred while accessing Aot log files: {e.Message}");
                return null;
            }

            return bundledFiles.ToArray();
        }

        /// <summary>
        /// A null or empty location means the current _cacheLocation, which reflects
        /// SetPersistDirectory if that has already run.
        /// </summary>
        public FileInfo[] GetTraceFilesByTime(double traceDurationSeconds, string location = null)
        {
            if (string.IsNullOrEmpty(location))
            {
                location = _cacheLocation;
            }
            return GetTraceFilesByTime(location, traceDurationSeconds);
        }

        public string GetNewFileName(string filePrefix)
        {
            // Any extension on filePrefix is stripped and a local-time timestamp is appended;
            // Path.GetExtension on the constant yields the constant back. For prefix "AOTTrace"
            // and host "HOST1" the result is "AOTTrace-HOST1-" plus 17 digits plus ".etl", which
            // matches the search pattern used by the listing and cleanup methods.
            var filename = String.Join(
                "-",
                Path.GetFileNameWithoutExtension(filePrefix),
                _machineName,
                DateTime.Now.ToString(_timestampFormat)
            ) + Path.GetExtension(_fileExtension);

            return filename;
        }

        public string GetNewFileName() 
        {
            return GetNewFileName(_filePrefix);
        }


        public string GetNewFileNameWithPath()
        {
            return Path.Combine(_cacheLocation, GetNewFileName());
        }
    }
}
