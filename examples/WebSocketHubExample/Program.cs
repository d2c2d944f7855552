/*
 * Greeter is registered on the server as the IGreeter service, and the client finds that server
 * through a lambda that returns the single host id "server-1" with the same URL. The client then
 * asks for a channel by the interface's full name and calls it through the returned proxy. Each
 * async step is awaited in turn, so the server is listening before the client starts, and the
 * client stops before the server.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Obrotro.Networking.WebSocket.Hub;
using Obrotro.Networking.WebSocket.Rpc;

// Starts a hub server on a loopback URL prefix, connects a hub client to it, calls the server's
// IGreeter service over RPC with the name given (default "world"), prints the reply, then stops
// both. Usage: WebSocketHubExample.exe [name] [port]
public interface IGreeter
{
    Task<string> GreetAsync(string name);
}

public class Greeter : IGreeter
{
    public Task<string> GreetAsync(string name) => Task.FromResult("Hello, " + name + " (from " + Environment.MachineName + ")");
}

class Program
{
    static int Main(string[] args)
    {
        var name = args.Length > 0 ? args[0] : "world";
        // Without a second argument, FreePort picks the port. A non-numeric argument makes
        // int.Parse throw.
        var port = args.Length > 1 ? int.Parse(args[1]) : FreePort();
        var url = "http://127.0.0.1:" + port + "/hub/";

        var server = RpcHubServer.GetServerInstance("example-server");
        server.AddServices(new RpcService<IGreeter, Greeter>());
        server.StartServerAsync("server-1", new RpcHubServerOptions { Urls = new[] { url } }).GetAwaiter().GetResult();
        Console.WriteLine("server listening on {0}", url);

        var client = RpcHubClient.GetClientInstance("example-client");
        client.StartClientAsync("client-1",
            e => Task.FromResult<IEnumerable<RpcHubUriInfo>>(new[] { new RpcHubUriInfo { HostId = "server-1", Uri = new Uri(url) } }),
            new RpcHubClientOptions(), waitForFirstRun: true).GetAwaiter().GetResult();

        var greeter = client.TryGetChannelByIndex<IGreeter>(typeof(IGreeter).FullName, out var connection);
        // A null proxy means no channel for IGreeter was found, so the program exits with 1.
        if (greeter == null)
        {
            Console.WriteLine("client did not connect");
            return 1;
        }
        Console.WriteLine("client connected to {0}", connection.HostId);
        Console.WriteLine("reply: {0}", greeter.GreetAsync(name).GetAwaiter().GetResult());

        client.StopAsync().GetAwaiter().GetResult();
        server.StopAsync().GetAwaiter().GetResult();
        Console.WriteLine("stopped");
        return 0;
    }

    /// <summary>
    /// Binding to port 0 lets the OS pick an unused loopback port. The listener stops at once so
    /// the hub server can bind that number.
    /// </summary>
    static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
