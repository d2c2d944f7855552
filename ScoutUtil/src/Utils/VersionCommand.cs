/*
 * Prints the product version from the file resource of the running assembly and always returns 0;
 * the parsed options are ignored.
 */
using System;
using System.Reflection;
using System.Diagnostics;
using System.Collections.Generic;

namespace ScoutUtil.Utils
{
    public class VersionCommand : AbstractCommand
    {
        public VersionCommand(string name, Dictionary<string, string> options) : base(name, options)
        {
        }

        public override int Execute()
        {
            string dllFilePath = Assembly.GetExecutingAssembly().Location;
            // Location points to the loaded assembly file.
            FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(dllFilePath);
            // ProductVersion can be null when the file has no version resource, and WriteLine then
            // prints an empty line.
            Console.WriteLine(versionInfo.ProductVersion);

            return 0;
        }
    }
}
