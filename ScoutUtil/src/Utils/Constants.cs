/*
 * Gathers fixed paths and names used across the tool. The folders and files are built once, when
 * the type initializes, from the machine-wide application data folder; the other values are
 * compile-time constants.
 */
using System;
using System.IO;

namespace ScoutUtil.Utils
{
    /// <summary>
    /// Paths and names shared by the CLI commands and the upload flow.
    /// </summary>
    public static class Constants
    {
        public static readonly string CdcInstallPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Obrotro\TelemetryService\CDC\");
        public static readonly string TelemetryDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Obrotro\TelemetryService\");
        /// <summary>
        /// Static initializers run in declaration order, so CdcInstallPath must stay above the two
        /// paths combined from it, or Path.Combine would be given null.
        /// </summary>
        public static readonly string tempCdcConfigFile = Path.Combine(CdcInstallPath, "CDCConfig.json");
        public static readonly string tempOutputFile = Path.Combine(CdcInstallPath, "output.txt");
        public const string CdcZipName = "CDC.zip";
        public static readonly string StoreFrontConfigFilesDefaultOutputPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Obrotro\Scout\StoreFrontConfig");
        public const string OBROTRO_TELEMETRY_SERVICE = "ObrotroTelemetryService";
        public const string MINIMUM_REMOTE_VERSION = "2.0.0.0";
    }
}
