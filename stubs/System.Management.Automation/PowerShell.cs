// Stands in for Windows PowerShell's hosting API (PowerShell, PSCommand, Runspaces): it hands the
// commands to Engine.cs, which runs them in this process.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation.Runspaces;
using System.Threading.Tasks;

namespace System.Management.Automation
{
    public class PSDataStreams
    {
        public PSDataCollection<ErrorRecord> Error { get; } = new PSDataCollection<ErrorRecord>();
        public PSDataCollection<ProgressRecord> Progress { get; } = new PSDataCollection<ProgressRecord>();
        public void ClearStreams() { Error.Clear(); Progress.Clear(); }
    }

    public class PSCommand
    {
        public CommandCollection Commands { get; } = new CommandCollection();
        public PSCommand AddCommand(string command) { Commands.Add(new Command(command)); return this; }
        public PSCommand AddScript(string script) { Commands.Add(new Command(script, true)); return this; }
        public PSCommand AddParameter(string parameterName, object value) { Last.Parameters.Add(parameterName, value); return this; }
        public PSCommand AddParameter(string parameterName) { Last.Parameters.Add(parameterName, new SwitchParameter(true)); return this; }
        public PSCommand AddArgument(object value) { Last.Parameters.Add(null, value); return this; }
        public void Clear() => Commands.Clear();
        private Command Last => Commands.Count > 0 ? Commands[Commands.Count - 1] : throw new InvalidOperationException("A command is required to add a parameter.");
    }

    public sealed class PowerShell : IDisposable
    {
        private PowerShell() { }
        public static PowerShell Create() => new PowerShell();
        public PSCommand Commands { get; set; } = new PSCommand();
        public Runspace Runspace { get; set; }
        public PSDataStreams Streams { get; } = new PSDataStreams();
        private Engine running;

        public PowerShell AddScript(string script) { Commands.AddScript(script); return this; }
        public PowerShell AddCommand(string cmdlet) { Commands.AddCommand(cmdlet); return this; }
        public PowerShell AddParameter(string parameterName, object value) { Commands.AddParameter(parameterName, value); return this; }
        public PowerShell AddParameter(string parameterName) { Commands.AddParameter(parameterName); return this; }
        public PowerShell AddArgument(object value) { Commands.AddArgument(value); return this; }
        public PowerShell AddParameters(IDictionary parameters)
        {
            foreach (DictionaryEntry e in parameters) Commands.AddParameter(e.Key.ToString(), e.Value);
            return this;
        }

        public Collection<PSObject> Invoke()
        {
            var output = new PSDataCollection<PSObject>();
            Run(output);
            return new Collection<PSObject>(new List<PSObject>(output));
        }

        public IAsyncResult BeginInvoke()
        {
            var output = new PSDataCollection<PSObject>();
            return Task.Run(() => { Run(output); return output; });
        }

        public PSDataCollection<PSObject> EndInvoke(IAsyncResult asyncResult)
        {
            var task = (Task<PSDataCollection<PSObject>>)asyncResult;
            try { return task.Result; }
            catch (AggregateException e) { throw e.InnerException; }
        }

        public void Stop() => running?.Stop();

        private void Run(PSDataCollection<PSObject> output)
        {
            // Without an assigned Runspace, each Invoke starts with a fresh, empty variable table,
            // so a variable set by one call is gone in the next. PowerShell.Create keeps one
            // runspace across invocations, where such variables persist.
            running = new Engine(Runspace?.Variables ?? new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase), Streams);
            try { running.RunPipeline(Commands.Commands, output); }
            finally { running = null; }
        }

        public void Dispose() { }
    }
}

namespace System.Management.Automation.Runspaces
{
    public class Command
    {
        public Command(string command) : this(command, false) { }
        public Command(string command, bool isScript) { CommandText = command; IsScript = isScript; }
        public string CommandText { get; }
        public bool IsScript { get; }
        public CommandParameterCollection Parameters { get; } = new CommandParameterCollection();
        public override string ToString() => CommandText;
    }

    public class CommandParameter
    {
        public CommandParameter(string name) : this(name, new SwitchParameter(true)) { }
        public CommandParameter(string name, object value) { Name = name; Value = value; }
        public string Name { get; }
        public object Value { get; }
    }

    public class CommandParameterCollection : Collection<CommandParameter>
    {
        public void Add(string name, object value) => Add(new CommandParameter(name, value));
        public void Add(string name) => Add(new CommandParameter(name));
    }

    public class CommandCollection : Collection<Command>
    {
        public void AddScript(string scriptContents) => Add(new Command(scriptContents, true));
        public void Add(string command) => Add(new Command(command));
    }

    public class InitialSessionState
    {
        public static InitialSessionState CreateDefault() => new InitialSessionState();
    }

    /// <summary>Snap-ins are not installed here: every AddPSSnapIn reports a PSSnapInException.</summary>
    public class RunspaceConfiguration
    {
        public static RunspaceConfiguration Create() => new RunspaceConfiguration();
        /// <summary>
        /// This stub never loads a snap-in and does not throw. It always returns a warning built
        /// from the engine's missing-snap-in message.
        /// </summary>
        public void AddPSSnapIn(string name, out PSSnapInException warning)
        {
            warning = new PSSnapInException(Engine.SnapInMissing(name));
        }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace() => new Runspace(RunspaceConfiguration.Create());
        public static Runspace CreateRunspace(RunspaceConfiguration runspaceConfiguration) => new Runspace(runspaceConfiguration);
        /// <summary>
        /// The InitialSessionState argument is ignored in this stub, so the runspace gets the same
        /// empty configuration as the parameterless overload. In PowerShell, it decides which
        /// commands, modules and variables the runspace starts with.
        /// </summary>
        public static Runspace CreateRunspace(InitialSessionState initialSessionState) => new Runspace(RunspaceConfiguration.Create());
    }

    /// <summary>Holds the variables ($LASTEXITCODE) that the pipelines run in it share.</summary>
    public class Runspace : IDisposable
    {
        internal Runspace(RunspaceConfiguration configuration) { RunspaceConfiguration = configuration; }
        internal Dictionary<string, object> Variables { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        public RunspaceConfiguration RunspaceConfiguration { get; }
        /// <summary>
        /// Open does nothing in this stub, and pipelines run whether or not it was called.
        /// PowerShell refuses to invoke on a runspace that has not been opened.
        /// </summary>
        public void Open() { }
        public void Close() { }
        public void Dispose() { }
        public Pipeline CreatePipeline() => new Pipeline(this);
    }

    /// <summary>Invoke throws the first error, as a pipeline run without an error reader surfaces it.</summary>
    public class Pipeline
    {
        private readonly Runspace runspace;
        internal Pipeline(Runspace rs) { runspace = rs; }
        public CommandCollection Commands { get; } = new CommandCollection();
        public Collection<PSObject> Invoke()
        {
            var streams = new PSDataStreams();
            var output = new PSDataCollection<PSObject>();
            new Engine(runspace.Variables, streams).RunPipeline(Commands, output);
            if (streams.Error.Count > 0) throw streams.Error[0].Exception;
            return new Collection<PSObject>(new List<PSObject>(output));
        }
    }
}
