using System;

namespace Telemetry
{
    /// <summary>
    /// Thrown when an injected file would take the name of another entry in the package.
    /// </summary>
    public class InputPathConflictException : Exception
    {
        public InputPathConflictException(string message) : base(message)
        {
        }
    }
}
