/*
 * Holds the fixed exception messages that the datagram client throws when it starts twice or
 * starts during a stop.
 */
namespace Obrotro.Networking.WebSocket.Resources
{
    internal static class MainResources
    {
        internal const string DatagramClient_Exception_AlreadyStarted = "Already started.";

        internal const string DatagramClient_Exception_StopAsyncInProgress = "StopAsync is in progress.";
    }
}
