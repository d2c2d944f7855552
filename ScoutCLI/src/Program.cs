using System;
using ScoutUtil.Utils;
using ScoutUtil.Utils.Common;

namespace ScoutCLI {
	/// <summary>
	/// User interface for invoke Scout operators.
	/// </summary>
	static class Program {
		/// <summary>
		/// Start to execute ScoutCLI.exe with args.
		/// </summary>
		/// <param name="args">ScoutCLI options.</param>
		static int Main(string[] args) {
            // Stays -1 unless Process returns, so any exception from logging, parsing or
            // processing exits with -1.
            int exitCode = -1;
            try
            {
				Logging.Info("Enter ScoutCLI.exe with arguments: " + string.Join(" ", args));
                // The shared instance must parse arguments before Process runs.
                ScoutCommandLine.Instance.ParseArgs(args);
                exitCode = ScoutCommandLine.Instance.Process();
				Logging.Info("Exist ScoutCLI.exe with error code: " + exitCode);
            }
            catch (Exception e)
            {
				Logging.Error("Exception happened while executing ScoutCLI.exe: " + e.Message);
				Console.WriteLine("Exception happened while executing ScoutCLI.exe: " + e.Message);
            }
            return exitCode; 
		}
	}
}
