using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;

using Obrotro.Diagnostics.Tracing;
using Obrotro.Networking.WebSocket.Core;
using Obrotro.Networking.WebSocket.Hub;

using Log = Obrotro.Networking.WebSocket.Tracing.Log;

namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// Provides an implementation of an RpcStreamer built atop <see cref='System.IO.FileStream' />
    /// </summary>
    public class RpcFileStreamer : RpcStreamer
    {
        /// <summary>
        /// Default buffer size. Used when creating the underlying file streams.
        /// </summary>
        public const int DefaultBufferSize = 1024 * 16;

        /// <summary>
        /// Default value used for the number of files that should be requested by the receiver in a single request.
        /// </summary>
        /// <remarks>Used when the receiver specifies zero or a negative value for receiveBatchSize.</remarks>
        public const int DefaultReceiveBatchSize = 10;

        /// <summary>
        /// Default value used for the maximum number of concurrent transfers.
        /// </summary>
        /// <remarks>Used when the receiver specifies zero or a negative value for maxReceiveConcurrency.</remarks>
        public const int DefaultMaxReceiveConcurrency = 10;

        /// <summary>
        /// Default value used for the maximum number of concurrent sends.
        /// </summary>
        public const int DefaultMaxSendConcurrency = 100;

        /// <summary>
        /// Creates an instance of <see cref="RpcFileStreamer" />.
        /// </summary>
        /// <param name="serviceId">Service identifier corresponding to RpcFileStreamer.</param>
        public RpcFileStreamer(string serviceId = null)
            : base(serviceId)
        {
            using (Log.RpcDebug.TraceEntryExit(new TC(), "RpcFileStreamer.Ctor"))
            {
                this.BufferSize = RpcFileStreamer.DefaultBufferSize;
                this.MaxSendConcurrency = RpcFileStreamer.DefaultMaxSendConcurrency;
            }
        }

        /// <summary>
        /// Local proposed buffer size for used for the underlying <see cref='System.IO.FileStream' />s
        /// </summary>
        /// <remarks>Can be adjusted to select a buffer size based on local file system's configuration
        /// or expected workload.</remarks>
        public int BufferSize { get; set; }

        /// <summary>
        /// The maximum number of concurrent sends for a single request.
        /// </summary>
        public int MaxSendConcurrency { get; set; }

        /// <summary>
        /// Additional types which must be known to the serializer when using RpcFileStreamer.
        /// </summary>
        public static Type[] AdditionalKnownTypes
        {
            get
            {
                return new Type[]
                {
                    typeof(RpcFileStreamerCriteria),
                    typeof(RpcFileStreamerFileInfo),
                    typeof(RpcFileStreamerSendStreamsProperties)
                };
            }
        }

        /// <summary>
        /// Obtains the collection of sources under the path SourcePath
        /// </summary>
        /// <param name="connection">Remote connection</param>
        /// <param name="path">The path to enumerate</param>
        /// <param name="searchOption">The scope of the search</param>
        /// <param name="other">Additional user-defined custom properties, included in the request.</param>
        /// <returns>A dictionary of source keys and names and file information</returns>
        /// <remarks>
        /// The key of an entry in the dictionary is the local path of the entry.
        /// The value of an entry is a property bag describing the entry. This property bag
        /// contains such information as file name, file length, and timestamps.
        /// </remarks>
        public virtual IDictionary<string, RpcFileStreamerFileInfo> GetSources(
            RpcConnection connection,
            string path,
            SearchOption searchOption = SearchOption.TopDirectoryOnly,
            DynamicProperties other = null)
        {
            using (Log.Rpc.TraceEntryExit(new TC(), "RpcFileStreamer.GetSources"))
            {
                if (connection == null)
                {
                    throw new ArgumentNullException(nameof(connection));
                }

                var rpcStreamer = connection.GetChannel<IRpcStreamer>(Outbound.ServiceId);

                if (other != null)
                {
                    Log.Rpc.TraceInformation(new TC(), "RpcFileStreamer.GetSources - Request.Other =\n{0}", other.ToString(",\n"));
                }

                var rpcGetSourcesResult = rpcStreamer.GetSources(new RpcStreamingGetSourcesRequest
                {
                    Criteria = new RpcFileStreamerCriteria
                    {
                        SourcePath = path,
                        SearchOption = searchOption
                    },
                    Other = other
                });

                if ((rpcGetSourcesResult == null) || (rpcGetSourcesResult.Sources == null))
                {
                    return new Dictionary<string, RpcFileStreamerFileInfo>(StringComparer.OrdinalIgnoreCase);
                }

                if (rpcGetSourcesResult.Other != null)
                {
                    Log.Rpc.TraceInformation(new TC(), "RpcFileStreamer.GetSources - Reply.Other =\n{0}", rpcGetSourcesResult.Other.ToString(",\n"));
                }

                return rpcGetSourcesResult.Sources.ToDictionary(i => i.Key, i => (RpcFileStreamerFileInfo)i.Properties, StringComparer.OrdinalIgnoreCase);
            }
        }
        public Task<IDictionary<string, RpcFileStreamerFileInfo>> GetSourcesAsync(
            RpcHubConnection connection,
            DynamicProperties other) { return GetSourcesAsync(connection, null, SearchOption.TopDirectoryOnly, other); }
        public Task<IDictionary<string, RpcFileStreamerFileInfo>> GetSourcesAsync(
            RpcConnection connection,
            DynamicProperties other) { return GetSourcesAsync(connection, null, SearchOption.TopDirectoryOnly, other); }
        public Task<IDictionary<string, RpcFileStreamerFileInfo>> GetSourcesAsync(
            IRpcStreamer rpcStreamer,
            DynamicProperties other) { return GetSourcesAsync(rpcStreamer, null, SearchOption.TopDirectoryOnly, other); }

        /// <summary>
        /// Obtains the collection of sources under the path SourcePath
        /// </summary>
        /// <param name="connection">Remote connection</param>
        /// <param name="path">The path to enumerate</param>
        /// <param name="searchOption">The scope of the search</param>
        /// <param name="other">Additional user-defined custom properties, included in the request.</param>
        /// <returns>A dictionary of source keys and names and file information</returns>
        /// <remarks>
        /// The key of an entry in the dictionary is the local path of the entry.
        /// The value of an entry is a property bag describing the entry. This property bag
        /// contains such information as file name, file length, and timestamps.
        /// </remarks>
        public Task<IDictionary<string, RpcFileStreamerFileInfo>> GetSourcesAsync(
            RpcHubConnection connection,
            string path,
            SearchOption searchOption = SearchOption.TopDirectoryOnly,
            DynamicProperties other = null)
        {
            if (connection == null)
            {
                throw new ArgumentNullException(nameof(connection));
            }

            return this.GetSourcesAsync(connection.GetChannel<IRpcStreamer>(Outbound.ServiceId), path, searchOption, other);
        }

        /// <summary>
        /// Obtains the collection of sources under the path SourcePath
        /// </summary>
        /// <param name="connection">Remote connection</param>
        /// <param name="path">The path to enumerate</param>
        /// <param name="searchOption">The scope of the search</param>
        /// <param name="other">Additional user-defined custom properties, included in the request.</param>
        /// <returns>A dictionary of source keys and names and file information</returns>
        /// <remarks>
        /// The key of an entry in the dictionary is the local path of the entry.
        /// The value of an entry is a property bag describing the entry. This property bag
        /// contains such information as file name, file length, and timestamps.
        /// </remarks>
        public Task<IDictionary<string, RpcFileStreamerFileInfo>> GetSourcesAsync(
            RpcConnection connection,
            string path,
            SearchOption searchOption = SearchOption.TopDirectoryOnly,
            DynamicProperties other = null)
        {
            if (connection == null)
            {
                throw new ArgumentNullException(nameof(connection));
            }

            return this.GetSourcesAsync(connection.GetChannel<IRpcStreamer>(Outbound.ServiceId), path, searchOption, other);
        }

        /// <summary>
        /// Obtains the collection of sources under the path SourcePath
        /// </summary>
        /// <param name="rpcStreamer">Remote streamer</param>
        /// <param name="path">The path to enumerate</param>
        /// <param name="searchOption">The scope of the search</param>
        /// <param name="other">Additional user-defined custom properties, included in the request.</param>
        /// <returns>A dictionary of source keys and names and file information</returns>
        /// <remarks>
        /// The key of an entry in the dictionary is the local path of the entry.
        /// The value of an entry is a property bag describing the entry. This property bag
        /// contains such information as file name, file length, and timestamps.
        /// </remarks>
        public virtual async Task<IDictionary<string, RpcFileStreamerFileInfo>> GetSourcesAsync(
            IRpcStreamer rpcStreamer,
            string path,
            SearchOption searchOption = SearchOption.TopDirectoryOnly,
            DynamicProperties other = null)
        {
            using (Log.Rpc.TraceEntryExit(new TC(), "RpcFileStreamer.GetSourcesAsync"))
            {
                if (rpcStreamer == null)
                {
                    throw new ArgumentNullException(nameof(rpcStreamer));
                }

                if (other != null)
                {
                    Log.Rpc.TraceInformation(new TC(), "RpcFileStreamer.GetSourcesAsync - Request.Other =\n{0}", other.ToString(",\n"));
                }

                var rpcGetSourcesResult = await rpcStreamer.GetSourcesAsync(new RpcStreamingGetSourcesRequest
                {
                    Criteria = new RpcFileStreamerCriteria
                    {
                        SourcePath = path,
                        SearchOption = searchOption
                    },
                    Other = other
                }).ConfigureAwait(false);

                if ((rpcGetSourcesResult == null) || (rpcGetSourcesResult.Sources == null))
                {
                    return new Dictionary<string, RpcFileStreamerFileInfo>(StringComparer.OrdinalIgnoreCase);
                }

                if (rpcGetSourcesResult.Other != null)
                {
                    Log.Rpc.TraceInformation(new TC(), "RpcFileStreamer.GetSourcesAsync - Reply.Other =\n{0}", rpcGetSourcesResult.Other.ToString(",\n"));
                }

                return rpcGetSourcesResult.Sources.ToDictionary(i => i.Key, i => (RpcFileStreamerFileInfo)i.Properties, StringComparer.OrdinalIgnoreCase);
            }
        }

        public Task ReceiveAsync(
                RpcHubConnection connection,
                IDictionary<string, RpcFileStreamerFileInfo> sources,
                string targetPath,
                char flattenChar = '\x0',
                int maxReceiveConcurrency = 0,
                int receiveBatchSize = 0,
                DynamicProperties other = null) { return ReceiveAsync(connection, null, sources, targetPath, flattenChar, maxReceiveConcurrency, receiveBatchSize, other); }

        public Task ReceiveAsync(
                RpcConnection connection,
                IDictionary<string, RpcFileStreamerFileInfo> sources,
                string targetPath,
                char flattenChar = '\x0',
                int maxReceiveConcurrency = 0,
                int receiveBatchSize = 0,
                DynamicProperties other = null) { return ReceiveAsync(connection, null, sources, targetPath, flattenChar, maxReceiveConcurrency, receiveBatchSize, other); }

        /// <summary>
        /// Read a set of files using a specific proprietary source path.
        /// </summary>
        /// <param name="connection">Remote connection</param>
        /// <param name="sourcePath">Proprietary source path for how to locate the the streams contents.</param>
        /// <param name="sources">A map of source keys to target names.</param>
        /// <param name="targetPath">Base path of where to create files.</param>
        /// <param name="flattenChar">A character specifying alternate target naming scheme.</param>
        /// <param name="maxReceiveConcurrency">The maximum number of targets to receive concurrently.</param>
        /// <param name="receiveBatchSize">The number of targets to receive.</param>
        /// <param name="other">Additional user-defined custom properties, included in the request.</param>
        /// <remarks>
        /// If flattenChar is not specified, targets will be created under and beneath targetPath.
        /// If flattenChar is specified, targets which contains path separators will replace such separators with the character specified.
        ///
        /// This method splits the receive batch request into subsets to manage the number of concurrent sends.
        /// If maxReceiveConcurrency is <= 0, then <see cref="DefaultMaxReceiveConcurrency" /> shall be used.
        /// If receiveBatchSize is <= 0, then <see cref="DefaultReceiveBatchSize" /> shall be used
        /// </remarks>
        public Task ReceiveAsync(
            RpcHubConnection connection,
            string sourcePath,
            IDictionary<string, RpcFileStreamerFileInfo> sources,
            string targetPath,
            char flattenChar = '\x0',
            int maxReceiveConcurrency = 0,
            int receiveBatchSize = 0,
            DynamicProperties other = null)
        {
            if (connection == null)
            {
                throw new ArgumentNullException(nameof(connection));
            }

            return this.ReceiveAsync(
                connection.GetChannel<IRpcStreamer>(Outbound.ServiceId),
                sourcePath,
                sources,
                targetPath,
                flattenChar,
                maxReceiveConcurrency,
                receiveBatchSize,
                other);
        }

        /// <summary>
        /// Read a set of files using a specific proprietary source path.
        /// </summary>
        /// <param name="connection">Remote connection</param>
        /// <param name="sourcePath">Proprietary source path for how to locate the the streams contents.</param>
        /// <param name="sources">A map of source keys to target names.</param>
        /// <param name="targetPath">Base path of where to create files.</param>
        /// <param name="flattenChar">A character specifying alternate target naming scheme.</param>
        /// <param name="maxReceiveConcurrency">The maximum number of targets to receive concurrently.</param>
        /// <param name="receiveBatchSize">The number of targets to receive.</param>
        /// <param name="other">Additional user-defined custom properties, included in the request.</param>
        /// <remarks>
        /// If flattenChar is not specified, targets will be created under and beneath targetPath.
        /// If flattenChar is specified, targets which contains path separators will replace such separators with the character specified.
        ///
        /// This method splits the receive batch request into subsets to manage the number of concurrent sends.
        /// If maxReceiveConcurrency is <= 0, then <see cref="DefaultMaxReceiveConcurrency" /> shall be used.
        /// If receiveBatchSize is <= 0, then <see cref="DefaultReceiveBatchSize" /> shall be used
        /// </remarks>
        public Task ReceiveAsync(
            RpcConnection connection,
            string sourcePath,
            IDictionary<string, RpcFileStreamerFileInfo> sources,
            string targetPath,
            char flattenChar = '\x0',
            int maxReceiveConcurrency = 0,
            int receiveBatchSize = 0,
            DynamicProperties other = null)
        {
            if (connection == null)
            {
                throw new ArgumentNullException(nameof(connection));
            }

            return this.ReceiveAsync(
                connection.GetChannel<IRpcStreamer>(Outbound.ServiceId),
                sourcePath,
                sources,
                targetPath,
                flattenChar,
                maxReceiveConcurrency,
                receiveBatchSize,
                other);
        }

        /// <summary>
        /// Read a set of files using a specific proprietary source path.
        /// </summary>
        /// <param name="rpcStreamer">Remote streamer</param>
        /// <param name="sourcePath">Proprietary source path for how to locate the the streams contents.</param>
        /// <param name="sources">A map of source keys to target names.</param>
        /// <param name="targetPath">Base path of where to create files.</param>
        /// <param name="flattenChar">A character specifying alternate target naming scheme.</param>
        /// <param name="maxReceiveConcurrency">The maximum number of targets to receive concurrently.</param>
        /// <param name="receiveBatchSize">The number of targets to receive.</param>
        /// <param name="other">Additional user-defined custom properties, included in the request.</param>
        /// <remarks>
        /// If flattenChar is not specified, targets will be created under and beneath targetPath.
        /// If flattenChar is specified, targets which contains path separators will replace such separators with the character specified.
        ///
        /// This method splits the receive batch request into subsets to manage the number of concurrent sends.
        /// If maxReceiveConcurrency is <= 0, then <see cref="DefaultMaxReceiveConcurrency" /> shall be used.
        /// If receiveBatchSize is <= 0, then <see cref="DefaultReceiveBatchSize" /> shall be used
        /// </remarks>
        public virtual async Task ReceiveAsync(
            IRpcStreamer rpcStreamer,
            string sourcePath,
            IDictionary<string, RpcFileStreamerFileInfo> sources,
            string targetPath,
            char flattenChar = '\x0',
            int maxReceiveConcurrency = 0,
            int receiveBatchSize = 0,
            DynamicProperties other = null)
        {
            using (Log.Rpc.TraceEntryExit(new TC(), "RpcFileStreamer.ReceiveAsync"))
            {
                if (rpcStreamer == null)
                {
                    throw new ArgumentNullException(nameof(rpcStreamer));
                }

                foreach (var kvp in sources)
                {
                    if (Path.IsPathRooted(kvp.Key) || kvp.Key.Contains(@"..\") || kvp.Key.Contains("../"))
                    {
                        throw new InvalidOperationException("Invalid source: '" + kvp.Key + "'. Path traversal (two dots) not allowed.");
                    }
                }

                if (maxReceiveConcurrency <= 0)
                {
                    maxReceiveConcurrency = RpcFileStreamer.DefaultMaxReceiveConcurrency;
                }

                if (receiveBatchSize <= 0)
                {
                    receiveBatchSize = RpcFileStreamer.DefaultReceiveBatchSize;
                }

                var connection = ((IRpcProxy)rpcStreamer).Connection;

                /*
                 * Normalize targetPath
                 */
                targetPath = Path.GetFullPath(targetPath);

                /*
                 * Make sure target directory exists
                 */
                try
                {
                    Directory.CreateDirectory(targetPath);
                }
                catch { /* eat exception */ }

                /*
                 * Create any directories needed by the targets
                 */
                if (flattenChar == '\x0')
                {
                    foreach (var subDirName in sources.Keys.Select(k => Path.GetDirectoryName(k)).Distinct())
                    {
                        try
                        {
                            Directory.CreateDirectory(Path.Combine(targetPath, subDirName));
                        }
                        catch { /* eat exception */ }
                    }
                }

                /*
                 * Split incoming collection of files into batches. This will act as a concurrency throttle so
                 * that we don't overwelm the network connection, or the file system.
                 *
                 * Note that at this point getting the list of subsets is cheap, because no data has been read.
                 */
                using (var semaphore = new SemaphoreSlim(maxReceiveConcurrency))
                {
                    await Task.WhenAll(sources.SubsetsOf(receiveBatchSize).Select(async subset =>
                    {
                        await semaphore.WaitAsync().ConfigureAwait(false);

                        try
                        {
                            using (Log.Rpc.TraceEntryExit(
                                new TC(),
                                "RpcFileStreamer.ReceiveAsync - Receiving subset of {0}",
                                subset.Count))
                            {
                                var rpcBytesTargetStreams = new List<IRpcBytesTargetStream>();

                                try
                                {
                                    var request = new RpcStreamingSendStreamsRequest
                                    {
                                        Targets = new List<RpcStreamingTarget>(),
                                        Properties = new RpcFileStreamerSendStreamsProperties
                                        {
                                            SourcePath = sourcePath
                                        },
                                        Other = other
                                    };

                                    /*
                                     * Add a file stream for each target. Add these streams to the connection,
                                     * thus allow the the remote rpcStreamer to connect to them when we request
                                     * he sends the streams. When the streams are added to the connection,
                                     * each stream's enumerator can be used to create subsequent streams.
                                     */
                                    foreach (var src in subset)
                                    {
                                        var targetKey = src.Key;
                                        if (flattenChar != '\x0')
                                        {
                                            targetKey = targetKey.Replace(Path.DirectorySeparatorChar, flattenChar);
                                        }

                                        var fullPath = Path.GetFullPath(Path.Combine(targetPath, targetKey));
                                        var fs = new FileStream(fullPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite, this.BufferSize, FileOptions.SequentialScan);
                                        var tsw = new TargetStreamWrapper(this, fs);

                                        var rpcBytesTargetStream = connection.AddTargetStream(tsw);
                                        rpcBytesTargetStream.Name = src.Key;
                                        tsw.m_rpcBytesTargetStream = rpcBytesTargetStream;
                                        rpcBytesTargetStreams.Add(rpcBytesTargetStream);

                                        request.Targets.Add(new RpcStreamingTarget
                                        {
                                            Key = src.Key,
                                            Id = rpcBytesTargetStream.Id
                                        });
                                    }

                                    /*
                                     * Ask the other side to start sending us the streams we added above.
                                     */
                                    await rpcStreamer.SendStreamsAsync(request).ConfigureAwait(false);

                                    /*
                                     * Wait for the streams to all complete transmitting
                                     */
                                    await Task.WhenAll(rpcBytesTargetStreams.Select(ts => ts.Task)).ConfigureAwait(false);

                                }
                                finally
                                {
                                    foreach (var rpcBytesTargetStream in rpcBytesTargetStreams)
                                    {
                                        try
                                        {
                                            connection.TryRemoveTargetStream(rpcBytesTargetStream.Id);
                                        }
                                        catch (Exception ex)
                                        {
                                            try { Log.Rpc.TraceError(new TC(), "RpcFileStreamer.ReceiveAsync - Error: {0}", ex); } catch { }/* eat exception */
                                        }
                                        finally
                                        {
                                            Log.Rpc.TraceInformation(new TC(), "RpcFileStreamer.ReceiveAsync - Name='{0}', Length={1}", rpcBytesTargetStream.Name, rpcBytesTargetStream.Stream.Length);
                                            rpcBytesTargetStream.Stream.Dispose();
                                        }
                                    }
                                }
                            }
                        }
                        finally
                        {
                            semaphore.Release();
                        }

                    }).ToList()).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Callback invoked from RpcStreamer to get a list of sources from a file directory.
        /// </summary>
        /// <param name="eventArgs">Event arguments.</param>
        protected internal override void OnBeforeGetSources(GetSourcesEventArgs eventArgs)
        {
            using (Log.Rpc.TraceEntryExit(new TC(), "RpcFileStreamer.OnBeforeGetSources"))
            {
                if (eventArgs == null)
                {
                    throw new ArgumentNullException(nameof(eventArgs));
                }

                base.OnBeforeGetSources(eventArgs);

                if (eventArgs.IsHandled)
                {
                    return;
                }

                eventArgs.Reply.Sources.AddRange(RpcFileStreamer.GetStreamingSources((RpcFileStreamerCriteria)eventArgs.Request.Criteria));
            }
        }

        /// <summary>
        /// Callback invoked from RpcStreamer to get a list of sources from a file directory.
        /// </summary>
        /// <param name="eventArgs">Event arguments.</param>
        protected internal override async Task OnBeforeGetSourcesAsync(GetSourcesEventArgs eventArgs)
        {
            using (Log.Rpc.TraceEntryExit(new TC(), "RpcFileStreamer.OnBeforeGetSourcesAsync"))
            {
                if (eventArgs == null)
                {
                    throw new ArgumentNullException(nameof(eventArgs));
                }

                await base.OnBeforeGetSourcesAsync(eventArgs).ConfigureAwait(false);

                if (eventArgs.IsHandled)
                {
                    return;
                }

                eventArgs.Reply.Sources.AddRange(RpcFileStreamer.GetStreamingSources((RpcFileStreamerCriteria)eventArgs.Request.Criteria));
            }
        }

        /// <summary>
        /// Callback invoked from RpcStreamer to send a list of sources back to the requester.
        /// </summary>
        /// <param name="eventArgs">Event arguments.</param>
        /// <remarks>
        /// The semantics of bidirectional streams is that the element that wants to receive the data initiates the request to send the data.
        /// That is, this method will initiate a request to send data, then will itself reply.
        /// This operation therefore represents a bidirectional operation.
        /// </remarks>
        protected internal override async Task OnBeforeSendStreamsAsync(SendStreamsEventArgs eventArgs)
        {
            using (Log.Rpc.TraceEntryExit(new TC(), "RpcFileStreamer.OnBeforeSendStreamsAsync"))
            {
                if (eventArgs == null)
                {
                    throw new ArgumentNullException(nameof(eventArgs));
                }

                await base.OnBeforeSendStreamsAsync(eventArgs).ConfigureAwait(false);

                if (eventArgs.IsHandled)
                {
                    return;
                }

                var rpcFileStreamerSendStreamsProperties = (RpcFileStreamerSendStreamsProperties)eventArgs.Request.Properties;
                var sourceRoot = Path.GetFullPath(rpcFileStreamerSendStreamsProperties.SourcePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

                foreach (var rpcStreamingTarget in eventArgs.Request.Targets)
                {
                    if (!Path.GetFullPath(Path.Combine(sourceRoot, rpcStreamingTarget.Key)).StartsWith(sourceRoot, StringComparison.Ordinal))
                    {
                        throw new InvalidOperationException("Invalid source: '" + rpcStreamingTarget.Key + "'. A source outside the source path is not allowed.");
                    }
                }

                using (var semaphore = new SemaphoreSlim(this.MaxSendConcurrency))
                {
                    await Task.WhenAll(eventArgs.Request.Targets.Select(async rpcStreamingTarget =>
                    {
                        await semaphore.WaitAsync().ConfigureAwait(false);

                        try
                        {
                            using (Log.Rpc.TraceEntryExit(
                                new TC(),
                                "RpcFileStreamer.OnBeforeSendStreamsAsync - SourceStream='{0}'",
                                rpcStreamingTarget.Key))
                            {
                                var sourceFileName = Path.Combine(rpcFileStreamerSendStreamsProperties.SourcePath, rpcStreamingTarget.Key);

                                Stream fs;
                                try { fs = new FileStream(sourceFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, this.BufferSize, FileOptions.SequentialScan); }
                                catch { fs = new MemoryStream(Array.Empty<byte>()); }

                                using (var fsw = new SourceStreamWrapper(this, fs))
                                {
                                    var rpcBytesSourceStream = eventArgs.Connection.AddSourceStream(rpcStreamingTarget.Id, fsw, bss =>
                                    {
                                        bss.Name = rpcStreamingTarget.Key;
                                        fsw.m_rpcBytesSourceStream = bss;
                                    });

                                    try
                                    {
                                        await rpcBytesSourceStream.Task.ConfigureAwait(false);
                                    }
                                    catch (Exception ex)
                                    {
                                        try { Log.Rpc.TraceError(new TC(), "RpcFileStreamer.OnBeforeSendStreamsAsync - Error: {0}", ex); } catch { } /* eat exception */
                                        rpcBytesSourceStream.TrySetException(ex);
                                    }
                                }
                            }
                        }
                        finally
                        {
                            semaphore.Release();
                        }
                    })).ConfigureAwait(false);
                }
            }
        }

        private static void RpcBytesStream_Removed(object sender, EventArgs e)
        {
            var rpcBytesStream = (IRpcBytesStream)sender;

            using (Log.Rpc.TraceEntryExit(new TC(), "RpcFileStreamer.RpcBytesStream_Removed({0})", rpcBytesStream.Id))
            {
                ((TaskCompletionSource<object>)rpcBytesStream.Tag).SetResult(null);
            }
        }

        private static IEnumerable<RpcStreamingSource> GetStreamingSources(RpcFileStreamerCriteria rpcFileStreamerCriteria)
        {
            var rootPath = Path.GetFullPath(rpcFileStreamerCriteria.SourcePath);

            var fileInfos = Directory.EnumerateFiles(rootPath, rpcFileStreamerCriteria.SearchPattern ?? "*", rpcFileStreamerCriteria.SearchOption)
                            .Select(f => new FileInfo(f));

            /*
             * NOTE: It is implies that if GetSources is called with TopDirectoryOnly, then other routines
             *       that act upon the source list expect names without paths. So we preserve that behavior
             *       with that option, and when AllDirectories is specified we start giving the paths relative
             *       to the requested root directory.
             */
            var subPathOffset = rootPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Length + 1;

            return
                    rpcFileStreamerCriteria.SearchOption == SearchOption.TopDirectoryOnly ?
                    fileInfos.Select(i => new RpcStreamingSource { Key = i.Name, Properties = RpcFileStreamer.GetFileInfoProperties(i) }) :
                    fileInfos.Select(i => new RpcStreamingSource { Key = i.FullName.Substring(subPathOffset), Properties = RpcFileStreamer.GetFileInfoProperties(i) });
        }

        private static RpcFileStreamerFileInfo GetFileInfoProperties(FileInfo fileInfo)
        {
            return new RpcFileStreamerFileInfo
            {
                Name = fileInfo.Name,
                DirectoryName = fileInfo.DirectoryName,
                Length = fileInfo.Length,
                Attributes = fileInfo.Attributes,
                CreationTimeUtc = fileInfo.CreationTimeUtc,
                LastAccessTimeUtc = fileInfo.LastAccessTimeUtc,
                LastWriteTimeUtc = fileInfo.LastWriteTimeUtc
            };
        }

        private abstract class WrapperStream
            : Stream
        {
            protected Stream m_target;
            protected RpcFileStreamer m_rpcFileStreamer;

            protected WrapperStream(RpcFileStreamer rpcFileStreamer, Stream target)
            {
                this.m_rpcFileStreamer = rpcFileStreamer;
                this.m_target = target;
            }

            public override bool CanRead
            {
                get { return this.m_target.CanRead; }
            }

            public override bool CanSeek
            {
                get { return this.m_target.CanSeek; }
            }

            public override bool CanWrite
            {
                get { return this.m_target.CanWrite; }
            }

            public override long Length
            {
                get { return this.m_target.Length; }
            }

            public override long Position
            {
                get { return this.m_target.Position; }
                set { this.m_target.Position = value; }
            }

            public override void Flush()
            {
                this.m_target.Flush();
            }

            public override long Seek(long offset, SeekOrigin origin)
            {
                return this.m_target.Seek(offset, origin);
            }

            public override void SetLength(long value)
            {
                            this.m_target.SetLength(value);
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                return this.m_target.Read(buffer, offset, count);
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                this.m_target.Write(buffer, offset, count);
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing && (this.m_target != null))
                {
                    try { this.m_target.Dispose(); }
                    catch (Exception ex) { try { Log.Rpc.TraceError(new TC(), "WrapperStream.Dispose - Error: {0}", ex); } catch { } /* eat exception */ }
                    finally { this.m_target = null; }
                }

                base.Dispose(disposing);
            }
        }

        private sealed class TargetStreamWrapper
            : WrapperStream
        {
            public IRpcBytesTargetStream m_rpcBytesTargetStream;

            public TargetStreamWrapper(RpcFileStreamer rpcFileStreamer, Stream target)
                : base(rpcFileStreamer, target)
            {
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                m_target.Write(buffer, offset, count);

                this.m_rpcFileStreamer.OnBytesWritten(m_rpcBytesTargetStream, count);
            }
        }

        private sealed class SourceStreamWrapper
            : WrapperStream
        {
            public IRpcBytesSourceStream m_rpcBytesSourceStream;

            public SourceStreamWrapper(RpcFileStreamer rpcFileStreamer, Stream target)
                : base(rpcFileStreamer, target)
            {
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                var bytesRead = m_target.Read(buffer, offset, count);

                this.m_rpcFileStreamer.OnBytesRead(m_rpcBytesSourceStream, bytesRead);

                return bytesRead;
            }
        }
    }
}
