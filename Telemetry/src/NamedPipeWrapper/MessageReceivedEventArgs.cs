/*
 * Unwraps a received pipe message, which is an XML-serialized WireMsg, into its message type and
 * the payload bytes. The payload stays serialized for the event handler to deserialize, and
 * PipeClient reuses the static Deserialize on replies.
 */
namespace Telemetry.NamedPipeWrapper
{
    using System;
    using System.IO;
    using System.Xml.Serialization;

    public class MessageReceivedEventArgs<TMessageType> : EventArgs
    {
        readonly byte[] message;

        public TMessageType MessageType { get; private set; }

        public MessageReceivedEventArgs(byte[] message)
        {
            // Null and empty buffers are rejected before deserializing. A malformed buffer makes
            // XmlSerializer throw InvalidOperationException, which PipeServer.DispatchMessage
            // catches to drop the message.
            if (message == null || message.Length == 0)
            {
                if (message == null)
                    throw new ArgumentNullException("message");
                else
                    throw new ArgumentException("Empty byte array.", "message");
            }

            var wireMsg = Deserialize<WireMsg<TMessageType>>(message);
            this.MessageType = wireMsg.MsgType;
            this.message = wireMsg.Payload;
        }

        public static TSource Deserialize<TSource>(byte[] buffer)
        {
            using (MemoryStream stream = new MemoryStream(buffer))
            {
                var serializer = new XmlSerializer(typeof(TSource));
                return (TSource)serializer.Deserialize(stream);
            }
        }

        public byte[] GetMessage()
        {
            return message;
        }
    }
}
