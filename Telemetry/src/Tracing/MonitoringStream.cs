/*
 * Wraps another stream for writing and counts the bytes passed through, so a writer learns how
 * much it produced even when the target cannot seek. Count, Length and Position all report the
 * same running total.
 */
using System;
using System.IO;

namespace Telemetry.Tracing
{
    /// <summary>
    /// A write-only pass-through stream that counts the bytes written through it.
    /// </summary>
    public class MonitoringStream : Stream
    {
        private readonly Stream _inner;

        public MonitoringStream(Stream inner)
        {
            _inner = inner;
        }

        public long Count { get; private set; }

        public override void Write(byte[] buffer, int offset, int count)
        {
            _inner.Write(buffer, offset, count);
            // Counted only after the inner write returns, so a write that throws is not added.
            Count += count;
        }

        public override void Flush() { _inner.Flush(); }
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => Count;
        public override long Position { get => Count; set => throw new NotSupportedException(); }
        public override int Read(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }
    }
}
