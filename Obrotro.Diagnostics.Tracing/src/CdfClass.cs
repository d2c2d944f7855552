using System;

namespace Obrotro.Diagnostics.Tracing
{
    /// <summary>
    /// The class (severity) of a trace line. The values are bit flags, so a set of classes can be
    /// passed on as ETW keywords; All enables every class.
    /// </summary>
    [Flags]
    public enum CdfClass : uint
    {
        Error = 0x1,
        Warning = 0x2,
        Information = 0x4,
        Verbose = 0x8,

        /// <summary>
        /// Short name of Error, used when counting error records.
        /// </summary>
        E = Error,

        All = 0xFFFFFFFF
    }
}
