using System;
using System.Runtime.Serialization;

namespace Obrotro.Networking.WebSocket.Rpc
{
    /// <summary>
    /// Raised when the destination of a gateway message cannot be found.
    /// </summary>
    [Serializable]
    public class RpcGatewayDispatchDestinationNotFoundException : Exception
    {
        /// <summary>
        /// DestinationNotFoundException
        /// </summary>
        public RpcGatewayDispatchDestinationNotFoundException()
        {
        }

        /// <summary>
        /// DestinationNotFoundException
        /// </summary>
        public RpcGatewayDispatchDestinationNotFoundException(string message) : base(message)
        {
        }

        /// <summary>
        /// DestinationNotFoundException
        /// </summary>
        public RpcGatewayDispatchDestinationNotFoundException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// DestinationNotFoundException
        /// </summary>
        protected RpcGatewayDispatchDestinationNotFoundException(
            SerializationInfo info,
            StreamingContext context) : base(info, context)
        {
        }
    }
}
