// Stands in for the few PowerShell built-in cmdlets the project's command texts use:
//   Invoke-Command [-ScriptBlock] {..} [-ComputerName c] [-ArgumentList a]  (runs the block here;
//       -ComputerName writes the remoting error: no WinRM here)
//   Add-PSSnapin name           (snap-ins are not installed: PSSnapInException error)
//   Where-Object { $_ -match 'x' }  (also -notmatch, -eq, -ne)
//   Select-Object -First n, Select-Object -ExpandProperty name (writes that property's value; a
//       collection value is written item by item)
//   Out-String
//   ConvertTo-Json -Compress [-Depth n]  (as Windows PowerShell 5.1: all input in one JSON text, an array for
//       more than one object; objects deeper than -Depth (default 2) become their string; enums are numbers and
//       dates "\/Date(ms)\/"; the indented form without -Compress is not written)
//   ConvertTo-Csv [-NoTypeInformation]   (a "#TYPE" line unless -NoTypeInformation, the header from the first
//       object's properties, then one quoted line per object; a null value is left empty)
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;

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
            // Past -First, this stub only drops later input, while Windows PowerShell's
            // Select-Object -First stops the upstream commands once n objects have gone out.
            if (InputObject == null || (First != null && count++ >= First)) return;
            if (ExpandProperty == null) { WriteObject(InputObject.BaseObject); return; }
            // A missing property throws a RuntimeException here, which ends the pipeline; Windows
            // PowerShell instead writes a non-terminating error for that object and goes on with
            // the next.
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

    [Cmdlet("ConvertTo", "Json")]
    internal sealed class ConvertToJsonCommand : PSCmdlet
    {
        private readonly List<object> items = new List<object>();
        [Parameter(Position = 0, ValueFromPipeline = true)] public object InputObject { get; set; }
        [Parameter] public int Depth { get; set; } = 2;
        [Parameter] public SwitchParameter Compress { get; set; }

        protected override void BeginProcessing()
        {
            // Without -Compress, this stub throws before any input is read, where Windows
            // PowerShell writes indented JSON.
            if (!Compress) throw new ParseException("This PowerShell stand-in writes only ConvertTo-Json -Compress.");
        }

        protected override void ProcessRecord() => items.Add(InputObject);

        protected override void EndProcessing()
        {
            if (items.Count > 0) WriteObject(new JavaScriptSerializer().Serialize(items.Count == 1 ? Tree(items[0], 0) : Tree(items, 0)));
        }

        private object Tree(object o, int depth)
        {
            if (o is PSObject p) o = p.BaseObject;
            if (o == null || o is string || o is DateTime || o is Guid || o is decimal || o is Enum || o.GetType().IsPrimitive) return o;
            if (depth > Depth) return o.ToString();
            if (o is IDictionary d) return d.Keys.Cast<object>().ToDictionary(k => k.ToString(), k => Tree(d[k], depth + 1));
            if (o is IEnumerable e) return e.Cast<object>().Select(x => Tree(x, depth + 1)).ToList();
            return new PSObject(o).Properties.ToDictionary(x => x.Name, x => Tree(x.Value, depth + 1));
        }
    }

    [Cmdlet("ConvertTo", "Csv")]
    internal sealed class ConvertToCsvCommand : PSCmdlet
    {
        private List<string> columns;
        [Parameter(Position = 0, ValueFromPipeline = true)] public object InputObject { get; set; }
        [Parameter] public SwitchParameter NoTypeInformation { get; set; }

        protected override void ProcessRecord()
        {
            object o = InputObject is PSObject p ? p.BaseObject : InputObject;
            if (o == null) return;
            var props = new PSObject(o).Properties.ToList();
            if (columns == null)
            {
                columns = props.Select(x => x.Name).ToList();
                if (!NoTypeInformation) WriteObject("#TYPE " + o.GetType().FullName);
                WriteObject(Line(columns));
            }
            WriteObject(Line(columns.Select(c => props.FirstOrDefault(x => x.Name == c)?.Value)));
        }

        private static string Line(IEnumerable<object> values) =>
            string.Join(",", values.Select(v => v == null ? "" : "\"" + Convert.ToString(v, CultureInfo.InvariantCulture).Replace("\"", "\"\"") + "\""));
    }
}
