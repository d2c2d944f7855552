namespace Telemetry
{
    /// <summary>
    /// CEIP values kept for the life of the process.
    /// </summary>
    public static class CeipConfiguration
    {
        /// <summary>
        /// The VDA deployment type ("On-Prem", "Azure Cloud", ...) once it has been determined.
        /// </summary>
        public static string VDADeploymentType { get; set; }
    }
}
