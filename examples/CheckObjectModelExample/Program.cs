using System;
using Obrotro.SmartChecks.CheckObjectModel;

// Builds a site from the three ids given (id, configId, brokerId; '-' for none) and a catalog
// (id, optional name) that links to it, then prints the raw values each keeps and whether a second
// site built from the same ids is the same site.
class Program
{
    static Guid? Id(string text) => text == "-" ? (Guid?)null : new Guid(text);

    static void Print(string what, CISObject item)
    {
        Console.WriteLine(what + ":");
        foreach (var entry in item) Console.WriteLine("  {0} = {1}", entry.Key, entry.Value);
    }

    static int Main(string[] args)
    {
        try
        {
            var site = new XdSite(Id(args[0]), Id(args[1]), Id(args[2]));
            var mcat = new XdMcat(new Guid(args[3])) { XdSiteId = site.Id, XdSiteConfigId = site.ConfigId, XdSiteBrokerId = site.BrokerId };
            if (args.Length > 4) mcat.Name = args[4];
            Print("site", site);
            Print("catalog", mcat);
            Console.WriteLine("same site as a new XdSite with these ids: {0}", site.Equals(new XdSite(Id(args[0]), Id(args[1]), Id(args[2]))));
            return 0;
        }
        catch (ArgumentException e)
        {
            Console.WriteLine("refused: " + e.Message);
            return 1;
        }
    }
}
