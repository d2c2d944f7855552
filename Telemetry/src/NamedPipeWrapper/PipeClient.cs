namespace Telemetry.NamedPipeWrapper
{
    using System;
    using System.IO;
    using System.IO.Pipes;
    using System.Linq;
    using System.Security.Principal;
    using System.Xml.Serialization;

    /// <summary>
    /// Wrapper for a <see cref="NamedPipeClientStream"/>.
    /// </summary>
    public class PipeClient<MsgType> : IDisposable
        where MsgType : struct, IComparable
    {
        bool disposed;

        public string PipeName { get; private set; }

        NamedPipeClientStream Pipe { get; set; }

        private const string LocalComputer = ".";

        private const int BufferSize = 1024;

        /// <summary>
        /// Constructs a new <c>PipeClient</c> to connect to the <c>NamedPipeServerStream</c>
        /// with the specified pipe name.
        /// </summary>
        /// <param name="pipeName">
        /// The name of the server's pipe.
        /// The client will connect to the server via this pipe name.
        /// </param>
        public PipeClient(string pipeName)
        {
            if (pipeName == null)
                throw new ArgumentNullException("pipeName");
            this.PipeName = pipeName;
        }

        public void Connect(int mills = 5000)
        {
            // Impersonation level lets the server run code as this client, which PipeServer relies
            // on for its access check.
            Pipe = new NamedPipeClientStream(LocalComputer, this.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.Impersonation);
            Pipe.Connect(mills);
            // Message read mode can only be set once connected. ReadMessage relies on it for
            // IsMessageComplete.
            if (PipeMode.Message)
                Pipe.ReadMode = PipeTransmissionMode.Message;
        }

        public WireMsg<MsgType> SendRequest<SType>(MsgType msgType, SType obj)
        {
            // The object is serialized, wrapped in a WireMsg, and serialized again. The server
            // unwraps the same two layers.
            byte[] tmpBuffer = Serialize(obj);
            tmpBuffer = Serialize(new WireMsg<MsgType>(msgType, tmpBuffer));
            tmpBuffer = PipeMode.Frame(tmpBuffer);
            Pipe.Write(tmpBuffer, 0, tmpBuffer.Length);
            byte[] buffer = ReadMessage();
            WireMsg<MsgType> returnMsg = MessageReceivedEventArgs<MsgType>.Deserialize<WireMsg<MsgType>>(buffer);
            MsgType returnedMsgType = returnMsg.MsgType;
            // The default MsgType value (the zero enum member) is reserved for error replies whose
            // payload is a serialized string, so no real request type should use it.
            if (returnedMsgType.CompareTo(default(MsgType)) == 0)
                throw new InvalidOperationException(MessageReceivedEventArgs<MsgType>.Deserialize<string>(returnMsg.Payload));
            return returnMsg;
        }

        /// <summary>
        /// Reads a message from the client pipe
        /// </summary>
        /// <returns>Message received over the pipe</returns>
        private byte[] ReadMessage()
        {
            MemoryStream stream = new MemoryStream();
            byte[] buffer = new byte[BufferSize];

            // Reads 1024-byte chunks until the message ends (in byte mode: until the length prefix
            // and the whole message it announces are in). For example, a 2500-byte reply takes
            // three reads.
            do
            {
                int bytesRead = Pipe.Read(buffer, 0, buffer.Length);
                if (bytesRead == 0)
                    throw new EndOfStreamException("The pipe closed before the whole reply arrived.");
                stream.Write(buffer, 0, bytesRead);
            } while (PipeMode.Message ? !Pipe.IsMessageComplete : (stream.Length < 4 || stream.Length - 4 < BitConverter.ToInt32(stream.GetBuffer(), 0)));

            return PipeMode.Message ? stream.ToArray() : stream.ToArray().Skip(4).ToArray();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    Pipe.Dispose();
                }

                disposed = true;
            }
        }

        private static byte[] Serialize<SType>(SType obj)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                var serializer = new XmlSerializer(typeof(SType));
                serializer.Serialize(stream, obj);
                return stream.ToArray();
            }
        }
    }
}
