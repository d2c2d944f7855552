// Stands in for Windows' logman.exe (ETW has no sessions on Linux). It keeps the event trace sessions
// it was told to create in a JSON state file (LOGMAN_STATE_FILE, default %TEMP%/logman-sessions.json)
// and answers from it:
//   logman create trace [name] -ets -n name [-o file] [-pf providers] [-max MB] [-bs KB] [-ft s] [-f bin] [-ow]
//   logman stop [name] -ets [-n name]
//   logman [query] [name] -ets [-n name]      (one session's details, or the list of all sessions)
// No events are traced. Errors print as logman prints them, with a non-zero exit code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace Logman
{
    public class Session
    {
        public string Name { get; set; }
        public string Output { get; set; }
        public string Max { get; set; }
        public string BufferSize { get; set; }
        public string FlushTimer { get; set; }
        public List<string> Providers { get; set; } = new List<string>();
    }

    internal static class Program
    {
        private const int ErrAlreadyExists = unchecked((int)0x803000B7), ErrNotFound = unchecked((int)0x80300002), ErrBadArgs = unchecked((int)0x80070057);

        private static string StateFile =>
            Environment.GetEnvironmentVariable("LOGMAN_STATE_FILE") ?? Path.Combine(Path.GetTempPath(), "logman-sessions.json");

        private static int Main(string[] args)
        {
            var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var words = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].StartsWith("-"))
                {
                    bool hasValue = i + 1 < args.Length && !args[i + 1].StartsWith("-") && !new[] { "-ets", "-ow" }.Contains(args[i], StringComparer.OrdinalIgnoreCase);
                    options[args[i].Substring(1)] = hasValue ? args[++i] : "";
                }
                else words.Add(args[i]);
            }
            string verb = words.Count > 0 && new[] { "create", "stop", "query" }.Contains(words[0], StringComparer.OrdinalIgnoreCase) ? words[0].ToLowerInvariant() : "query";
            if (verb != "query" || (words.Count > 0 && words[0].Equals("query", StringComparison.OrdinalIgnoreCase))) words.RemoveAt(0);
            if (verb == "create")
            {
                if (words.Count == 0 || !words[0].Equals("trace", StringComparison.OrdinalIgnoreCase)) return Fail("Only 'create trace' is kept by this logman stand-in.", ErrBadArgs);
                words.RemoveAt(0);
            }
            string name = options.TryGetValue("n", out string n) ? n : words.FirstOrDefault();
            // Real logman also creates, stops and queries data collector sets that are not event
            // trace sessions, without -ets; this stub returns the bad-argument code for every
            // command that lacks -ets.
            if (!options.ContainsKey("ets")) return Fail("This logman stand-in keeps only event trace sessions (-ets).", ErrBadArgs);

            var serializer = new JavaScriptSerializer();
            var sessions = File.Exists(StateFile) ? serializer.Deserialize<List<Session>>(File.ReadAllText(StateFile)) : new List<Session>();
            Session session = sessions.FirstOrDefault(s => s.Name.Equals(name ?? "", StringComparison.OrdinalIgnoreCase));
            switch (verb)
            {
                case "create":
                    if (string.IsNullOrEmpty(name)) return Fail("The data collector name is required.", ErrBadArgs);
                    if (session != null) return Fail("Data Collector already exists.", ErrAlreadyExists);
                    session = new Session
                    {
                        Name = name,
                        Output = options.TryGetValue("o", out string o) ? Path.GetFullPath(o) : Path.GetFullPath(name + ".etl"),
                        Max = options.TryGetValue("max", out string max) ? max : "",
                        BufferSize = options.TryGetValue("bs", out string bs) ? bs : "8",
                        FlushTimer = options.TryGetValue("ft", out string ft) ? ft : "0",
                    };
                    if (options.TryGetValue("pf", out string pf))
                    {
                        if (!File.Exists(pf)) return Fail("The system cannot find the file specified.", unchecked((int)0x80070002));
                        // Each non-blank line of the provider file is stored and printed back by
                        // query exactly as written; real logman instead reads a provider name or
                        // GUID, optional keywords and an optional level from each line and enables
                        // those providers in the session.
                        session.Providers.AddRange(File.ReadAllLines(pf).Where(l => l.Trim().Length > 0));
                    }
                    sessions.Add(session);
                    break;
                case "stop":
                    if (session == null) return Fail("Data Collector Set was not found.", ErrNotFound);
                    sessions.Remove(session);
                    break;
                default:
                    if (name == null)
                    {
                        Console.WriteLine();
                        Console.WriteLine("{0,-40}{1,-30}{2}", "Data Collector Set", "Type", "Status");
                        Console.WriteLine(new string('-', 79));
                        foreach (var s in sessions) Console.WriteLine("{0,-40}{1,-30}{2}", s.Name, "Trace", "Running");
                        Console.WriteLine();
                    }
                    else
                    {
                        if (session == null) return Fail("Data Collector Set was not found.", ErrNotFound);
                        Console.WriteLine();
                        Console.WriteLine("{0,-22}{1}", "Name:", session.Name);
                        Console.WriteLine("{0,-22}{1}", "Status:", "Running");
                        Console.WriteLine("{0,-22}{1}", "Output Location:", session.Output);
                        Console.WriteLine("{0,-22}{1}", "Max Size:", session.Max.Length > 0 ? session.Max + " MB" : "Off");
                        Console.WriteLine("{0,-22}{1}", "Buffer Size:", session.BufferSize);
                        Console.WriteLine("{0,-22}{1}", "Flush Timer:", session.FlushTimer);
                        Console.WriteLine();
                        Console.WriteLine("Providers:");
                        foreach (string p in session.Providers) Console.WriteLine(p);
                        Console.WriteLine();
                    }
                    Console.WriteLine("The command completed successfully.");
                    return 0;
            }
            File.WriteAllText(StateFile, serializer.Serialize(sessions));
            Console.WriteLine("The command completed successfully.");
            return 0;
        }

        private static int Fail(string message, int code)
        {
            Console.WriteLine();
            Console.WriteLine("Error:");
            Console.WriteLine(message);
            return code;
        }
    }
}
