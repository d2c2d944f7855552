using ScoutUtil.Utils.Common;

namespace ScoutUtil.Utils
{
    /// <summary>
    /// Paths ScoutUI shares between pages: the log file, and a Scout bundle already on disk that
    /// is uploaded as it is instead of zipping the collection folder (null when there is none).
    /// </summary>
    public static class Global
    {
        public static string ScoutLogPath
        {
            get { return Logging.LogFilePath; }
        }

        public static string ExistingScoutBundlePath { get; set; }
    }
}
