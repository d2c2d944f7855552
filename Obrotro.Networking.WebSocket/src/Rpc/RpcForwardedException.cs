/*
 * Exception for errors that occur remotely and are raised locally. Its four constructors pass the
 * message, inner exception or serialization data unchanged to System.Exception, and the protected
 * one rebuilds an instance from serialized data.
 */
using System;
using System.Runtime.Serialization;

namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// Represents exceptions which originate remotely but forwarded locally.
    /// </summary>
    [Serializable]
    public class RpcForwardedException : System.Exception
    {
        public RpcForwardedException()
        {
        }

        public RpcForwardedException(string message) : base(message)
        {
        }

        public RpcForwardedException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected RpcForwardedException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
