using System;
using System.IO;
using Newtonsoft.Json;
using Obrotro.Cds.BrokerAgent;

// Reads a signed JWK public key (JSON, from the file named or from standard input), prints the
// key it holds, then writes it back in the library's camelCase form.
class Program
{
    static void Main(string[] args)
    {
        string json = args.Length > 0 ? File.ReadAllText(args[0]) : Console.In.ReadToEnd();
        var signed = JsonConvert.DeserializeObject<SignedJwkPublicKey>(json);
        Console.WriteLine("key {0} ({1}) signed by {2}", signed.Key?.Kid, signed.Key?.Kty,
            AgentTraceSupportMethods.TraceBrowserName(signed.Signature?.SigningEntity));
        Console.WriteLine(JsonConvert.SerializeObject(signed, Formatting.Indented));
    }
}
