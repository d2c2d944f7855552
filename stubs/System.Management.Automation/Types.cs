// Stands in for Windows PowerShell's System.Management.Automation data types: only the members the
// project calls (PSObject, PSDataCollection, ErrorRecord, ProgressRecord, ScriptBlock, the exceptions
// and the cmdlet attributes).
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace System.Management.Automation
{
    public class PSObject
    {
        public PSObject(object obj) { BaseObject = obj is PSObject p ? p.BaseObject : obj; }
        public object BaseObject { get; }
        /// <summary>
        /// Strings and null get no properties in this stub, and only the CLR type's public
        /// non-indexed properties are listed otherwise. PowerShell's adapter also exposes members
        /// such as a string's Length.
        /// </summary>
        public PSMemberInfoCollection<PSPropertyInfo> Properties =>
            new PSMemberInfoCollection<PSPropertyInfo>(BaseObject == null || BaseObject is string ? new List<PSPropertyInfo>() :
                BaseObject.GetType().GetProperties().Where(p => p.GetIndexParameters().Length == 0)
                    .Select(p => new PSPropertyInfo(p.Name, () => p.GetValue(BaseObject))).ToList());
        public override string ToString() => BaseObject?.ToString() ?? "";
    }

    public class PSPropertyInfo
    {
        private readonly Func<object> getter;
        internal PSPropertyInfo(string name, Func<object> get) { Name = name; getter = get; }
        public string Name { get; }
        public object Value => getter();
    }

    public class PSMemberInfoCollection<T> : IEnumerable<T> where T : PSPropertyInfo
    {
        private readonly List<T> items;
        internal PSMemberInfoCollection(List<T> list) { items = list; }
        public T this[string name] => items.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        Collections.IEnumerator Collections.IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public class DataAddedEventArgs : EventArgs
    {
        internal DataAddedEventArgs(int index) { Index = index; }
        public int Index { get; }
    }

    public class PSDataCollection<T> : Collection<T>
    {
        public event EventHandler<DataAddedEventArgs> DataAdded;
        protected override void InsertItem(int index, T item)
        {
            lock (this) base.InsertItem(index, item);
            DataAdded?.Invoke(this, new DataAddedEventArgs(index));
        }
    }

    public enum ErrorCategory
    {
        NotSpecified, OpenError, CloseError, DeviceError, DeadlockDetected, InvalidArgument, InvalidData, InvalidOperation,
        InvalidResult, InvalidType, MetadataError, NotImplemented, NotInstalled, ObjectNotFound, OperationStopped,
        OperationTimeout, SyntaxError, ParserError, PermissionDenied, ResourceBusy, ResourceExists, ResourceUnavailable,
        ReadError, WriteError, FromStdErr, SecurityError, ProtocolError, ConnectionError, AuthenticationError,
        LimitsExceeded, QuotaExceeded, NotEnabled
    }

    public class ErrorDetails
    {
        public ErrorDetails(string message) { Message = message; }
        public string Message { get; }
    }

    public class ErrorRecord
    {
        public ErrorRecord(Exception exception, string errorId, ErrorCategory errorCategory, object targetObject)
        {
            Exception = exception ?? throw new ArgumentNullException(nameof(exception));
            FullyQualifiedErrorId = errorId ?? "";
            Category = errorCategory;
            TargetObject = targetObject;
        }
        public Exception Exception { get; }
        public string FullyQualifiedErrorId { get; }
        public ErrorCategory Category { get; }
        public object TargetObject { get; }
        public ErrorDetails ErrorDetails { get; set; }
        public override string ToString() => ErrorDetails?.Message ?? Exception.Message;
    }

    public class ProgressRecord
    {
        public ProgressRecord(int activityId, string activity, string statusDescription)
        {
            ActivityId = activityId; Activity = activity; StatusDescription = statusDescription;
        }
        public int ActivityId { get; }
        public string Activity { get; set; }
        public string StatusDescription { get; set; }
        public string CurrentOperation { get; set; }
        public int PercentComplete { get; set; } = -1;
    }

    public class RuntimeException : SystemException
    {
        public RuntimeException() { }
        public RuntimeException(string message) : base(message) { }
        public RuntimeException(string message, Exception innerException) : base(message, innerException) { }
        internal ErrorRecord record;
        public virtual ErrorRecord ErrorRecord => record ?? (record = new ErrorRecord(this, GetType().Name, ErrorCategory.NotSpecified, null));
    }

    /// <summary>An unknown command name: "The term 'x' is not recognized ...".</summary>
    public class CommandNotFoundException : RuntimeException
    {
        public CommandNotFoundException(string message) : base(message) { }
    }

    public class ParseException : RuntimeException
    {
        public ParseException(string message) : base(message) { }
    }

    public class ParameterBindingException : RuntimeException
    {
        public ParameterBindingException(string message, Exception inner = null) : base(message, inner) { }
    }

    public class PSSnapInException : RuntimeException
    {
        public PSSnapInException(string message) : base(message) { }
    }

    public class ScriptBlock
    {
        private readonly string text;
        private ScriptBlock(string script) { text = script; }
        /// <summary>
        /// The text is stored without being parsed, so bad syntax is not caught here. PowerShell's
        /// ScriptBlock.Create throws a ParseException at this point.
        /// </summary>
        public static ScriptBlock Create(string script) => new ScriptBlock(script ?? "");
        public override string ToString() => text;
    }

    public struct SwitchParameter
    {
        public SwitchParameter(bool isPresent) { IsPresent = isPresent; }
        public bool IsPresent { get; }
        public static implicit operator bool(SwitchParameter s) => s.IsPresent;
        public static implicit operator SwitchParameter(bool b) => new SwitchParameter(b);
    }

    public enum ConfirmImpact { None, Low, Medium, High }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CmdletAttribute : Attribute
    {
        public CmdletAttribute(string verbName, string nounName) { VerbName = verbName; NounName = nounName; }
        public string VerbName { get; }
        public string NounName { get; }
        public bool SupportsShouldProcess { get; set; }
        public ConfirmImpact ConfirmImpact { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true)]
    public sealed class ParameterAttribute : Attribute
    {
        public bool Mandatory { get; set; }
        public int Position { get; set; } = int.MinValue;
        public bool ValueFromPipeline { get; set; }
        public bool ValueFromPipelineByPropertyName { get; set; }
    }

    public static class VerbsCommon { public const string Get = "Get", Set = "Set"; }
    public static class VerbsLifecycle
    {
        public const string Start = "Start", Invoke = "Invoke", Enable = "Enable", Disable = "Disable";
    }
}
