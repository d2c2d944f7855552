/*
 * Holds one process-wide parse of the command line and turns it into a command object. The caller
 * runs ParseArgs first, which fills the subcommand and the option map that the flag properties
 * read. Process then picks the matching AbstractCommand through CreateCommand, hands it that same
 * option dictionary and returns its Execute result as the exit code.
 */
using System;
using System.Collections.Generic;
using ScoutUtil.CLI;

namespace ScoutUtil.Utils
{
    public class ScoutCommandLine
    {
        /// <summary>
        /// Together with the lock in Instance, volatile gives double-checked creation: the lock is
        /// taken only while no instance exists yet.
        /// </summary>
        private static volatile ScoutCommandLine mInstance;
        private static object syncRoot = new Object();

        public static ScoutCommandLine Instance
        {
            get
            {
                if (mInstance == null)
                {
                    lock (syncRoot)
                    {
                        if (mInstance == null) mInstance = new ScoutCommandLine();
                    }
                }

                return mInstance;
            }
        }

        private ScoutCommandLine()
        {
            mSubcomamnd = "";
            mOptions = new Dictionary<string, string>();
        }

        private string mSubcomamnd { get; set; }
        private Dictionary<string, string> mOptions { get; set; }

        public bool Help
        {
            get
            {
                // Help applies whatever the subcommand; for example, "starttrace -h" shows the usage.
                return (mOptions.ContainsKey("-help") || mOptions.ContainsKey("-h"));
            }
        }

        public bool Version
        {
            get
            {
                // Version counts only when there is no subcommand, so "collect -v" runs Collect
                // instead.
                return ((string.IsNullOrEmpty(mSubcomamnd) && (mOptions.ContainsKey("-version") || mOptions.ContainsKey("-v"))));
            }
        }

        public bool Collect
        {
            get
            {
                return (mSubcomamnd == "collect");
            }
        }

        public bool StartTrace
        {
            get
            {
                return (mSubcomamnd == "starttrace");
            }
        }

        public bool StopTrace
        {
            get
            {
                return (mSubcomamnd == "stoptrace");
            }
        }

        public bool ListSession
        {
            get
            {
                return (mSubcomamnd == "listsession");
            }
        }

        public bool StartCDC
        {
            get
            {
                return (mSubcomamnd == "startcdc");
            }
        }

        public bool StopCDC
        {
            get
            {
                return (mSubcomamnd == "stopcdc");
            }
        }

        /// <summary>
        /// Help is tested first, so -h overrides any subcommand, and an empty or unknown subcommand
        /// also falls through to Help. No validation happens here; commands that override
        /// ValidateOptions call it inside their own Execute.
        /// </summary>
        private AbstractCommand CreateCommand()
        {
            AbstractCommand cmd = null;

            if (Help)
            {
                cmd = new HelpCommand("Help", mOptions);
            }
            else if (Version)
            {
                cmd = new VersionCommand("Version", mOptions);
            }
            else if (Collect)
            {
                cmd = new CollectCommand("Collect", mOptions);
            }
            else if (StartTrace)
            {
                cmd = new StartTraceCommand("StartTrace", mOptions);
            }
            else if (StopTrace)
            {
                cmd = new StopTraceCommand("StopTrace", mOptions);
            }
            else if (ListSession)
            {
                cmd = new ListSessionCommand("ListSession", mOptions);
            }
            else if (StartCDC)
            {
                cmd = new StartCDCCommand("StartCDC", mOptions);
            }
            else if (StopCDC)
            {
                cmd = new StopCDCCommand("StopCDC", mOptions);
            }
            else
            {
                cmd = new HelpCommand("Help", mOptions);
            }

            return cmd;
        }

        public void ParseArgs(string[] arguments)
        {
            // An empty array returns before anything is cleared, so earlier parse results remain,
            // or the empty defaults of a fresh instance, which select Help.
            if ((arguments == null) || (arguments.Length == 0))
            {
                return;
            }

            mSubcomamnd = "";
            mOptions.Clear();

            for (int i = 0; i < arguments.Length; i++)
            {
                // Only the first token can be the subcommand; a non-dash token elsewhere that is
                // not taken as a value is ignored, as with "x" in "collect x".
                if (i == 0 && !arguments[i].StartsWith("-"))
                {
                    mSubcomamnd = arguments[i].ToLower();
                    continue;
                }

                if (arguments[i].StartsWith("-"))
                {
                    string k = arguments[i].ToLower();

                    string v;
                    // A following token without a leading dash becomes the value and is skipped;
                    // otherwise the flag maps to "". Example: "starttrace -n Web -h" gives
                    // subcommand starttrace and options {-n: Web, -h: ""}. Keys are lowercased and
                    // values keep their case, so a value can never itself begin with a dash.
                    if (i + 1 < arguments.Length && !arguments[i + 1].StartsWith("-"))
                    {
                        v = arguments[i + 1];
                        i++;
                    }
                    else
                    {
                        v = "";
                    }

                    // A repeated option key makes Dictionary.Add throw ArgumentException, which
                    // ParseArgs does not catch.
                    mOptions.Add(k, v);
                }
            }
        }

        public int Process()
        {
            AbstractCommand command = CreateCommand();
            return command.Execute();
        }
    }
}
