// Stands in for the CIS upload service: `mono CisService.exe <port> <data folder>` serves
// http://127.0.0.1:<port>/ from the data folder (see CisServer.cs) until the process is ended.
using System;
using System.Threading;

class Program
{
    static void Main(string[] args)
    {
        using (new CisServer(int.Parse(args[0]), args[1]))
        {
            Console.WriteLine("CIS stand-in listening on http://127.0.0.1:{0}/, data in {1}", args[0], args[1]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
