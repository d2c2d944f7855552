using System.Collections.Generic;
using System.Linq;

namespace Telemetry.Tracing
{
    /// <summary>
    /// StoreFront's AOT log server and the trace files of each store. Equal by value, so an
    /// unchanged hourly fetch is not taken for a change.
    /// </summary>
    public class LogServerStores
    {
        public string LogServer { get; set; }
        public List<StoreInfo> Stores { get; set; }

        public override bool Equals(object obj)
        {
            var other = obj as LogServerStores;
            return other != null && LogServer == other.LogServer
                && (Stores ?? new List<StoreInfo>()).SequenceEqual(other.Stores ?? new List<StoreInfo>());
        }

        public override int GetHashCode()
        {
            return (LogServer ?? "").GetHashCode();
        }
    }

    public class StoreInfo
    {
        public string StoreName { get; set; }
        public List<string> FileList { get; set; }

        public override bool Equals(object obj)
        {
            var other = obj as StoreInfo;
            return other != null && StoreName == other.StoreName
                && (FileList ?? new List<string>()).SequenceEqual(other.FileList ?? new List<string>());
        }

        public override int GetHashCode()
        {
            return (StoreName ?? "").GetHashCode();
        }
    }
}
