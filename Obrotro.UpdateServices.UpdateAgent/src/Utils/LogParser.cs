using System;
using System.IO;
using System.Linq;

namespace Obrotro.UpdateServices.UpdateAgent.Utils
{
    internal static class LogParser
    {
        /// <summary>
        /// Folder the VDA installer writes its logs to (under the service account's temp folder).
        /// </summary>
        private static readonly string InstallerLogFolder = Path.Combine(Path.GetTempPath(), "Obrotro", "XenDesktop Installer");

        /// <summary>
        /// The lines of the newest installer log that report an error, one per line; null when
        /// there is no log or no such line.
        /// </summary>
        public static string GetInstallationErrorLogs()
        {
            try
            {
                var log = new DirectoryInfo(InstallerLogFolder).GetFiles("*.log").OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
                if (log == null)
                {
                    return null;
                }
                var errors = File.ReadLines(log.FullName).Where(line => line.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                return errors.Count == 0 ? null : string.Join(Environment.NewLine, errors);
            }
            catch (Exception ex)
            {
                CustomLogger.TraceError("GetInstallationErrorLogs: " + ex.Message);
                return null;
            }
        }
    }
}
