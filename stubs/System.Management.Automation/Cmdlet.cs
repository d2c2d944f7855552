// Stands in for Windows PowerShell's Cmdlet and PSCmdlet base classes; the engine (Engine.cs) sets
// the streams a cmdlet writes to.

namespace System.Management.Automation
{
    public abstract class Cmdlet
    {
        internal Action<object> output;
        internal PSDataStreams streams;
        internal Engine engine;
        internal bool whatIf;

        protected virtual void BeginProcessing() { }
        protected virtual void ProcessRecord() { }
        protected virtual void EndProcessing() { }
        internal void DoBegin() => BeginProcessing();
        internal void DoProcess() => ProcessRecord();
        internal void DoEnd() => EndProcessing();

        public void WriteObject(object sendToPipeline) => output?.Invoke(sendToPipeline);
        public void WriteError(ErrorRecord errorRecord) => streams?.Error.Add(errorRecord);
        public void WriteProgress(ProgressRecord progressRecord) => streams?.Progress.Add(progressRecord);
        public void ThrowTerminatingError(ErrorRecord errorRecord)
        {
            throw new RuntimeException(errorRecord.Exception.Message, errorRecord.Exception) { record = errorRecord };
        }
        /// <summary>No host can ask: every action is confirmed, except under -WhatIf, which only writes what would be done.</summary>
        public bool ShouldProcess(string target, string action)
        {
            if (whatIf) Console.WriteLine($"What if: Performing the operation \"{action}\" on target \"{target}\".");
            return !whatIf;
        }
    }

    public abstract class PSCmdlet : Cmdlet
    {
        /// <summary>The engine has no location of its own: a relative path is taken from the process's current folder.</summary>
        public string GetUnresolvedProviderPathFromPSPath(string path) => IO.Path.GetFullPath(path);
    }
}
