/*
 * Builds and keeps one unmanaged memory block laid out as an ETW EVENT_TRACE_PROPERTIES header,
 * followed by a log file name and then a logger name, so native trace-session calls can use it
 * through NativePointer. The constructor and each property setter run UpdateLayout, which rewrites
 * the whole block from the current field values. The block stays allocated until Dispose frees it,
 * so native use of NativePointer must end before disposing.
 */
using System;
using System.Runtime.InteropServices;

namespace Telemetry.Tracing
{
    public sealed class EventTracePropertiesWrapper : IDisposable
    {
        /// <summary>
        /// Managed staging copy of the header; it is marshalled over the start of the block on
        /// every layout pass.
        /// </summary>
        private TraceEventNativeMethods.EVENT_TRACE_PROPERTIES _wrappedProperties;
        /// <summary>
        /// Size of the current allocation; it can exceed the last requested size because the block
        /// is never shrunk.
        /// </summary>
        private uint _unmanagedBufferLength;
        private IntPtr _unmanagedBuffer = IntPtr.Zero;

        private uint _maximumFileSize = 100;

        private string _logFileName = string.Empty;
        private string _loggerName = string.Empty;

        public EventTracePropertiesWrapper()
        {
            UpdateLayout();
        }

        public string LoggerName
        {
            get { return _loggerName; }
            set
            {
                _loggerName = value;
                UpdateLayout();
            }
        }

        public string LogFileName
        {
            get { return _logFileName; }
            set
            {
                _logFileName = value;
                UpdateLayout();
            }
        }

        public uint MaximumFileSizeInMB
        {
            get { return _maximumFileSize; }
            set
            {
                _maximumFileSize = value;
                UpdateLayout();
            }
        }

        public IntPtr NativePointer
        {
            get { return _unmanagedBuffer; }
        }

        private void UpdateLayout()
        {
            // Example: with a header of S bytes and both names non-null, the file name starts at
            // S, the logger name at S + 2050, and the block is S + 4100 bytes, while a null name
            // reserves only 2 bytes. The fields start as empty strings, so the constructor already
            // requests the largest size and later setters reuse the same block.
            int structSize = Marshal.SizeOf(typeof(TraceEventNativeMethods.EVENT_TRACE_PROPERTIES));
            int fileNameOffset = structSize;
            int loggerNameOffset = fileNameOffset + ((_logFileName == null) ? 2 : 2050);
            int totalSize = loggerNameOffset + ((_loggerName == null) ? 2 : 2050);

            // The allocation has to exist before the fill and the marshal calls, which write
            // across it.
            EnsureUnmanagedBlock(totalSize);
            ZeroManagedBlock();

            _wrappedProperties.Wnode.BufferSize = _unmanagedBufferLength;
            _wrappedProperties.Wnode.Flags = TraceEventNativeMethods.WNODE_FLAG_TRACED_GUID;
            _wrappedProperties.Wnode.ClientContext = 1;
            // A new Guid is drawn on every layout pass, so each setter call also changes the Guid
            // in the header.
            _wrappedProperties.Wnode.Guid = Guid.NewGuid();
            _wrappedProperties.LogFileMode = TraceEventNativeMethods.EVENT_TRACE_FILE_MODE_SEQUENTIAL;
            _wrappedProperties.MaximumFileSize = _maximumFileSize;
            _wrappedProperties.BufferSize = ScoutCollector.ConstantStrings.EventTracePerpertyBufferSize;
            _wrappedProperties.MinimumBuffers = ScoutCollector.ConstantStrings.EventTracePerpertyMinimumBuffers;
            _wrappedProperties.MaximumBuffers = ScoutCollector.ConstantStrings.EventTracePerpertyMaximumBuffers;
            // Both offsets count from the start of the block, not from the end of the header.
            _wrappedProperties.LogFileNameOffset = (uint)fileNameOffset;
            _wrappedProperties.LoggerNameOffset = (uint)loggerNameOffset;

            Marshal.StructureToPtr(_wrappedProperties, _unmanagedBuffer, false);
            // Marshal.Copy writes two bytes per char and no terminator; the zero fill before it is
            // what ends each name, so a name must stay within 1024 chars to keep a zero char in
            // its 2050-byte slot.
            Marshal.Copy(_logFileName.ToCharArray(), 0, new IntPtr(_unmanagedBuffer.ToInt64() + fileNameOffset), _logFileName.Length);
            Marshal.Copy(_loggerName.ToCharArray(), 0, new IntPtr(_unmanagedBuffer.ToInt64() + loggerNameOffset), _loggerName.Length);
        }

        private void EnsureUnmanagedBlock(int size)
        {
            // Reallocates only when no block exists yet or a bigger one is needed; FreeHGlobal on
            // IntPtr.Zero does nothing, so the first call needs no special case.
            if (_unmanagedBuffer == IntPtr.Zero || size > _unmanagedBufferLength)
            {
                Marshal.FreeHGlobal(_unmanagedBuffer);
                _unmanagedBuffer = Marshal.AllocHGlobal(size);
                _unmanagedBufferLength = (uint)size;
            }
        }

        private void ZeroManagedBlock()
        {
            // Fills the whole allocation with zero, not just the size requested this pass, so
            // nothing from an earlier layout survives.
            TraceEventNativeMethods.FillMemory(_unmanagedBuffer, _unmanagedBufferLength, 0);
        }

        public void Dispose()
        {
            // Resetting the pointer makes a second Dispose do nothing, and NativePointer then
            // returns IntPtr.Zero.
            if (_unmanagedBuffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_unmanagedBuffer);
                _unmanagedBuffer = IntPtr.Zero;
            }
        }
    }
}
