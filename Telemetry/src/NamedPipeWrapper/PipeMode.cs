namespace Telemetry.NamedPipeWrapper
{
    using System;
    using System.Linq;

    /// <summary>
    /// The transmission mode that <see cref="PipeServer{TMessageType}"/> and <see cref="PipeClient{MsgType}"/> share.
    /// Mono has no message mode: there the pipe is in byte mode and each message goes after its 4-byte length.
    /// </summary>
    internal static class PipeMode
    {
        internal static readonly bool Message = Environment.OSVersion.Platform == PlatformID.Win32NT;

        /// <summary>The bytes written for one message: the message itself, or in byte mode its length and then the message.</summary>
        internal static byte[] Frame(byte[] message) => Message ? message : BitConverter.GetBytes(message.Length).Concat(message).ToArray();
    }
}
