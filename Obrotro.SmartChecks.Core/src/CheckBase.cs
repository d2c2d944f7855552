using System;
using System.Collections.Generic;

namespace Obrotro.SmartChecks.Core
{
    /// <summary>
    /// Base of every check: a derived check names itself, does its work in DoWork and leaves its
    /// payload in Data and its error texts in Errors; Run packs them into a CheckStatus.
    /// </summary>
    public abstract class CheckBase
    {
        public CheckBase()
        {
            Logger = new Logger(GetType().FullName);
        }

        protected abstract Guid CheckId { get; }

        protected abstract string CheckName { get; }

        protected abstract Version CheckVersion { get; }

        protected Logger Logger { get; }

        protected object Data { get; set; }

        protected IEnumerable<string> Errors { get; set; }

        protected abstract bool? DoWork();

        /// <summary>
        /// Runs the check once. An exception from DoWork is not caught here: it reaches the caller
        /// (the cmdlet turns it into a terminating error).
        /// </summary>
        public CheckStatus Run()
        {
            bool? success = DoWork();
            return new CheckStatus
            {
                CheckId = CheckId,
                CheckName = CheckName,
                CheckVersion = CheckVersion,
                Success = success,
                Data = Data,
                Errors = Errors ?? new List<string>()
            };
        }
    }
}
