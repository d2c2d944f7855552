/*
 * Takes the trace cache folder and size limit from the parsed trace parameters.
 * SetPersistDirectory uses the configured directory, creating it if needed, or else the base
 * class's default folder. SetMaxTraceSizeBytes raises the limit only when the configured byte
 * size, in whole MB, is at least the constructor value.
 */
using Telemetry.Collection;

namespace Telemetry.Tracing
{
    public class WppAotTraceCache : AotTraceCache
    {
        /// <summary>
        /// Kept as the floor for SetMaxTraceSizeBytes, so repeated calls compare against the
        /// constructor value rather than a limit raised earlier.
        /// </summary>
        private readonly uint _constructorTraceSizeInMB;

        public WppAotTraceCache(string cacheLocation, string filePrefix = "AOTTrace", uint maxTraceSizeInMB = ScoutCollector.ConstantStrings.AOTTraceSizeLimitInMB)
            : base(cacheLocation, filePrefix, maxTraceSizeInMB)
        {
            _constructorTraceSizeInMB = maxTraceSizeInMB;
        }

        public override void SetPersistDirectory()
        {
            // Set the PersistDirectory attribute of the cache
            var traceParams = ListenerParameterParser.GetTraceParams();
            // A missing parameter set and an empty directory setting both fall back to the default
            // folder.
            if (traceParams == null || string.IsNullOrEmpty(traceParams.persistDirectory))
            {
                _cacheLocation = GetOrCreateDefaultPersistDirectory();
            }
            else
            {
                _cacheLocation = traceParams.persistDirectory;
                if (!System.IO.Directory.Exists(_cacheLocation))
                {
                    System.IO.Directory.CreateDirectory(_cacheLocation);
                }
            }
        }

        public override void SetMaxTraceSizeBytes()
        {
            var traceParams = ListenerParameterParser.GetTraceParams();
            // The size setting replaces the limit unless it is below the constructor value.
            // Bytes are cut down to whole MB, e.g. 157286400 gives 150.
            if (traceParams != null && (traceParams.maxSizeBytes.HasValue && traceParams.maxSizeBytes / 1024 / 1024 >= _constructorTraceSizeInMB))
            {
                _maxTraceSizeInMB = (uint)(traceParams.maxSizeBytes / 1024 / 1024);
            }
        }
    }
}
