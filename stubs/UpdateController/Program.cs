// Stands in for the update controller: `mono UpdateController.exe <port> <data folder> [<https port>]` serves
// http://127.0.0.1:<port>/ (and https://127.0.0.1:<https port>/) from the data folder (see UpdateControllerServer.cs)
// until the process is ended.
using System;
using System.Threading;

class Program
{
    static void Main(string[] args)
    {
        using (new UpdateControllerServer(int.Parse(args[0]), args[1], args.Length > 2 ? int.Parse(args[2]) : 0))
        {
            Console.WriteLine("update controller stand-in listening on http://127.0.0.1:{0}/, data in {1}", args[0], args[1]);
            if (args.Length > 2)
            {
                Console.WriteLine("and on https://127.0.0.1:{0}/; its certificate is {1}/https.pem", args[2], args[1]);
            }
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
