using System;
using System.IO;
using System.Web.Script.Serialization;
using Newtonsoft.Json;
using Obrotro.SmartChecks.Core;
using Obrotro.SmartChecks.StoreFrontCheck;

// Reads a StoreFront check's payload (PayloadData as JSON, from the file named or from standard
// input), hands it to the output processor as the status of one check run (an empty input is a run
// with no status), and prints the alerts it raised as JSON. Json.NET reads the payload, since it
// makes SFVersion's System.Version from its string.
class Program
{
    static void Main(string[] args)
    {
        string json = args.Length > 0 ? File.ReadAllText(args[0]) : Console.In.ReadToEnd();
        var statuses = json.Trim().Length == 0 ? new CheckStatus[0]
            : new[] { new CheckStatus { CheckName = "StoreFront Check", Success = true, Data = JsonConvert.DeserializeObject<PayloadData>(json) } };
        Console.WriteLine(new JavaScriptSerializer().Serialize(new StoreFrontCheckOP().Convert(statuses)));
    }
}
