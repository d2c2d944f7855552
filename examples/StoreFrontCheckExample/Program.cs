using System;
using System.IO;
using System.Web.Script.Serialization;
using Obrotro.SmartChecks.Core;
using Obrotro.SmartChecks.StoreFrontCheck;

// Reads a StoreFront check's payload (PayloadData as JSON, from the file named or from standard
// input), hands it to the output processor as the status of one check run, and prints the alerts
// it raised as JSON.
class Program
{
    static void Main(string[] args)
    {
        string json = args.Length > 0 ? File.ReadAllText(args[0]) : Console.In.ReadToEnd();
        var serializer = new JavaScriptSerializer();
        var status = new CheckStatus { CheckName = "StoreFront Check", Success = true, Data = serializer.Deserialize<PayloadData>(json) };
        Console.WriteLine(serializer.Serialize(new StoreFrontCheckOP().Convert(new[] { status })));
    }
}
