namespace Telemetry.Tracing
{
    /// <summary>
    /// HDX traces always go to the shared default folder and keep the size given at construction;
    /// the listener's persistDirectory and maxSizeBytes apply to the WPP cache only.
    /// </summary>
    public class HDXAotTraceCache : AotTraceCache
    {
        public HDXAotTraceCache(string cacheLocation, string filePrefix = "HDXTrace", uint maxTraceSizeInMB = ScoutCollector.ConstantStrings.HDXTraceSizeLimitInMB)
            : base(cacheLocation, filePrefix, maxTraceSizeInMB)
        { }

        public override void SetPersistDirectory()
        {
            _cacheLocation = GetOrCreateDefaultPersistDirectory();
        }

        public override void SetMaxTraceSizeBytes()
        {
        }
    }
}
