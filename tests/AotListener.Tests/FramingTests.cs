/*
 * Runs the named-pipe framing against real pipes: each frame is a 4-byte length from BitConverter
 * followed by that many bytes of WireMsg XML, whose Payload holds the XML of the request object.
 * EchoServer answers every request with the same InterruptAOTTraceReq it received, so a test can
 * compare what went out with what came back. Frame and ReadReply build and read frames by hand, so
 * the tests can write bytes the PipeClient would never produce and read replies without it. The
 * third test uses a bare NamedPipeServerStream to send a reply that is cut short.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Telemetry;
using Telemetry.NamedPipeWrapper;
using Xunit;

namespace AotListener.Tests
{
    /// <summary>
    /// The pipe framing in byte mode: a 4-byte length, then the WireMsg XML.
    /// </summary>
    public class FramingTests
    {
        /// <summary>
        /// Deserializes each incoming payload as InterruptAOTTraceReq and sends the same object
        /// back as a response type, so a reply carries the request's MutexName unchanged; Start is
        /// called before returning, so a client can connect at once.
        /// </summary>
        private static PipeServer<TelemetryServiceMessageTypes> EchoServer(string name)
        {
            var server = new PipeServer<TelemetryServiceMessageTypes>(name, PipeDirection.InOut);
            server.MessageReceived += (s, e) => server.Send(TelemetryServiceMessageTypes.MsgTypeInterruptAOTTraceRsp,
                MessageReceivedEventArgs<TelemetryServiceMessageTypes>.Deserialize<InterruptAOTTraceReq>(e.GetMessage()));
            server.Start();
            return server;
        }

        /// <summary>
        /// The request is serialized twice: first to the payload XML, then inside the WireMsg
        /// envelope; the prefix counts the envelope's bytes, not the payload's.
        /// </summary>
        private static byte[] Frame(TelemetryServiceMessageTypes type, string mutexName)
        {
            var payload = new MemoryStream();
            new XmlSerializer(typeof(InterruptAOTTraceReq)).Serialize(payload, new InterruptAOTTraceReq { MutexName = mutexName });
            var wire = new MemoryStream();
            new XmlSerializer(typeof(WireMsg<TelemetryServiceMessageTypes>)).Serialize(wire, new WireMsg<TelemetryServiceMessageTypes>(type, payload.ToArray()));
            // BitConverter uses the machine's byte order; if the envelope is 300 bytes long, the
            // frame is those 4 prefix bytes followed by the 300 XML bytes, 304 bytes in all.
            return BitConverter.GetBytes((int)wire.Length).Concat(wire.ToArray()).ToArray();
        }

        /// <summary>
        /// A pipe Read can return fewer bytes than asked for, so this keeps reading at the offset
        /// reached until count bytes are in.
        /// </summary>
        private static byte[] ReadExactly(Stream pipe, int count)
        {
            var bytes = new byte[count];
            for (int read = 0; read < count; )
            {
                read += pipe.Read(bytes, read, count - read);
            }
            return bytes;
        }

        private static string ReadReply(Stream pipe)
        {
            // Reads the 4-byte length first, then exactly that many bytes, and deserializes them
            // as the WireMsg envelope.
            var wire = MessageReceivedEventArgs<TelemetryServiceMessageTypes>.Deserialize<WireMsg<TelemetryServiceMessageTypes>>(ReadExactly(pipe, BitConverter.ToInt32(ReadExactly(pipe, 4), 0)));
            // The echo server's reply payload is the request type, so its MutexName is what the
            // test sent.
            return MessageReceivedEventArgs<TelemetryServiceMessageTypes>.Deserialize<InterruptAOTTraceReq>(wire.Payload).MutexName;
        }

        /// <summary>
        /// A 5000-character MutexName makes the frame larger than one read in each direction, so
        /// both the server and the client must put a message together from several reads.
        /// </summary>
        [Fact]
        public void MessagesLongerThanOneReadArriveWholeBothWays()
        {
            // A fresh GUID in the pipe name keeps tests that run in parallel from reaching each
            // other's servers.
            var name = "frame-" + Guid.NewGuid().ToString("N");
            var big = new string('x', 5000);
            using (var server = EchoServer(name))
            using (var client = new PipeClient<TelemetryServiceMessageTypes>(name))
            {
                client.Connect();
                var reply = client.SendRequest(TelemetryServiceMessageTypes.MsgTypeInterruptAOTTraceReq, new InterruptAOTTraceReq { MutexName = big });
                Assert.Equal(big, MessageReceivedEventArgs<TelemetryServiceMessageTypes>.Deserialize<InterruptAOTTraceReq>(reply.Payload).MutexName);
            }
        }

        /// <summary>
        /// Both frames go out in a single Write, so the server must split the byte stream at the
        /// length prefix and answer each frame, in order.
        /// </summary>
        [Fact]
        public void TwoMessagesInOneWriteGetTwoReplies()
        {
            var name = "frame-" + Guid.NewGuid().ToString("N");
            using (var server = EchoServer(name))
            using (var pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut))
            {
                pipe.Connect(5000);
                var both = Frame(TelemetryServiceMessageTypes.MsgTypeInterruptAOTTraceReq, "first").Concat(Frame(TelemetryServiceMessageTypes.MsgTypeInterruptAOTTraceReq, "second")).ToArray();
                pipe.Write(both, 0, both.Length);

                Assert.Equal("first", ReadReply(pipe));
                Assert.Equal("second", ReadReply(pipe));
            }
        }

        /// <summary>
        /// The server announces a 1000-byte reply and sends only 10; the client must report the end
        /// of the stream rather than wait for bytes that never come.
        /// </summary>
        [Fact]
        public void ReplyCutShortByTheServerThrowsInsteadOfHanging()
        {
            var name = "frame-" + Guid.NewGuid().ToString("N");
            using (var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
            using (var client = new PipeClient<TelemetryServiceMessageTypes>(name))
            {
                var serving = server.WaitForConnectionAsync().ContinueWith(_ =>
                {
                    // Consumes the client's request so the reply is only written after it has
                    // arrived.
                    server.Read(new byte[4096], 0, 4096);
                    // 14 bytes are 4 for the length prefix, which claims 1000, and 10 bytes of
                    // body; disposing the pipe straight after ends the stream.
                    server.Write(BitConverter.GetBytes(1000).Concat(new byte[10]).ToArray(), 0, 14);
                    server.Dispose();
                });
                client.Connect();
                // SendRequest runs on a task so that a hang would show up as the 10-second Wait
                // timing out rather than stalling the test run.
                var call = Task.Run(() => client.SendRequest(TelemetryServiceMessageTypes.MsgTypeResumeAOTTraceReq, new ResumeAOTTraceReq()));
                var error = Assert.Throws<AggregateException>(() => call.Wait(10000));
                // Wait wraps the task's exception, so the EndOfStreamException is expected as the
                // inner exception.
                Assert.IsType<EndOfStreamException>(error.InnerException);
            }
        }
    }
}
