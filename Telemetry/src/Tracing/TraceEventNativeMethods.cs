/*
 * Declares the P/Invoke signatures and structures used to start, control and enable ETW trace
 * sessions from managed code. Callers fill an EVENT_TRACE_PROPERTIES block in unmanaged memory and
 * pass it by pointer to StartTrace or ControlTrace. They then enable providers on the session
 * handle that StartTrace returns, through EnableTraceEx2.
 */
using System;
using System.Runtime.InteropServices;

namespace Telemetry.Tracing
{
    /// <summary>
    /// The ETW controller calls (evntrace.h). They exist on Windows only; elsewhere every call
    /// throws DllNotFoundException (FillMemory under Mono: EntryPointNotFoundException), which the
    /// trace sessions and TraceListener catch and log.
    /// </summary>
    internal static class TraceEventNativeMethods
    {
        internal const uint WNODE_FLAG_TRACED_GUID = 0x00020000;
        internal const uint EVENT_TRACE_FILE_MODE_SEQUENTIAL = 0x00000001;

        /// <summary>
        /// Sequential layout keeps the fields in the order and alignment of the native
        /// WNODE_HEADER, which heads EVENT_TRACE_PROPERTIES.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct WNODE_HEADER
        {
            public uint BufferSize;
            public uint ProviderId;
            public ulong HistoricalContext;
            public long TimeStamp;
            public Guid Guid;
            public uint ClientContext;
            public uint Flags;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct EVENT_TRACE_PROPERTIES
        {
            public WNODE_HEADER Wnode;
            public uint BufferSize;
            public uint MinimumBuffers;
            public uint MaximumBuffers;
            public uint MaximumFileSize;
            public uint LogFileMode;
            public uint FlushTimer;
            public uint EnableFlags;
            public int AgeLimit;
            public uint NumberOfBuffers;
            public uint FreeBuffers;
            public uint EventsLost;
            public uint BuffersWritten;
            public uint LogBuffersLost;
            public uint RealTimeBuffersLost;
            /// <summary>
            /// IntPtr makes this field pointer-sized, so the struct has the native size on both 32-
            /// and 64-bit processes.
            /// </summary>
            public IntPtr LoggerThreadId;
            /// <summary>
            /// These are byte offsets from the start of the properties block to the name strings,
            /// so the block must be allocated larger than the struct itself.
            /// </summary>
            public uint LogFileNameOffset;
            public uint LoggerNameOffset;
        }

        /// <summary>
        /// CharSet.Unicode binds the W entry points and marshals the session name as UTF-16; the
        /// int result is a Win32 error code, with 0 for success.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        internal static extern int ControlTrace(ulong sessionHandle, string sessionName, IntPtr properties, uint controlCode);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        internal static extern int StartTrace(out ulong sessionHandle, string sessionName, IntPtr properties);

        [DllImport("advapi32.dll")]
        internal static extern int EnableTraceEx2(ulong traceHandle, ref Guid providerId, uint controlCode, byte level,
            ulong matchAnyKeyword, ulong matchAllKeyword, uint timeout, IntPtr enableParameters);

        /// <summary>
        /// FillMemory is a macro in the Windows headers, so the exported RtlFillMemory is named as
        /// the entry point.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "RtlFillMemory")]
        internal static extern void FillMemory(IntPtr destination, uint length, byte fill);
    }
}
