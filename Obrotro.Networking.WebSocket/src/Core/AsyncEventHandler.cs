/*
 * Lets asynchronous event handlers be raised so that each is awaited in subscription order; a null
 * event completes at once.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Obrotro.Networking.WebSocket.Core
{
    public delegate Task AsyncEventHandler<in T>(T eventArgs);

    public static class AsyncEventHandlerExtensions
    {
        /// <summary>
        /// Runs every handler of the event, one after the other.
        /// </summary>
        public static async Task InvokeAsync<T>(this AsyncEventHandler<T> handler, T eventArgs)
        {
            if (handler == null)
            {
                return;
            }
            // An exception from one handler ends the loop and propagates, so later handlers do not
            // run.
            foreach (var item in handler.GetInvocationList().Cast<AsyncEventHandler<T>>())
            {
                await item(eventArgs).ConfigureAwait(false);
            }
        }
    }
}
