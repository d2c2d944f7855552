/*
 * Buffers trace items as a JSON array written through GZip into in-memory segments. It rotates to
 * a new segment when the byte count of the wrapper in front of the GZip stream passes a threshold,
 * or when an item's time passes the segment's switch time. AddTraceItem drives this: EnsureActive
 * finishes and replaces the current segment when needed, then the item is serialized into the open
 * array. A finished segment goes either to files through TraceCache, when a persist directory is
 * configured, or into an in-memory queue trimmed by total size and age. SetConfiguration settles
 * the destination and the limits; items added before it use the constructor defaults, which have
 * caching on and no cache location set.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.IO;
using System.IO.Compression;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Telemetry.Collection;
using System.Net.Http.Headers;

namespace Telemetry.Tracing
{
    /// <summary>
    /// Memory stream holding one segment's bytes plus the times of its first and last items; it
    /// starts with 40960 bytes of capacity.
    /// </summary>
    public class CompressedBufferSegment : MemoryStream
    {
        public CompressedBufferSegment() : base(1024 * 40)
        {
            // InitializeNewSegment overwrites this with the first item's time, so segments are
            // dated by trace time rather than by the clock.
            this.StartTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Forwards to the base property; FinishCurrentSegment sets it to trim a queued segment.
        /// </summary>
        public override int Capacity
        {
            get
            {
                return base.Capacity;
            }
            set
            {
                base.Capacity = value;
            }
        }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
    }

    public class CompressedTraceStream
    {
        private CompressedBufferSegment _currentSegment;
        /// <summary>
        /// Disposed at the end of each segment so the GZip data is complete before the segment is
        /// saved or queued.
        /// </summary>
        private GZipStream _compressedStream;
        /// <summary>
        /// Outermost stream the JSON writer writes to; its Count is compared with _switchDataSize,
        /// and bytes reach it before compression.
        /// </summary>
        private MonitoringStream _monitorStream;
        private readonly JsonSerializer _serializer;
        private JsonWriter _jsonWriter;
        /// <summary>
        /// Trace time after which the next item opens a new segment.
        /// </summary>
        private DateTime _nextSwitchTime;

        private TimeSpan _switchTimeSpan;
        // 100KB limit per segment, estimated 90% compression assumed.  
        private const int estimatedCompressionPercentage = 90;
        /// <summary>
        /// Threshold for Count on _monitorStream: 800000 from the constructor, lowered to
        /// _dataSizeLimit when the configured limit is smaller.
        /// </summary>
        private int _switchDataSize;

        // 100MB limit
        private int _dataSizeLimit = 1024 * 1024 * 100;
        /// <summary>
        /// Used to drop old queued segments, as the default look-back when a duration of zero or
        /// less is passed, and as the cap on slice duration.
        /// </summary>
        private TimeSpan _dataAgeLimit = TimeSpan.FromSeconds(ScoutCollector.ConstantStrings.AOTTraceAgeLimit);
        /// <summary>
        /// Finished segments in completion order, oldest at the head; used only when caching is
        /// off.
        /// </summary>
        private readonly Queue<CompressedBufferSegment> _bufferQueue = new Queue<CompressedBufferSegment>();

        private bool _isCachingEnabled;
        private readonly TraceCache _cache = new TraceCache();
        /// <summary>
        /// Null until SetConfiguration finds a persist directory.
        /// </summary>
        private string _cacheLocation;

        /// <summary>
        /// Always true here, so the GZip branches are the ones that run.
        /// </summary>
        private readonly bool _isCompressed = true;

        /// <summary>
        /// Defaults are an 800000-byte switch threshold, 60-second segments and caching on;
        /// SetConfiguration may change all three.
        /// </summary>
        public CompressedTraceStream()
        {
            this._switchDataSize = 100000 * 8;
            this._switchTimeSpan = TimeSpan.FromSeconds(60f);
            this._isCachingEnabled = true;
            this._serializer = new JsonSerializer();
        }

        /// <summary>
        /// Create a new buffer segment
        /// </summary>
        private void InitializeNewSegment(DateTime currentTraceItemTime)
        {
            this._currentSegment = new CompressedBufferSegment();
            if (_isCompressed)
            {
                // leaveOpen is true, so disposing the GZip stream at the end of a segment writes
                // the GZip trailer but leaves the MemoryStream readable for saving or queueing.
                this._compressedStream = new GZipStream(this._currentSegment, CompressionLevel.Optimal, true);
                this._monitorStream = new MonitoringStream(this._compressedStream);
            }
            else
            {
                this._monitorStream = new MonitoringStream(this._currentSegment);
            }

            // AutoFlush passes each write straight into the stream chain, so the wrapper's count
            // grows as items are serialized rather than only when the writer's buffer fills.
            var streamWriter = new StreamWriter(this._monitorStream) { AutoFlush = true };
            this._jsonWriter = new JsonTextWriter(streamWriter);
            // Every segment holds one JSON array; FinishCurrentSegment closes it, and
            // GetEnumerator reads it back token by token.
            this._jsonWriter.WriteStartArray();
            this._currentSegment.StartTime = currentTraceItemTime;
            // With the 60-second default, a segment opened by an item at time T takes items
            // stamped up to T+60s, and a later item triggers a switch.
            this._nextSwitchTime = currentTraceItemTime + this._switchTimeSpan;
        }

        /// <summary>
        /// Save the current buffer segment to file if caching is enabled, otherwise put it into the in-memory queue
        /// </summary>
        private void FinishCurrentSegment()
        {
            // Nothing to do.
            if ((object)this._jsonWriter == null || this._jsonWriter.WriteState == WriteState.Start)
            {
                // After InitializeNewSegment the writer is already inside an array, so this
                // returns only before the first segment exists.
                return;
            }

            // Order matters: ending the array and flushing push the last JSON text into GZip, and
            // only then does disposing GZip write its final block and trailer into the segment.
            this._jsonWriter.WriteEndArray();
            this._jsonWriter.Flush();
            this._compressedStream?.Dispose();

            if (_isCachingEnabled)
            {
                try
                {
                    // Passes a tenth of the total limit as the size argument, which is 10 MB under
                    // the 100 MB default.
                    this._cache.SaveTraceToFile(_cacheLocation, this._currentSegment, _isCompressed, _dataSizeLimit / 10);
                    // If the total trace size exceeds its limit, clean old trace files.
                    if (this._cache.currentTraceSize > _dataSizeLimit)
                    {
                        // Cleanup runs only once the running total tracked by the cache passes the
                        // limit.
                        this._cache.CleanTraceFiles(_cacheLocation, _dataSizeLimit);
                    }
                }
                catch (Exception e)
                {
                    TraceLogging.Error("AOTListener: SaveTraceToFile error: " + e.Message);
                }
                // The segment is dropped whether or not saving succeeded; a failure is only
                // logged.
                this._currentSegment = null;
                return;
            }

            this._bufferQueue.Enqueue(this._currentSegment);
            Console.WriteLine(this._currentSegment.Length);
            // Shrinks the buffer to the bytes actually used, so queued segments keep no spare
            // capacity.
            this._currentSegment.Capacity = (int)this._currentSegment.Length;
            this._currentSegment = null;
            // Total compressed bytes in the queue, including the segment just added.
            int size = (int)this._bufferQueue.Sum(x => x.Length);

            // Example: with a 100 MB limit and queued segments of 60, 30 and 20 MB, size 110 drops
            // the 60 MB head and leaves 50 MB; a lone segment larger than the limit would be
            // dropped too.
            while (size > this._dataSizeLimit)
            {
                CompressedBufferSegment head = this._bufferQueue.Dequeue();
                Console.WriteLine("length is {0} dropping {1}", size, head.Length);
                size -= (int)head.Length;
            }

            // Removes expired segments only from the head and stops at the first one whose last
            // item is newer than the cutoff; EndTime is trace time, while the cutoff comes from
            // the current clock.
            var oldestValidDataTime = DateTime.UtcNow - _dataAgeLimit;
            while (this._bufferQueue.Count > 0 && this._bufferQueue.Peek().EndTime < oldestValidDataTime)
            {
                Console.WriteLine("Dropping due to time {0}", this._bufferQueue.Peek().Length);
                this._bufferQueue.Dequeue();
            }
        }

        /// <summary>
        /// Add a new trace item to the current segment
        /// </summary>
        public void AddTraceItem(TraceItem item)
        {
            // EnsureActive must run first: it may close the segment and open a new one, and it
            // records this item's time as EndTime before the item is written.
            this.EnsureActive(item.Time);
            this._serializer.Serialize(this._jsonWriter, item);
        }

        /// <summary>
        /// If the current segment hasn't started or should be switched, finish the current segment and start a new one
        /// </summary>
        private void EnsureActive(DateTime currentTraceItemTime)
        {
            if (this._currentSegment == null)
            {
                this.InitializeNewSegment(currentTraceItemTime);
            }
            else if (this._monitorStream.Count > this._switchDataSize || this._nextSwitchTime < currentTraceItemTime)
            {
                // Both tests run before the item is written, so a segment can pass _switchDataSize
                // by one item, and time switches follow item times, not the clock.
                this.FinishCurrentSegment();
                this.InitializeNewSegment(currentTraceItemTime);
            }

            // The last added item's time, which the age trimming in FinishCurrentSegment compares
            // against.
            this._currentSegment.EndTime = currentTraceItemTime;
        }

        /// <summary>
        /// Ends the array and closes the GZip stream without saving or queueing the segment;
        /// clearing _compressedStream makes a second call do nothing.
        /// </summary>
        private void EnsureClosed()
        {
            if (this._compressedStream != null)
            {
                this._jsonWriter.WriteEndArray();
                if (_isCompressed)
                {
                    this._compressedStream.Close();
                }
                this._compressedStream = null;
            }
        }

        /// <summary>
        /// Get an enumerator for all trace items in the in-memory queue
        /// </summary>
        public IEnumerator<TraceItem> GetEnumerator()
        {
            // As this is an iterator, this step runs on the first MoveNext, not at the call; it
            // closes the open segment, and only when caching is off does that segment join the
            // queue, so file-saved segments never appear here.
            this.FinishCurrentSegment();

            // Snapshot, so the loop does not read the live queue.
            CompressedBufferSegment[] queues = this._bufferQueue.ToArray();
            foreach (CompressedBufferSegment segment in queues)
            {
                // Writing left the position at the end, so the segment is rewound before
                // decompressing.
                segment.Seek(0, SeekOrigin.Begin);
                StreamReader reader = null;
                if (_isCompressed)
                {
                    reader = new StreamReader(new GZipStream(segment, CompressionMode.Decompress));
                }
                else
                {
                    reader = new StreamReader(segment);
                }

                var jsonReader = new JsonTextReader(reader);
                // The first Read lands on StartArray and the second on the first item's
                // StartObject, or on EndArray for an empty segment, which skips the loop.
                jsonReader.Read();
                jsonReader.Read();

                while (jsonReader.TokenType != JsonToken.EndArray)
                {
                    TraceItem item = this._serializer.Deserialize<TraceItem>(jsonReader);
                    // Deserialize leaves the reader on the item's EndObject; this Read moves to
                    // the next StartObject or to the closing EndArray.
                    jsonReader.Read();
                    yield return item;
                }
            }

            yield break;
        }


        /// <summary>
        /// Set the maximum size and maximum time span of the current trace
        /// </summary>
        public void SetConfiguration()
        {
            TraceListenerParameter traceListenerParameter = ListenerParameterParser.GetTraceParams();
            if (traceListenerParameter == null)
            {
                // Without parameters, caching still turns on, using a directory under the common
                // application data folder that is created if missing.
                traceListenerParameter = new TraceListenerParameter();
                string commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                string persistDirectory = Path.Combine(commonAppData, @"Obrotro\TelemetryService\ObrotroAOT");
                if (!Directory.Exists(persistDirectory))
                {
                    Directory.CreateDirectory(persistDirectory);
                }

                traceListenerParameter.persistDirectory = persistDirectory;
            }

            if (traceListenerParameter.maxSizeBytes.HasValue)
            {
                int maxSizeBytes = traceListenerParameter.maxSizeBytes.Value;
                this._dataSizeLimit = maxSizeBytes;

                // A segment may not grow past the whole limit; for example, a 500000-byte limit
                // lowers the 800000 threshold to 500000.
                if (this._switchDataSize > this._dataSizeLimit)
                {
                    this._switchDataSize = this._dataSizeLimit;
                }
            }

            if (!string.IsNullOrEmpty(traceListenerParameter.persistDirectory))
            {
                this._isCachingEnabled = true;
                this._cacheLocation = traceListenerParameter.persistDirectory;
                // Sets the cache's running size from the persist location before any new segment
                // is saved there.
                this._cache.SetCurrentTraceSize(_cacheLocation);

                if (traceListenerParameter.sliceDurationSeconds.HasValue)
                {
                    int sliceDurationSeconds = traceListenerParameter.sliceDurationSeconds.Value;
                    // The slice setting applies only when caching is on, and a slice longer than
                    // the age limit is ignored, keeping the previous switch span.
                    if (sliceDurationSeconds <= this._dataAgeLimit.TotalSeconds)
                    {
                        this._switchTimeSpan = TimeSpan.FromSeconds(sliceDurationSeconds);
                    }
                }
            }
            else
            {
                // Without a persist directory, finished segments go to the in-memory queue.
                this._isCachingEnabled = false;
            }

        }

        public bool IsCachingEnabled()
        {
            return this._isCachingEnabled;
        }

        /// <summary>
        /// Get a list of all trace files with time less than the given time
        /// </summary>
        public FileInfo[] GetTraceFilesByTime(double traceDurationSeconds)
        {
            // Durations of zero or less fall back to the age limit.
            TimeSpan traceDuration = traceDurationSeconds > 0 ? TimeSpan.FromSeconds(traceDurationSeconds) : this._dataAgeLimit;

            System.Collections.Generic.List<FileInfo> tracefiles = new System.Collections.Generic.List<FileInfo>();
             FileInfo[] traceFileList;
             try
             {
                // Only an access error while listing returns an empty array; any other exception
                // from the listing reaches the caller.
                traceFileList = this._cache.GetTraceFiles(_cacheLocation);
             }
             catch (UnauthorizedAccessException e)
             {
                TraceLogging.Error("Unauthorized Access Exception occurred while accessing Aot log files: " + e.Message);
                return new FileInfo[0];
             }
             foreach (FileInfo file in traceFileList)
             {
                 try
                 {
                     DateTime time = file.LastWriteTimeUtc;
                     // Example: with 3600 seconds, a file last written 30 minutes ago is kept and
                     // one written 2 hours ago is not; only the last write time decides.
                     if (DateTime.UtcNow - time < traceDuration)
                     {
                         tracefiles.Add(file);
                         TraceLogging.Info($"Added trace file to bundle: {file.FullName}");
                     }
                 }
                 catch (Exception e)
                 {
                     // A file that fails is logged and skipped so the remaining files are still
                     // returned.
                     TraceLogging.Error("Failed to process trace file: " + file.FullName + e.Message);
                 }
             }

            return tracefiles.ToArray();
        }

        public bool IsValidTraceItem(double traceDurationSeconds, DateTime itemTime)
        {
            // Same duration rule as GetTraceFilesByTime; the comparison below is strict, so an
            // item exactly at the cutoff is rejected.
            TimeSpan traceDuration = traceDurationSeconds > 0 ? TimeSpan.FromSeconds(traceDurationSeconds) : this._dataAgeLimit;
            DateTime standardTime = DateTime.UtcNow - traceDuration;
            if (itemTime > standardTime)
            {
                return true;
            }
            return false;
        }
    }
}
