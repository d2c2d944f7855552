using System.IO.Pipes;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Telemetry.NamedPipeWrapper
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;
    using System.Xml.Serialization;

    /// <summary>
    /// Wrapper for a <see cref="NamedPipeServerStream"/>.
    /// </summary>
    public sealed class PipeServer<TMessageType> : IDisposable
    {
        bool disposed = false;
        /// <summary>
        /// Created after the server stream in the constructor.
        /// </summary>
        readonly CancellationTokenSource cancellationTokenSource = null;
        CancellationToken cancellationToken;
        private readonly string PipeName;
        private readonly PipeDirection PipeDirection;

        /// <summary>
        /// The wrapped <see cref="NamedPipeServerStream"/>.
        /// </summary>
        public NamedPipeServerStream ServerStream { get; private set; }

        public event EventHandler<MessageReceivedEventArgs<TMessageType>> MessageReceived;

        public PipeServer(string pipeName, PipeDirection pipeDirection)
        {
            this.PipeName = pipeName;
            this.PipeDirection = pipeDirection;

            this.CreateServerStream();

            this.cancellationTokenSource = new CancellationTokenSource();
            this.cancellationToken = this.cancellationTokenSource.Token;
        }

        /// <summary>
        /// Start an asynchronous server that listens for incoming connections.
        /// Incoming connections can be stopped with a call to
        /// the <see cref="PipeServer.Stop"/> method.
        /// </summary>
        public void Start()
        {
            this.Start(this.cancellationTokenSource.Token);
        }

        /// <summary>
        /// Start an asynchronous server that listens for incoming connections.
        /// Incoming connections can be stopped with a call to
        /// the <see cref="PipeServer.Stop"/> method or explicitly via the specified
        /// <paramref name="token"/>.
        /// </summary>
        /// <param name="token">Token that stops listening when cancelled.</param>
        public void Start(CancellationToken token)
        {
            if (this.disposed)
                throw new ObjectDisposedException(typeof(PipeServer<TMessageType>).Name + " - Starting");

            // One state object holds the stream, buffer and external token, and it is reused
            // across every read and reconnect.
            var state = new PipeServerState(this.ServerStream, token);
            this.ServerStream.BeginWaitForConnection(ConnectionCallback, state);
        }

        private void ConnectionCallback(IAsyncResult ar)
        {
            var state = (PipeServerState)ar.AsyncState;
            // The connection must be completed before the first read is started.
            try
            {
                state.PipeServer.EndWaitForConnection(ar);
            }
            catch (ObjectDisposedException)
            {
                return;
            }

            state.PipeServer.BeginRead(state.Buffer, 0, state.Buffer.Length,
                ReadCallback, state);
        }

        /// <summary>
        /// Stops this <see cref="PipeServer"/> instance from listening for
        /// more incoming connections.
        /// </summary>
        public void Stop()
        {
            if (this.disposed)
                throw new ObjectDisposedException(typeof(PipeServer<TMessageType>).Name + " - Stopping");
            this.cancellationTokenSource.Cancel();
        }

        /// <summary>
        /// Sends a message to the client.
        /// </summary>
        /// <param name="msgType">The type of the message.</param>
        /// <param name="obj">The payload to serialize and send.</param>
        public void Send<TSource>(TMessageType msgType, TSource obj)
        {
            if (this.disposed)
                throw new ObjectDisposedException(typeof(PipeServer<TMessageType>).Name + " - Sending");
            // Wrap the serialized payload into a WireMsg.
            var tmpBuffer = Serialize(obj);
            tmpBuffer = Serialize(new WireMsg<TMessageType>(msgType, tmpBuffer));
            // Byte mode keeps no message boundaries, so there the WireMsg goes after its 4-byte length.
            tmpBuffer = PipeMode.Frame(tmpBuffer);
            // The write is asynchronous. The stream is passed as state so that SendCallback ends
            // the write on the same instance.
            this.ServerStream.BeginWrite(tmpBuffer, 0, tmpBuffer.Length, SendCallback, this.ServerStream);
        }

        private void SendCallback(IAsyncResult iar)
        {
            var serverStream = (NamedPipeServerStream)iar.AsyncState;
            try
            {
                serverStream.EndWrite(iar);
            }
            catch (ObjectDisposedException)
            {
                // Under Mono the write can complete after a client that has read its reply has gone and the
                // stream is closed; the reply is out, so there is nothing left to end.
            }
        }

        private void CreateServerStream()
        {
            // Everyone gets data, attribute and permission-read rights but not instance creation
            // or ACL changes. The current user gets full control. Mono has no pipe ACLs (nor
            // WindowsIdentity.User), so there the pipe is made without them.
            PipeSecurity pipeSecurity = null;
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                pipeSecurity = new PipeSecurity();

                // Grant Everyone read and write access.
                pipeSecurity.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes | PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes | PipeAccessRights.ReadPermissions | PipeAccessRights.Synchronize, AccessControlType.Allow));
                // Grant the current user all rights.
                pipeSecurity.AddAccessRule(new PipeAccessRule(System.Security.Principal.WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, AccessControlType.Allow));
            }

            // Message mode makes IsMessageComplete mark message boundaries; without it messages
            // carry a length prefix. Zero buffer sizes leave the sizes to the system.
            this.ServerStream = new NamedPipeServerStream(
                this.PipeName,
                this.PipeDirection, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeMode.Message ? PipeTransmissionMode.Message : PipeTransmissionMode.Byte, PipeOptions.Asynchronous,
                0, 0, pipeSecurity);
        }

        private void ReadCallback(IAsyncResult ar)
        {
            var state = (PipeServerState)ar.AsyncState;
            var numBytesRead = state.PipeServer.EndRead(ar);

            // Zero bytes read means the client has closed. Fragments accumulate in state.Message
            // until the message is complete (in byte mode: until a whole length-prefixed message is
            // there), which is then dispatched and removed.
            if (numBytesRead > 0)
            {
                state.Message.AddRange(state.Buffer.Take(numBytesRead));

                if (PipeMode.Message)
                {
                    if (state.PipeServer.IsMessageComplete)
                    {
                        this.DispatchMessage(state.Message.ToArray());
                        state.Message.Clear();
                    }
                }
                else
                {
                    while (state.Message.Count >= 4 && state.Message.Count - 4 >= BitConverter.ToInt32(state.Message.Take(4).ToArray(), 0))
                    {
                        var length = BitConverter.ToInt32(state.Message.Take(4).ToArray(), 0);
                        this.DispatchMessage(state.Message.Skip(4).Take(length).ToArray());
                        state.Message.RemoveRange(0, 4 + length);
                    }
                }
            }

            // Reading continues while the client is connected. After a disconnect a new instance
            // replaces ServerStream, the old stream is closed, and the new one waits for the next client.
            if (!this.cancellationToken.IsCancellationRequested &&
                !state.ExternalCancellationToken.IsCancellationRequested)
            {
                // Mono leaves IsConnected true after the client has gone, so a zero-byte read
                // also ends the connection.
                if (numBytesRead > 0 && state.PipeServer.IsConnected)
                {
                    state.PipeServer.BeginRead(state.Buffer, 0, state.Buffer.Length,
                        this.ReadCallback, state);
                    return;
                }

                // The new instance is made before the old one closes: on Mono the instances share
                // one listening socket, which closing the last instance would drop with any client
                // already waiting on it.
                this.CreateServerStream();

                state.PipeServer.Close();

                state.PipeServer = this.ServerStream;
                state.PipeServer.BeginWaitForConnection(this.ConnectionCallback, state);
            }
        }

        /// <summary>
        /// A message that does not deserialize as a WireMsg is dropped, so it cannot end the
        /// process from the read callback.
        /// </summary>
        private void DispatchMessage(byte[] message)
        {
            MessageReceivedEventArgs<TMessageType> args;
            try
            {
                args = new MessageReceivedEventArgs<TMessageType>(message);
            }
            catch (InvalidOperationException)
            {
                return;
            }
            this.OnMessageReceived(args);
        }

        private void OnMessageReceived(MessageReceivedEventArgs<TMessageType> e)
        {
            var handler = this.MessageReceived;
            if (handler != null)
            {
                var clientInfo = new ClientInfo();
                // RunAsClient impersonates the connected client, so FillWindowIdentity captures
                // the client's identity rather than the service's.
                this.ServerStream.RunAsClient(clientInfo.FillWindowIdentity);
                clientInfo.Check();
                if (clientInfo.Allowed)
                {
                    handler(this, e);
                }
                else
                {
                    // A refused request gets a reply with the default message type, which
                    // PipeClient.SendRequest turns into an InvalidOperationException.
                    Send(default(TMessageType), "Pipe access denied.");
                }
            }
        }

        /// <summary>
        /// Release all resources held by this wrapper.
        /// </summary>
        public void Dispose()
        {
            if (!this.disposed)
            {
                this.cancellationTokenSource.Dispose();
                this.ServerStream.Dispose();

                this.disposed = true;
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
