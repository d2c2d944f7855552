using System;
using System.Collections.Generic;

namespace Obrotro.SmartChecks.Core
{
    /// <summary>
    /// What one check run reports: which check ran, whether its work succeeded, the check's own
    /// payload (Data) and the error texts it collected. Output processors read it.
    /// </summary>
    public class CheckStatus
    {
        public Guid CheckId { get; set; }
        public string CheckName { get; set; }
        public Version CheckVersion { get; set; }
        /// <summary>
        /// The value DoWork returned: false when the work stopped early or failed, null when the
        /// check does not say.
        /// </summary>
        public bool? Success { get; set; }
        public object Data { get; set; }
        public IEnumerable<string> Errors { get; set; }
    }
}
