/*
 * Base for the CLI subcommands: each one gets a name and the shared parsed option map, may
 * override ValidateOptions (true by default) and does its work in Execute, which returns the exit
 * code.
 */
using System.Collections.Generic;

namespace ScoutUtil.Utils
{
    public abstract class AbstractCommand
    {
        protected string mName { get; set; }
        protected Dictionary<string, string> mOptions { get; set; }

        protected AbstractCommand(string name, Dictionary<string, string> options)
        {
            mName = name;
            mOptions = options;
        }

        public abstract int Execute();

        public virtual bool ValidateOptions()
        {
            return true;
        }   

        /// <summary>
        /// Keys were lowercased by the parser, and a flag given without a value yields "" here
        /// rather than null.
        /// </summary>
        protected string GetOptionValue(string name)
        {
            if (mOptions.TryGetValue(name, out string val)) return val;
            return null;
        }

        // Escapes a value for use inside a double-quoted PowerShell string.
        protected static string EscapeForPowerShell(string value)
        {
            // The backtick is escaped first so the escapes added for quotes and $ are not doubled:
            // a"$b becomes a`"`$b.
            if (value == null) return null;
            return value.Replace("`", "``").Replace("\"", "`\"").Replace("$", "`$");
        }
    }
}
