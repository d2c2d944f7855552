/*
 * Tails trace log files for a list of stores and streams each complete E2ETraceEvent record to a
 * log server in near real time. StartCollection records the store list in lastResult and starts
 * two tasks that share one cancellation token. One is a polling loop that every 3 seconds reads
 * the bytes appended since the offset kept in filePositions, turns each event's XML into a
 * RealTimeAoTMsg and queues it on the static instance. The other drains that queue through
 * AOTEventsSender. StopCollection cancels the token and waits for both tasks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Telemetry;
using Telemetry.Collection;
using System.Xml.Linq;

namespace Telemetry.Tracing
{
    // send it realtime to Aot Server
    public class RealTimeAOTTraceForSTF
    {
        /// <summary>
        /// Keyed by full file path, it holds the byte offset where the next read begins. It is
        /// static, so all instances share it. An entry is removed only when opening the file for
        /// reading throws FileNotFoundException.
        /// </summary>
        private static readonly Dictionary<string, long> filePositions = new Dictionary<string, long>();
        protected bool _isRealTimeAOTEnabled;
        private Task _collectionTask;
        private Task _eventsSendTask;
        /// <summary>
        /// The same queue object is handed to _aotEventsSender, which consumes it; AddMsgToQueue is
        /// the producer.
        /// </summary>
        private readonly ConcurrentQueue<RealTimeAoTMsg> _bufferQueue;
        private readonly AOTEventsSender _aotEventsSender;
        private CancellationTokenSource _cancellationTokenSource;
        public bool isSessionStarted = false;
        /// <summary>
        /// ProcessE2ETraceEvent enqueues through this instance, so parsed messages land in this
        /// object's queue whichever instance runs the polling loop.
        /// </summary>
        public static readonly RealTimeAOTTraceForSTF instance = new RealTimeAOTTraceForSTF();

        /// <summary>
        /// The polling loop reads this on every pass, so replacing it while running changes which
        /// stores the next pass scans.
        /// </summary>
        private LogServerStores lastResult;

        /// <summary>
        /// Keys are matched as case-insensitive substrings of the SubType name, not as whole
        /// values.
        /// </summary>
        private static Dictionary<string, string> levelMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        { "always", "ALWAYS" },
        { "failure", "FAILURE" },
        { "error", "ERROR" },
        { "warn",  "WARN" },
        { "info",  "INFO" },
        { "verbose","VERBOSE" }
    };

        /// <summary>
        /// Null or empty messages are dropped, which also discards events that have no
        /// ApplicationData element. The oldest entry is removed only when the count exceeds 10000,
        /// so with one producer the queue settles at 10001 entries after the enqueue.
        /// </summary>
        public void AddMsgToQueue(RealTimeAoTMsg msg)
        {
            if (string.IsNullOrEmpty(msg.Message))
            {
                return;
            }

            if (_bufferQueue.Count > 10000)
            {
                TraceLogging.Info("Buffer queue is full, removing the first element");
                // Buffer queue is FIFO queue holds at most 10000 AoT records.
                _bufferQueue.TryDequeue(out RealTimeAoTMsg tmp);
            }

            _bufferQueue.Enqueue(msg);
        }

        public RealTimeAOTTraceForSTF()
        {
            _bufferQueue = new ConcurrentQueue<RealTimeAoTMsg>();
            _aotEventsSender = new AOTEventsSender(_bufferQueue, "StoreFront");
        }

        /// <summary>
        /// While running, this only swaps the store list: a result that differs from lastResult
        /// replaces it, and if lastResult ends up null, collection stops. When not running, a null
        /// result starts default monitoring only if fromPowerShellorRegistry is set. lastResult is
        /// assigned before the enabled and endpoint check, so it keeps the new value even when
        /// collection is not started.
        /// </summary>
        public void StartCollection(LogServerStores result, bool fromPowerShellorRegistry = false)
        {
            if (isSessionStarted)
            {
                TraceLogging.Warning("StartCollection for STF: Already started");
                if (lastResult != null && !lastResult.Equals(result))
                {
                    TraceLogging.Info("StartCollection change from " + lastResult.LogServer);
                    lastResult = result;
                    TraceLogging.Info("StartCollection change to " + lastResult?.LogServer);
                }
                if (lastResult == null)
                {
                    TraceLogging.Info("StartCollection for STF: lastResult is empty or null after update, cancel task");
                    StopCollection();
                    isSessionStarted = false;
                }
                return;
            }

            TraceLogging.Warning("StartCollection for STF: Begin");
            if (result == null)
            {
                if (fromPowerShellorRegistry)
                {
                    TraceLogging.Info("StartCollection for STF: result is null but this is from PowerShell or registry, using default value to monitor");
                    // The default monitors one store with a single wildcard pattern under a fixed
                    // install path and sends to the configured endpoint.
                    List<StoreInfo> stores = new List<StoreInfo>
                    {
                        new StoreInfo
                        {
                            StoreName = "Store",
                            FileList = new List<string>
                            {
                                @"C:\Program Files\Obrotro\Receiver StoreFront\Admin\trace\Store*.svclog"
                            }
                        }
                    };
                    lastResult = new LogServerStores { LogServer = RealtimeAOTCollectSettings.Instance.AotDataStoreEndpoint, Stores = stores };
                }
                else
                {
                    TraceLogging.Info("StartCollection for STF: log stores info is null, do nothing.");
                    return;
                }
            }
            else
            {
                lastResult = result;
            }
            try
            {
                // Returning here leaves isSessionStarted false and starts no tasks.
                if (!RealtimeAOTCollectSettings.Instance.IsRealTimeAOTEnabled || string.IsNullOrEmpty(RealtimeAOTCollectSettings.Instance.AotDataStoreEndpoint))
                {
                    TraceLogging.Info("StartCollection for STF: RealTimeAOT is not enabled or AotDataStoreEndpoint is empty.");
                    return;
                }

                StopCollection();
                _cancellationTokenSource = new CancellationTokenSource();
                // Both tasks use the token of the same source, so cancelling it ends both; this
                // happens from StopCollection or from the polling loop's error path.
                _collectionTask = Task.Run(() => StartSTFSession(_cancellationTokenSource.Token));

                // send events
                _eventsSendTask = Task.Run(() => StartSendEvents(_cancellationTokenSource.Token));

                isSessionStarted = true;
            }
            catch (Exception e)
            {
                TraceLogging.Error($"StartCollection for STF: exception : {e.Message}");
            }
        }

        /// <summary>
        /// Cancellation surfacing as TaskCanceledException is logged as a normal stop. Any other
        /// failure is logged and ends only this task, without cancelling the polling task.
        /// </summary>
        private async Task StartSendEvents(CancellationToken cancellationToken)
        {
            try
            {
                TraceLogging.Info("StartSendEvents for STF: Begin");
                await _aotEventsSender.ProcessQueue(cancellationToken);
                TraceLogging.Info("StartSendEvents for STF: End");
            }
            catch (TaskCanceledException)
            {
                TraceLogging.Info("StartSendEvents: canceled by request.");
            }
            catch (Exception e)
            {
                TraceLogging.Info($"StartSendEvents: exception : {e}");
            }
        }

        /// <summary>
        /// The sleep comes before each scan, so the first scan runs about 3 seconds after start.
        /// Cancellation is checked only between passes, so StopCollection's Wait can block for
        /// about one sleep plus one scan. An exception reaching here ends the loop, cancels the
        /// token so the sender stops too, and clears isSessionStarted so StartCollection can run
        /// again.
        /// </summary>
        private void StartSTFSession(CancellationToken cancellationToken)
        {
            try
            {
                TraceLogging.Info("StartSTFSession: Begin to monitor: " + string.Join(",", lastResult.Stores.Select(x => x.StoreName)));
                while (!cancellationToken.IsCancellationRequested)
                {
                    System.Threading.Thread.Sleep(3000);
                    MonitorStores(lastResult.Stores);
                }
                TraceLogging.Info("StartSTFSession: End");
            }
            catch (Exception ex)
            {
                TraceLogging.Error($"StartSTFSession: exception : " + ex.Message + ". Cancel related sending task now.");
                _cancellationTokenSource?.Cancel();
                isSessionStarted = false;
            }
        }

        private void MonitorStores(List<StoreInfo> stores)
        {
            foreach (var store in stores)
            {
               MonitorStoreFiles(store);
            }
        }

        private void MonitorStoreFiles(StoreInfo store)
        {
            foreach (var path in store.FileList)
            {
                ProcessFilesInDirectory(store.StoreName, path);
            }
        }

        /// <summary>
        /// Each FileList entry is a directory plus a file-name pattern: a path ending in
        /// "trace\Store*.svclog" splits into that directory and "Store*.svclog" for
        /// Directory.GetFiles. A missing directory is skipped without logging.
        /// </summary>
        private void ProcessFilesInDirectory(string storeName, string filePath)
        {
            string directory = Path.GetDirectoryName(filePath);
            string searchPattern = Path.GetFileName(filePath);

            if (!Directory.Exists(directory))
                return;

            foreach (string file in Directory.GetFiles(directory, searchPattern))
            {
                try
                {
                    TryProcessLogFile(storeName, file);
                }
                catch (IOException)
                {
                    TraceLogging.Info("File " + file + " was deleted before it could be processed.");
                }
            }
        }

        private void TryProcessLogFile(string storeName, string file)
        {
            try
            {
                ProcessLogFile(storeName, file);
            }
            catch (Exception ex)
            {
                TraceLogging.Error($"Failed to process file {file}: {ex.Message}");
            }
        }

        /// <summary>
        /// Scanning left to right, it returns each complete block from the opening tag
        /// (case-insensitive, attributes allowed) through its closing tag, and stops at the first
        /// block that lacks a closing tag. Example: "&lt;E2ETraceEvent
        /// a='1'&gt;x&lt;/E2ETraceEvent&gt;&lt;E2ETraceEvent&gt;y" yields only the first block; an
        /// empty line yields an empty list.
        /// </summary>
        public static List<string> FindE2ETraceEvents(string line)
        {
            var result = new List<string>();
            int startIndex = 0;
            while (startIndex < line.Length)
            {
                int begin = line.IndexOf("<E2ETraceEvent", startIndex, StringComparison.OrdinalIgnoreCase);
                if (begin == -1)
                    break;

                // The '>' ends the opening tag, so the closing-tag search starts after any
                // attributes.
                int end = line.IndexOf('>', begin);
                if (end == -1)
                    break;
                end++; // move past '>'
                
                int closeTag = line.IndexOf("</E2ETraceEvent>", end, StringComparison.OrdinalIgnoreCase);
                if (closeTag == -1)
                    break;
                int fullEnd = closeTag + "</E2ETraceEvent>".Length;

                // Add the <E2ETraceEvent>...</E2ETraceEvent>
                result.Add(line.Substring(begin, fullEnd - begin));

                // Move on to find the next <E2ETraceEvent>
                startIndex = fullEnd;
            }

            return result;
        }

        /// <summary>
        /// On first sight the offset is set to the file's current length, so earlier content is
        /// never sent and only later appends are read. A file now shorter than its stored offset is
        /// taken as rewritten and read from 0. Example: first seen at 5000 bytes, the offset is
        /// 5000; at 5600 bytes, bytes 5000 to 5600 are read; at 300 bytes, the offset resets and
        /// all 300 are read.
        /// </summary>
        private static void ProcessLogFile(string storeName, string path)
        {
            if (!File.Exists(path))
            {
                TraceLogging.Info("[Warning] File does not exist: " + path);
                return;
            }
            long fileSize = 0;
            try
            {
                // Opens with ReadWrite and Delete sharing so the length can be read while the
                // writing process still holds the file open.
                using (var openFile = new FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete))
                {
                    fileSize = openFile.Length;
                }
            }
            catch (Exception ex)
            {
                TraceLogging.Warning($"[{storeName}] Could not access file size for {path}: {ex.Message}");
                return;
            }

            if (!filePositions.TryGetValue(path, out long lastPosition))
            {
                TraceLogging.Info($"First time processing file: {path}");
                lastPosition = fileSize;
                filePositions[path] = lastPosition;
            }
            else if (fileSize < lastPosition)
            {
                TraceLogging.Info($"File size is smaller than last recorded position. Assuming file was overwritten: {path}");
                lastPosition = 0;
                filePositions[path] = lastPosition;
            }

            ProcessFileContent(path, lastPosition, storeName);
        }

        // Main processing logic once the file is deemed new or overwritten
        private static void ProcessFileContent(string path, long lastPos, string storeName)
        {
            // Reads from the stored offset to the end as UTF-8. Whitespace-only new text returns
            // without moving the offset.
            try
            {
                using (var fs = new FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete))
                {
                    // Offsets are byte positions, so the stored value must come from the stream
                    // position, not from character counts of the decoded text.
                    fs.Seek(lastPos, System.IO.SeekOrigin.Begin);
                    using (var reader = new StreamReader(fs, System.Text.Encoding.UTF8))
                    {
                        string newContent = reader.ReadToEnd();
                        if (string.IsNullOrWhiteSpace(newContent))
                            return; // no new content, exit

                        TraceLogging.Info("[New Content] " + newContent);
                        ProcessContentDetails(newContent, storeName, path, fs);
                    }
                }
            }
            catch (FileNotFoundException)
            {
                TraceLogging.Warning($"[{storeName}] File deleted before read: {path}");
                // Without an offset, the file counts as first seen if it reappears, so its content
                // at that moment is skipped.
                filePositions.Remove(path);
            }
            catch (IOException ioEx)
            {
                TraceLogging.Warning($"[{storeName}] IO exception when reading {path}: {ioEx.Message}");
            }
            catch (UnauthorizedAccessException uaEx)
            {
                TraceLogging.Warning($"[{storeName}] Unauthorized access to {path}: {uaEx.Message}");
            }
            catch (Exception ex)
            {
                TraceLogging.Error($"[Unexpected] Failed to read {path}: {ex.Message}");
            }
        }

        /// <summary>
        /// If no complete event is found, this returns before UpdateFilePosition, so the same bytes
        /// are reread on later passes until a block completes. Otherwise the offset moves to
        /// fs.Position after the events are queued. The first event that throws ends the batch:
        /// later events in this read are not queued, errorCount becomes 1 and the offset still
        /// advances.
        /// </summary>
        private static void ProcessContentDetails(string newContent, string storeName, string path, FileStream fs)
        {
            int successCount = 0, errorCount = 0;

            // Parse each block into XML
            try
            {
                List<string> e2etraceEvents = FindE2ETraceEvents(newContent);

                if (e2etraceEvents.Count == 0)
                {
                    TraceLogging.Warning($"No E2ETraceEvent found in the new content.");
                    return;
                }
                TraceLogging.Info("[E2ETraceEvent Count] " + e2etraceEvents.Count);

                string fileName = Path.GetFileName(path);
                int digitIndex = fileName.IndexOfAny("0123456789".ToCharArray());
                // The trace class is the file name up to its first digit, so "Store12.svclog"
                // gives "Store". A name without digits gives the name minus its extension, so
                // "Store.svclog" also gives "Store".
                string traceClass = digitIndex >= 0 ? fileName.Substring(0, digitIndex) : Path.GetFileNameWithoutExtension(fileName);

                foreach (var e2eTraceEvent in e2etraceEvents)
                {
                    ProcessE2ETraceEvent(e2eTraceEvent, storeName, traceClass);
                    successCount++;
                }
            }
            catch (Exception ex)
            {
                // XML parse failed => skip this block
                TraceLogging.Error($"Failed to parse XML ({path}): {ex.Message}");
                errorCount++;
            }

            UpdateFilePosition(path, successCount, errorCount, fs);
        }

        /// <summary>
        /// System and ApplicationData are found by local name in any namespace, then System's
        /// children are read in System's default namespace. A missing System element logs and
        /// queues nothing, though the caller still counts it as a success. Message is the combined
        /// text of ApplicationData and all its descendants; missing elements or attributes leave
        /// fields null.
        /// </summary>
        private static void ProcessE2ETraceEvent(string e2eTraceEvent, string storeName, string traceClass)
        {
            var xmlDoc = XDocument.Parse(e2eTraceEvent);
            XNamespace defaultNs = xmlDoc.Root.GetDefaultNamespace();
            var systemElem = xmlDoc.Root.Elements().FirstOrDefault(el => el.Name.LocalName == "System");
            if (systemElem == null)
            {
                TraceLogging.Error("Cannot find System element.");
                return;
            }

            XNamespace sysNs = systemElem.GetDefaultNamespace();
            string level = GetLevelFromSystemElement(systemElem, sysNs);

            RealTimeAoTMsg msg = new RealTimeAoTMsg
            {
                TimeStamp = Utils.ConvertToUtc(systemElem.Element(sysNs + "TimeCreated")?.Attribute("SystemTime")?.Value),
                Source = storeName,
                Message = xmlDoc.Root.Elements().FirstOrDefault(e => e.Name.LocalName == "ApplicationData")?.Value,
                Level = level,
                Module = systemElem.Element(sysNs + "Source")?.Attribute("Name")?.Value,
                ProcessName = systemElem.Element(sysNs + "Execution")?.Attribute("ProcessName")?.Value,
                ProcessId = systemElem.Element(sysNs + "Execution")?.Attribute("ProcessID")?.Value,
                Thread = systemElem.Element(sysNs + "Execution")?.Attribute("ThreadID")?.Value,
                SessionId = systemElem.Element(sysNs + "Correlation")?.Attribute("ActivityID")?.Value,
                Cpu = "",
                Class = traceClass
            };
            instance.AddMsgToQueue(msg);
        }

        /// <summary>
        /// The first levelMap key, in enumeration order, found anywhere in the SubType name decides
        /// the level: "Warning" gives "WARN" and "Information" gives "INFO". An unmatched name is
        /// returned unchanged, and a missing one as null.
        /// </summary>
        private static string GetLevelFromSystemElement(System.Xml.Linq.XElement system, System.Xml.Linq.XNamespace sysNs)
        {
            // Check <System>/<SubType Name="...">
            string levelValue = system.Element(sysNs + "SubType")?.Attribute("Name")?.Value;

            if (!string.IsNullOrEmpty(levelValue))
            {
                foreach (var kvp in levelMap)
                {
                    if (levelValue.IndexOf(kvp.Key, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        levelValue = kvp.Value;
                        break;
                    }
                }
            }

            return levelValue;
        }

        /// <summary>
        /// After ReadToEnd the stream sits at the end of the data read, so the next pass starts
        /// after everything read now, including trailing text that was not part of a complete
        /// event.
        /// </summary>
        private static void UpdateFilePosition(string path, int successCount, int errorCount, FileStream fs)
        {
            long newPos = fs.Position;
            filePositions[path] = newPos;
            TraceLogging.Info($"[Read End] {Path.GetFileName(path)}: Processed 1 block, Success: {successCount}, Failed: {errorCount}.");
            TraceLogging.Info($"[Position Updated] New position for path : {newPos}");
        }

        /// <summary>
        /// Rebuilds an element tree with local names only and drops namespace declarations. A leaf
        /// keeps its value and attributes, while an element with children keeps its children and
        /// attributes but not its own text nodes.
        /// </summary>
        private static XElement RemoveAllNamespaces(XElement xml)
        {
            if (!xml.HasElements)
            {
                var newElem = new XElement(xml.Name.LocalName);
                newElem.Value = xml.Value;
                foreach (var attr in xml.Attributes())
                {
                    if (!attr.IsNamespaceDeclaration)
                        newElem.Add(new XAttribute(attr.Name.LocalName, attr.Value));
                }
                return newElem;
            }

            return new XElement(
                xml.Name.LocalName,
                xml.Elements().Select(el => RemoveAllNamespaces(el)),
                xml.Attributes()
                   .Where(a => !a.IsNamespaceDeclaration)
                   .Select(a => new XAttribute(a.Name.LocalName, a.Value))
            );
        }

        /// <summary>
        /// Keys are the local names of the element's children; the element's own attributes and
        /// text are not included.
        /// </summary>
        static Dictionary<string, object> XElementToDictionary(XElement element)
        {
            var dict = new Dictionary<string, object>();
            ProcessXElement(element, dict);
            return dict;
        }

        /// <summary>
        /// A child with elements becomes a nested dictionary of its children, and its attributes
        /// are dropped. A leaf with attributes becomes a dictionary of them, plus "#text" when its
        /// text is not blank. A plain leaf becomes its string value.
        /// </summary>
        private static void ProcessXElement(XElement element, Dictionary<string, object> dict)
        {
            foreach (var child in element.Elements())
            {
                object value;

                if (child.HasElements)
                {
                    value = XElementToDictionary(child);
                }
                else if (child.HasAttributes)
                {
                    var dictWithAttributes = child.Attributes().ToDictionary(a => a.Name.LocalName, a => (object)a.Value);
                    if (!string.IsNullOrWhiteSpace(child.Value))
                    {
                        dictWithAttributes["#text"] = child.Value;
                    }
                    value = dictWithAttributes;
                }
                else
                {
                    value = child.Value;
                }

                UpdateDictionary(child, dict, value);
            }
        }

        /// <summary>
        /// The first occurrence of a name is stored as is; a second turns the entry into a
        /// List&lt;object&gt; holding both values, and further ones append. For example, three
        /// &lt;Item&gt; children give a list of three values.
        /// </summary>
        private static void UpdateDictionary(XElement child, Dictionary<string, object> dict, object value)
        {
            if (dict.ContainsKey(child.Name.LocalName))
            {
                var existing = dict[child.Name.LocalName];
                if (existing is List<object> existingList)
                {
                    existingList.Add(value);
                }
                else
                {
                    dict[child.Name.LocalName] = new List<object> { existing, value };
                }
            }
            else
            {
                dict[child.Name.LocalName] = value;
            }
        }


        /// <summary>
        /// Cancels, then waits for both tasks, so it blocks until the polling loop finishes its
        /// current sleep and scan. The finally disposes the token source and clears
        /// isSessionStarted even if waiting throws.
        /// </summary>
        public void StopCollection()
        {
            if (!isSessionStarted)
            {
                TraceLogging.Warning("StopCollection for STF: Already stopped");
                return;
            }
            TraceLogging.Warning("StopCollection for STF: Begin");
            try
            {
                _cancellationTokenSource?.Cancel();
                _collectionTask?.Wait();
                _eventsSendTask?.Wait();
                TraceLogging.Info("STF collection stopped");
            }
            catch (Exception e)
            {
                TraceLogging.Error($"StopCollection for STF: exception : {e.Message}");
            }
            finally
            {
                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = null;
                isSessionStarted = false;
                TraceLogging.Info("StopCollection for STF: End");
            }
        }
    }
}
