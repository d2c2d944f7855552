// Stands in for the few PowerShell built-in cmdlets the project's command texts use:
//   Invoke-Command [-ScriptBlock] {..} [-ComputerName c] [-ArgumentList a]  (runs the block here;
//       -ComputerName writes the remoting error: no WinRM here)
//   Add-PSSnapin name           (snap-ins are not installed: PSSnapInException error)
//   Where-Object { $_ -match 'x' }  (also -notmatch, -eq, -ne)
//   Select-Object -First n, Select-Object -ExpandProperty name (writes that property's value; a
//       collection value is written item by item)
//   Out-String
using System.Collections.Generic;
using System.Linq;

namespace System.Management.Automation
{
    [Cmdlet(VerbsLifecycle.Invoke, "Command")]
    internal sealed class InvokeCommandCommand : PSCmdlet
    {
        [Parameter(Position = 0, Mandatory = true)] public ScriptBlock ScriptBlock { get; set; }
        [Parameter] public string[] ComputerName { get; set; }
        [Parameter] public object[] ArgumentList { get; set; }

        protected override void ProcessRecord()
        {
            if (ComputerName != null)
            {
                foreach (string c in ComputerName)
                    WriteError(new ErrorRecord(new RuntimeException($"Connecting to remote server {c} failed with the following error message : The WinRM client cannot process the request: WinRM remoting is not available on this machine. For more information, see the about_Remote_Troubleshooting Help topic."),
                        "PSSessionStateBroken", ErrorCategory.OpenError, c));
                return;
            }
            engine.SetVariable("args", ArgumentList ?? new object[0]);
            foreach (object o in engine.RunScript(ScriptBlock.ToString())) WriteObject(o);
        }
    }

    [Cmdlet("Add", "PSSnapin")]
    internal sealed class AddPSSnapinCommand : PSCmdlet
    {
        [Parameter(Position = 0, Mandatory = true)] public string[] Name { get; set; }

        protected override void ProcessRecord()
        {
            foreach (string n in Name)
                WriteError(new ErrorRecord(new PSSnapInException(Engine.SnapInMissing(n)), "AddPSSnapInRead", ErrorCategory.InvalidArgument, n));
        }
    }

    [Cmdlet("Where", "Object")]
    internal sealed class WhereObjectCommand : PSCmdlet
    {
        [Parameter(Position = 0, Mandatory = true)] public ScriptBlock FilterScript { get; set; }
        [Parameter(ValueFromPipeline = true)] public PSObject InputObject { get; set; }

        protected override void ProcessRecord()
        {
            if (InputObject != null && engine.Filter(FilterScript, InputObject.BaseObject)) WriteObject(InputObject.BaseObject);
        }
    }

    [Cmdlet("Select", "Object")]
    internal sealed class SelectObjectCommand : PSCmdlet
    {
        private int count;
        [Parameter] public int? First { get; set; }
        [Parameter] public string ExpandProperty { get; set; }
        [Parameter(ValueFromPipeline = true)] public PSObject InputObject { get; set; }

        protected override void ProcessRecord()
        {
            if (InputObject == null || (First != null && count++ >= First)) return;
            if (ExpandProperty == null) { WriteObject(InputObject.BaseObject); return; }
            object value = (InputObject.Properties[ExpandProperty] ?? throw new RuntimeException($"Property \"{ExpandProperty}\" cannot be found.")).Value;
            if (value is Collections.IEnumerable items && !(value is string)) foreach (object o in items) WriteObject(o);
            else WriteObject(value);
        }
    }

    [Cmdlet("Out", "String")]
    internal sealed class OutStringCommand : PSCmdlet
    {
        private readonly List<string> lines = new List<string>();
        [Parameter(ValueFromPipeline = true)] public PSObject InputObject { get; set; }

        protected override void ProcessRecord()
        {
            if (InputObject != null) lines.Add(Engine.Format(InputObject));
        }

        protected override void EndProcessing()
        {
            if (lines.Count > 0) WriteObject(string.Join(Environment.NewLine, lines) + Environment.NewLine);
        }
    }
}
