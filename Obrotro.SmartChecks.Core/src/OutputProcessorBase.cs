using System.Collections;
using System.Collections.Generic;

namespace Obrotro.SmartChecks.Core
{
    /// <summary>
    /// Base of every output processor: it turns the statuses of a check's runs into the dictionary
    /// that is reported.
    /// </summary>
    public abstract class OutputProcessorBase
    {
        protected OutputProcessorBase()
        {
            Logger = new Logger(GetType().FullName);
        }

        protected Logger Logger { get; }

        public abstract IDictionary Convert(IEnumerable<CheckStatus> checkStatusCollection);
    }
}
