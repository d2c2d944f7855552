/*
 * Defines the request and response pairs for the AOT listener: trace retrieval, interrupting and
 * resuming tracing, and enabling or disabling upload, plus the TraceItem records that a trace
 * response carries. Most responses hold a single Result flag, while GetAOTTraceRsp carries the
 * trace points, the mapping list and the full names of the trace files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Telemetry
{
    // The AOT listener's pipe messages. XmlSerializer carries them, so each has a public
    // parameterless constructor and public fields.

    public class GetAOTTraceReq
    {
        public int duration;

        public GetAOTTraceReq() { }

        public GetAOTTraceReq(int duration)
        {
            this.duration = duration;
        }
    }

    public class OneTraceFile
    {
        public string FullName;
    }

    public class GetAOTTraceRsp
    {
        public List<TraceItem> TracePoints;
        public List<TraceItem> MappingList;
        public OneTraceFile[] Files;

        public GetAOTTraceRsp() { }

        /// <summary>
        /// FileInfo cannot be serialized, so only each file's full name is sent.
        /// </summary>
        public GetAOTTraceRsp(List<TraceItem> tracePoints, List<TraceItem> mappingList, FileInfo[] files)
        {
            TracePoints = tracePoints;
            MappingList = mappingList;
            // A null files array gives null Files rather than an empty array, and the receiver
            // gets only paths, not file contents.
            Files = files?.Select(f => new OneTraceFile { FullName = f.FullName }).ToArray();
        }
    }

    public class InterruptAOTTraceReq
    {
        /// <summary>
        /// The mutex is identified by its name only.
        /// </summary>
        public string MutexName;
    }

    public class InterruptAOTTraceRsp
    {
        public bool Result;

        public InterruptAOTTraceRsp() { }

        public InterruptAOTTraceRsp(bool result)
        {
            Result = result;
        }
    }

    /// <summary>
    /// Carries no data: the message type alone tells the listener what to do, as with
    /// DisableAOTUploadReq.
    /// </summary>
    public class ResumeAOTTraceReq
    {
    }

    public class ResumeAOTTraceRsp
    {
        public bool Result;

        public ResumeAOTTraceRsp() { }

        public ResumeAOTTraceRsp(bool result)
        {
            Result = result;
        }
    }

    public class EnableAOTUploadReq
    {
        public string AotDataStoreEndpoint;
        public Role Role;
    }

    public class EnableAOTUploadRsp
    {
        public bool Result;

        public EnableAOTUploadRsp() { }

        public EnableAOTUploadRsp(bool result)
        {
            Result = result;
        }
    }

    public class DisableAOTUploadReq
    {
    }

    public class DisableAOTUploadRsp
    {
        public bool Result;

        public DisableAOTUploadRsp() { }

        public DisableAOTUploadRsp(bool result)
        {
            Result = result;
        }
    }

    /// <summary>
    /// One ETW event as cached by the listener.
    /// </summary>
    public class TraceItem
    {
        public DateTime Time;
        public ushort MessageId;
        public Guid ProviderGuid;
        /// <summary>
        /// Raw event payload bytes, which XmlSerializer writes as base64.
        /// </summary>
        public byte[] UserDataContents;
    }
}
