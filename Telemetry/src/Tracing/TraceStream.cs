/*
 * Presents trace data as a read-only, forward-only stream containing one JSON array. The array
 * holds an opening bracket, each metadata item, then either each streamed item or the raw bytes of
 * each listed file, all comma-separated, and a closing bracket. Items are serialized with Json.NET
 * only when Read needs them. TryFillBuffer copies bytes into the caller's buffer and parks any
 * overflow in _buffer, so the next Read resumes partway through an item. The _hasItemWritten flag
 * is shared by every source, so commas also separate items across metadata, stream and files.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Telemetry.Tracing
{
    public class TraceStream : Stream
    {
        private readonly IEnumerator<TraceItem> _stream;
        private readonly IEnumerator<TraceItem> _metadata;
        private bool _hasItemWritten;

        /// <summary>
        /// A non-null file list turns on cache mode, in which file contents replace the streamed
        /// enumerator.
        /// </summary>
        private OneTraceFile[] _files = null;
        private FileStream _fileStream;
        private int _currentFileIndex = 0;

        private byte[] _buffer;
        private bool CacheEnabled { get { return _files != null; } }

        /// <summary>
        /// _outputBuffer, _offset and _count describe the unfilled part of the caller's buffer
        /// during a single Read and are cleared afterwards.
        /// </summary>
        private byte[] _outputBuffer;
        private int _offset;
        private int _count;
        private bool _isEof;
        private bool _isBegin = true;
        private readonly Encoding _encoding = Encoding.UTF8;

        public TraceStream(IEnumerator<TraceItem> metadata, IEnumerator<TraceItem> stream, OneTraceFile[] files)
        {
            _metadata = metadata;
            _stream = stream;
            _files = files;
        }

        public override bool CanRead { get { return true; } }

        public override bool CanSeek { get { return false; } }

        public override bool CanWrite { get { return false; } }

        public override void Flush()
        {
            throw new NotSupportedException();
        }

        public override long Length
        {
            get { throw new NotSupportedException(); }
        }

        public override long Position
        {
            get
            {
                throw new NotSupportedException();
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Returns true once the caller's buffer is full. With 3 bytes free and a 7-byte item, 3
        /// bytes are copied, the other 4 go into _buffer, and it returns true. With 10 bytes free,
        /// all 7 are copied, 3 remain free, and it returns false.
        /// </summary>
        private bool TryFillBuffer(byte[] srcBuffer)
        {
            if (srcBuffer.Length < _count)
            {
                Buffer.BlockCopy(srcBuffer, 0, _outputBuffer, _offset, srcBuffer.Length);

                _offset += srcBuffer.Length;
                _count -= srcBuffer.Length;
                return false;
            }

            // Fill the buffer
            Buffer.BlockCopy(srcBuffer, 0, _outputBuffer, _offset, _count);

            if (srcBuffer.Length > _count)
            {
                //Buffer left over trace item
                _buffer = new byte[srcBuffer.Length - _count];
                Buffer.BlockCopy(srcBuffer, _count, _buffer, 0, srcBuffer.Length - _count);
            }

            _offset += _count;
            _count -= _count; //0
            _outputBuffer = null;

            return true;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // A filled buffer returns the full count; only the final call returns fewer bytes.
            int read = count;

            if (_isEof)
            {
                return 0;
            }

            _outputBuffer = buffer;
            _offset = offset;
            _count = count;

            if (_isBegin)
            {
                _isBegin = false;
                if (TryFillBuffer(_encoding.GetBytes("[")))
                {
                    return read;
                }
            }

            // Bytes left over from the previous call are written before any new item, which keeps
            // the output in order.
            if (_buffer != null)
            {
                byte[] heldOver = _buffer;
                _buffer = null;
                if (TryFillBuffer(heldOver))
                {
                    return read;
                }
            }

            //Output MetaData
            if (GetMetaData())
            {
                _outputBuffer = null;
                return read;
            }

            //Output from the Stream.
            if (CacheEnabled? GetCachedTraces() : GetStreamedTrace())
            {
                _outputBuffer = null;
                return read;
            }

            // Every earlier fill here returned false, leaving at least one free byte when the
            // caller asked for any, so the closing bracket fits. The return value is the number of
            // bytes actually written.
            _isEof = true;
            TryFillBuffer(_encoding.GetBytes("]"));

            _outputBuffer = null;
            return read - _count;
        }

        private bool GetMetaData()
        {
            return GetTraceItems(_metadata);
        }

        private bool GetStreamedTrace()
        {
            return GetTraceItems(_stream);
        }

        /// <summary>
        /// Items are pulled and serialized one at a time. Once MoveNext has consumed an item it
        /// cannot be fetched again, so any part that does not fit must wait in _buffer.
        /// </summary>
        private bool GetTraceItems(IEnumerator<TraceItem> items)
        {
            if (items == null)
            {
                return false;
            }

            while (items.MoveNext())
            {
                byte[] buffer = _encoding.GetBytes(JsonConvert.SerializeObject(items.Current));

                // The separator can itself fill the buffer, in which case the item, already
                // consumed by MoveNext, is held in _buffer for the next Read.
                if (_hasItemWritten && TryFillBuffer(_encoding.GetBytes(",")))
                {
                    _buffer = buffer;
                    return true;
                }

                _hasItemWritten = true;

                if (TryFillBuffer(buffer))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Copies file bytes as they are and moves to the next file when a read returns 0.
        /// </summary>
        private bool GetCachedTraces()
        {
            int currentRead = 1;
            while (_count > 0)
            {
                if (currentRead == 0 || _fileStream == null)
                {
                    _fileStream = NextFileStream;
                }
                if (_fileStream == null)
                {
                    return false;
                }
                // Opening a file can write a comma that fills the buffer, so the count is checked
                // again before reading.
                if (_count == 0)
                {
                    return true;
                }
                currentRead = _fileStream.Read(_outputBuffer, _offset, _count);
                _count -= currentRead;
                _offset += currentRead;
            }
            return true;
        }

        private FileStream NextFileStream
        {
            get
            {
                // A file that cannot be opened is skipped. The finally block advances the index on
                // both success and failure, so each file is tried once. A comma goes before a
                // file's contents unless nothing has been written yet.
                while (_currentFileIndex < _files.Length)
                {
                    try
                    {
                        FileStream result = new FileStream(_files[_currentFileIndex].FullName, FileMode.Open, FileAccess.Read);


                        if (_hasItemWritten)
                        {
                            TryFillBuffer(_encoding.GetBytes(","));
                        }
                        else
                        {
                            _hasItemWritten = true;
                        }
                        return result;
                    }
                    catch (Exception)
                    {
                        // We can't read this file, move onto the next.
                    }
                    finally
                    {
                        _currentFileIndex++;
                    }
                }
                return null;
            }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotImplementedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotImplementedException();
        }
    }
}
