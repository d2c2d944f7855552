// Stands in for the PowerShell engine (parser, command discovery, parameter binder, pipeline
// processor). It runs in this process:
//  - a command name that is a [Cmdlet] class in a loaded assembly, or in an assembly named by a
//    module manifest (*.psd1: RootModule / ModuleToProcess / NestedModules) found in a folder listed
//    in PSModulePath or in its subfolders (module auto-loading);
//  - a program found on PATH (name, then name.exe, in each PATH folder; a path with a folder runs as
//    given). Mono's Process.Start runs a managed .exe with mono. Output lines are strings, stderr lines
//    are error records, the exit code goes to $LASTEXITCODE;
//  - the built-in commands in Builtins.cs;
//  - a path naming an existing .ps1 file: its text runs here in the forms below, and the command's
//    named arguments (-Name value, -Name:value, a lone -Switch) become $variables first, with
//    $PSScriptRoot the script's folder (as the script's param() block would bind them; the engine
//    parses no param() block, so such a script has none).
// Script forms parsed (anything else is a ParseException):
//  - statements split by ';' or new lines, pipelines split by '|', '#' comments;
//  - a command name followed by arguments: -Name value, -Switch, -Name:value, 'single' and "double"
//    quoted strings (`x escapes, $name expands), bare words (integers become int), $variables
//    ($true, $false, $null, $LASTEXITCODE, $_), { ... } script blocks;
//  - a statement that is a lone $variable outputs its value.
// Errors: an unknown name is CommandNotFoundException ("is not recognized"); binding problems are
// ParameterBindingException. In script text a statement's terminating error becomes an error record and
// the next statement runs; a top-level AddCommand pipeline throws it. Snap-ins are never installed.
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management.Automation.Runspaces;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management.Automation
{
    internal class Engine
    {
        private readonly Dictionary<string, object> vars;
        private readonly PSDataStreams streams;
        private volatile bool stopped;
        private Process native;

        internal Engine(Dictionary<string, object> variables, PSDataStreams dataStreams) { vars = variables; streams = dataStreams; }

        internal static string SnapInMissing(string name) => $"The Windows PowerShell snap-in '{name}' is not installed on this computer.";

        internal void Stop()
        {
            stopped = true;
            try { native?.Kill(); } catch (Exception) { }
        }

        // ---- running -------------------------------------------------------------------------

        private class Element
        {
            public string Name;            // command name, or null for a lone $variable statement
            public string Variable;
            public bool Script;            // AddScript text: Name holds the script
            public List<CommandParameter> Args = new List<CommandParameter>();
        }

        private sealed class VarRef { public string Name; }
        private sealed class Expandable { public string Text; }
        internal static readonly object NoValue = new object();

        /// <summary>Runs a PSCommand or Pipeline: AddScript text first (if any), piped into the commands that follow.</summary>
        internal void RunPipeline(IList<Command> commands, PSDataCollection<PSObject> output)
        {
            if (commands.Any(c => c.IsScript && c.Parameters.Count > 0)) throw Unsupported("param(");
            var elements = commands.Select(c => new Element { Name = c.CommandText, Script = c.IsScript, Args = c.Parameters.ToList() }).ToList();
            var parsed = elements.Where(e => e.Script).ToDictionary(e => e, e => Parse(e.Name));
            foreach (object o in RunElements(elements, parsed)) if (o != null) output.Add(new PSObject(o));
        }

        /// <summary>Runs script text: each statement's terminating error becomes an error record.</summary>
        internal List<object> RunScript(string text) => RunStatements(Parse(text));

        private List<object> RunElements(List<Element> pipeline, Dictionary<Element, List<List<Element>>> scripts)
        {
            List<object> data = null;
            foreach (var e in pipeline)
            {
                if (e.Script)
                    data = RunStatements(scripts[e]);
                else if (e.Variable != null)
                    data = new List<object> { Resolve(new VarRef { Name = e.Variable }) };
                else
                    data = Invoke(e.Name, e.Args.Select(a => new CommandParameter(a.Name, Resolve(a.Value))).ToList(), data);
            }
            return data?.Where(o => o != null).ToList() ?? new List<object>();
        }

        private List<object> RunStatements(List<List<Element>> statements)
        {
            var result = new List<object>();
            foreach (var pipeline in statements)
            {
                // Stopping throws a plain RuntimeException here, where PowerShell raises
                // PipelineStoppedException.
                if (stopped) throw new RuntimeException("The pipeline has been stopped.");
                try { result.AddRange(RunElements(pipeline, null)); }
                catch (RuntimeException e) { streams.Error.Add(e.ErrorRecord); }
            }
            return result;
        }

        private object Resolve(object value)
        {
            if (value is VarRef v)
            {
                switch (v.Name.ToLowerInvariant())
                {
                    case "true": return true;
                    case "false": return false;
                    case "null": return null;
                }
                return vars.TryGetValue(v.Name, out object val) ? val : null;
            }
            if (value is Expandable x)
                return Regex.Replace(x.Text, @"\$(\w+)", m => Resolve(new VarRef { Name = m.Groups[1].Value })?.ToString() ?? "");
            return value;
        }

        internal object GetVariable(string name) => Resolve(new VarRef { Name = name });
        internal void SetVariable(string name, object value) => vars[name] = value;

        private List<object> Invoke(string name, List<CommandParameter> args, List<object> input)
        {
            Type cmdlet = FindCmdlet(name);
            if (cmdlet != null) return RunCmdlet(cmdlet, args, input);
            if (name.EndsWith(".ps1", StringComparison.OrdinalIgnoreCase) && File.Exists(name)) return RunScriptFile(name, args, input);
            string program = FindOnPath(name);
            if (program != null) return RunNative(program, args, input);
            throw new CommandNotFoundException($"The term '{name}' is not recognized as the name of a cmdlet, function, script file, or operable program. Check the spelling of the name, or if a path was included, verify that the path is correct and try again.");
        }

        private List<object> RunCmdlet(Type type, List<CommandParameter> args, List<object> input)
        {
            var output = new List<object>();
            var cmdlet = (Cmdlet)Activator.CreateInstance(type, true);
            cmdlet.output = o => { lock (output) output.Add(o); };
            cmdlet.streams = streams;
            cmdlet.engine = this;
            var binder = new Binder(type);
            binder.Bind(cmdlet, args, input != null);
            try
            {
                cmdlet.DoBegin();
                if (input == null) cmdlet.DoProcess();
                else foreach (object o in input) { binder.BindPipeline(cmdlet, o); cmdlet.DoProcess(); }
                cmdlet.DoEnd();
            }
            catch (RuntimeException) { throw; }
            catch (Exception e) { throw new RuntimeException(e.Message, e); }
            return output;
        }

        private List<object> RunScriptFile(string path, List<CommandParameter> args, List<object> input)
        {
            // -Name value comes from script text as a name without a value followed by that value.
            bool Paired(int k) => args[k].Value == NoValue && k + 1 < args.Count && args[k + 1].Name == null;
            if (input != null || args.Where((a, k) => a.Name == null && (k == 0 || !Paired(k - 1))).Any()) throw new ParseException("This PowerShell stand-in passes only named arguments to a script file.");
            vars["PSScriptRoot"] = Path.GetDirectoryName(Path.GetFullPath(path));
            // Script arguments and $PSScriptRoot go into the one shared variable dictionary, so
            // they stay set after the script and overwrite the caller's variables. PowerShell runs
            // a script in its own child scope.
            for (int k = 0; k < args.Count; k++)
                vars[args[k].Name] = Paired(k) ? args[++k].Value : args[k].Value == NoValue ? new SwitchParameter(true) : args[k].Value;
            return RunStatements(Parse(File.ReadAllText(path)));
        }

        // ---- native programs ------------------------------------------------------------------

        private static string FindOnPath(string name)
        {
            if (name.IndexOf('/') >= 0 || name.IndexOf('\\') >= 0) return File.Exists(name) ? name : null;
            // Only the bare name and name.exe are tried; PowerShell on Windows also tries each
            // PATHEXT extension, such as .cmd and .bat.
            foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
                foreach (string candidate in new[] { name, name + ".exe" })
                    if (dir.Length > 0 && File.Exists(Path.Combine(dir, candidate))) return Path.Combine(dir, candidate);
            return null;
        }

        private static string QuoteArg(string a) =>
            "\"" + Regex.Replace(a, "[\\\\\"$`]", m => "\\" + m.Value) + "\"";

        private List<object> RunNative(string program, List<CommandParameter> args, List<object> input)
        {
            if (input != null) throw new ParseException("This PowerShell stand-in does not pipe input into a native command.");
            var words = new List<string>();
            foreach (var a in args)
            {
                if (a.Name != null) words.Add("-" + a.Name + (a.Value == NoValue || a.Value is SwitchParameter ? "" : ":" + a.Value));
                else words.Add(Convert.ToString(a.Value, CultureInfo.InvariantCulture));
            }
            var psi = new ProcessStartInfo(program, string.Join(" ", words.Select(QuoteArg)))
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            var output = new List<object>();
            using (var p = Process.Start(psi))
            {
                native = p;
                var err = p.StandardError.ReadToEndAsync();
                string line;
                while ((line = p.StandardOutput.ReadLine()) != null) output.Add(line);
                p.WaitForExit();
                foreach (string l in err.Result.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    streams.Error.Add(new ErrorRecord(new RuntimeException(l.TrimEnd('\r')), "NativeCommandError", ErrorCategory.NotSpecified, program));
                vars["LASTEXITCODE"] = p.ExitCode;
                native = null;
            }
            return output;
        }

        // ---- command discovery -----------------------------------------------------------------

        private static readonly Dictionary<string, Type> cmdlets = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<Assembly> scanned = new HashSet<Assembly>();

        private static Type FindCmdlet(string name)
        {
            lock (cmdlets)
            {
                if (!cmdlets.ContainsKey(name)) ScanLoaded();
                if (!cmdlets.ContainsKey(name))
                    foreach (string dll in ModuleAssemblies())
                    {
                        try { Scan(Assembly.LoadFrom(dll)); } catch (Exception) { }
                        if (cmdlets.ContainsKey(name)) break;
                    }
                return cmdlets.TryGetValue(name, out Type t) ? t : null;
            }
        }

        private static void ScanLoaded()
        {
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                if (a == typeof(Engine).Assembly || (!a.IsDynamic && a.GetReferencedAssemblies().Any(r => r.Name == "System.Management.Automation")))
                    Scan(a);
        }

        private static void Scan(Assembly a)
        {
            if (!scanned.Add(a)) return;
            Type[] types;
            try { types = a.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            foreach (var t in types)
            {
                var attr = t.GetCustomAttribute<CmdletAttribute>();
                if (attr != null && typeof(Cmdlet).IsAssignableFrom(t) && !t.IsAbstract)
                    cmdlets[attr.VerbName + "-" + attr.NounName] = t;
            }
        }

        /// <summary>The .dll files that the module manifests in each PSModulePath folder (or its subfolders) name.</summary>
        private static IEnumerable<string> ModuleAssemblies()
        {
            string path = Environment.GetEnvironmentVariable("PSModulePath") ?? "";
            foreach (string dir in path.Split(new[] { Path.PathSeparator, ';' }, StringSplitOptions.RemoveEmptyEntries).Where(Directory.Exists))
                foreach (string sub in new[] { dir }.Concat(Directory.GetDirectories(dir)))
                    foreach (string psd1 in Directory.GetFiles(sub, "*.psd1"))
                        foreach (Match m in Regex.Matches(File.ReadAllText(psd1), @"^\s*(RootModule|ModuleToProcess|NestedModules)\s*=(.*)$", RegexOptions.Multiline))
                            foreach (Match dll in Regex.Matches(m.Groups[2].Value, @"'([^']+\.dll)'"))
                                yield return Path.Combine(sub, dll.Groups[1].Value);
        }

        // ---- parser ------------------------------------------------------------------------------

        private static readonly string[] keywords = { "if", "else", "elseif", "foreach", "for", "while", "do", "switch", "function", "filter", "param", "try", "catch", "finally", "trap", "return", "exit", "break", "continue", "throw", "begin", "process", "end" };

        private static ParseException Unsupported(string what) =>
            new ParseException($"Unexpected token '{what}'. This PowerShell stand-in parses only commands with arguments, pipelines, quoted strings, $variables and {{ }} blocks.");

        private static List<List<Element>> Parse(string text)
        {
            var statements = new List<List<Element>>();
            var pipeline = new List<Element>();
            Element element = null;
            int i = 0;
            void EndElement(bool pipe)
            {
                if (element == null) { if (pipe || pipeline.Count > 0) throw new ParseException("An empty pipe element is not allowed."); return; }
                pipeline.Add(element);
                element = null;
            }
            void EndStatement()
            {
                EndElement(false);
                if (pipeline.Count > 0) statements.Add(pipeline);
                pipeline = new List<Element>();
            }
            while (i < text.Length)
            {
                char c = text[i];
                if (c == ' ' || c == '\t' || c == '\r') { i++; continue; }
                if (c == '\n' || c == ';') { EndStatement(); i++; continue; }
                if (c == '|') { EndElement(true); i++; continue; }
                if (c == '#') { while (i < text.Length && text[i] != '\n') i++; continue; }
                if (element != null && element.Variable != null) throw Unsupported(text.Substring(i, 1));
                if (c == '-' && element != null && i + 1 < text.Length && char.IsLetter(text[i + 1]))
                {
                    int start = ++i;
                    while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_')) i++;
                    string name = text.Substring(start, i - start);
                    object value = NoValue;
                    if (i < text.Length && text[i] == ':') { i++; value = ReadValue(text, ref i); }
                    element.Args.Add(new CommandParameter(name, value));
                    continue;
                }
                object word = ReadValue(text, ref i);
                if (element == null)
                {
                    if (word is VarRef v) { element = new Element { Variable = v.Name }; continue; }
                    if (!(word is string || word is int)) throw Unsupported(word is ScriptBlock ? "{" : "\"");
                    string name = Convert.ToString(word, CultureInfo.InvariantCulture);
                    if (keywords.Contains(name, StringComparer.OrdinalIgnoreCase)) throw Unsupported(name);
                    element = new Element { Name = name };
                }
                else element.Args.Add(new CommandParameter(null, word));
            }
            EndStatement();
            return statements;
        }

        private static object ReadValue(string text, ref int i)
        {
            char c = text[i];
            var sb = new StringBuilder();
            if (c == '\'')
            {
                for (i++; ; i++)
                {
                    if (i >= text.Length) throw new ParseException("The string is missing the terminator: '.");
                    if (text[i] == '\'' && i + 1 < text.Length && text[i + 1] == '\'') { sb.Append('\''); i++; }
                    else if (text[i] == '\'') { i++; return sb.ToString(); }
                    else sb.Append(text[i]);
                }
            }
            if (c == '"')
            {
                for (i++; ; i++)
                {
                    if (i >= text.Length) throw new ParseException("The string is missing the terminator: \".");
                    // Only `n, `t and `$ map to other characters here. PowerShell also maps `r,
                    // `0, `a, `b, `f, `v and others to control characters, which this stub keeps
                    // as the bare letter.
                    if (text[i] == '`' && i + 1 < text.Length) { i++; sb.Append(text[i] == 'n' ? '\n' : text[i] == 't' ? '\t' : text[i] == '$' ? '\u0001' : text[i]); }
                    else if (text[i] == '"' && i + 1 < text.Length && text[i + 1] == '"') { sb.Append('"'); i++; }
                    else if (text[i] == '"') { i++; break; }
                    else if (text[i] == '$' && i + 1 < text.Length && text[i + 1] == '(') throw Unsupported("$(");
                    else sb.Append(text[i]);
                }
                string s = sb.ToString();
                return s.Contains("$") ? (object)new Expandable { Text = s.Replace('\u0001', '$') } : s.Replace('\u0001', '$');
            }
            if (c == '{')
            {
                int depth = 0, start = i;
                for (; i < text.Length; i++)
                {
                    if (text[i] == '\'' || text[i] == '"') { ReadValue(text, ref i); i--; continue; }
                    if (text[i] == '{') depth++;
                    else if (text[i] == '}' && --depth == 0) { i++; return ScriptBlock.Create(text.Substring(start + 1, i - start - 2)); }
                }
                throw new ParseException("Missing closing '}' in statement block.");
            }
            if (c == '$')
            {
                int start = ++i;
                while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_')) i++;
                if (i == start || (i < text.Length && ".[(:=".IndexOf(text[i]) >= 0)) throw Unsupported(text.Substring(start - 1, Math.Min(i + 1, text.Length) - start + 1));
                return new VarRef { Name = text.Substring(start, i - start) };
            }
            if ("(){}@,[]&".IndexOf(c) >= 0) throw Unsupported(c.ToString());
            while (i < text.Length && " \t\r\n;|'\"{}".IndexOf(text[i]) < 0) sb.Append(text[i++]);
            string bare = sb.ToString();
            // A bare word becomes an int only when it has up to nine digits. Longer numbers,
            // decimals such as 1.5, hex such as 0x10 and suffixed forms such as 1kb stay strings,
            // whereas PowerShell parses them as numbers.
            return Regex.IsMatch(bare, @"^-?\d{1,9}$") ? (object)int.Parse(bare, CultureInfo.InvariantCulture) : bare;
        }

        /// <summary>Where-Object's filter: "$var[.Property] -match|-notmatch|-eq|-ne value".</summary>
        internal bool Filter(ScriptBlock block, object item)
        {
            // Only this single-comparison form is accepted as a filter, while PowerShell runs any
            // script block.
            var m = Regex.Match(block.ToString(), @"^\s*\$(\w+)\s+-(match|notmatch|eq|ne)\s+(.+?)\s*$", RegexOptions.IgnoreCase);
            if (!m.Success) throw Unsupported(block.ToString());
            int pos = 0;
            object right = Resolve(ReadValue(m.Groups[3].Value, ref pos));
            object left = m.Groups[1].Value == "_" ? item : GetVariable(m.Groups[1].Value);
            string l = Convert.ToString(left, CultureInfo.InvariantCulture), r = Convert.ToString(right, CultureInfo.InvariantCulture);
            switch (m.Groups[2].Value.ToLowerInvariant())
            {
                // A successful -match here does not fill $matches, as PowerShell's does.
                case "match": return Regex.IsMatch(l ?? "", r ?? "", RegexOptions.IgnoreCase);
                case "notmatch": return !Regex.IsMatch(l ?? "", r ?? "", RegexOptions.IgnoreCase);
                // -eq and -ne compare both sides as invariant strings, so 10 -eq 10.0 is false
                // here. PowerShell converts the right side to the left side's type and finds them
                // equal.
                case "eq": return string.Equals(l, r, StringComparison.OrdinalIgnoreCase);
                default: return !string.Equals(l, r, StringComparison.OrdinalIgnoreCase);
            }
        }

        // ---- output formatting (Out-String and powershell.exe) ------------------------------------

        internal static string Format(object o)
        {
            if (o is PSObject p) o = p.BaseObject;
            if (o == null) return "";
            Type t = o.GetType();
            if (o is string || t.IsPrimitive || t.IsEnum || o is TimeSpan || o is DateTime || o is decimal || o is Guid)
                return Convert.ToString(o, CultureInfo.CurrentCulture);
            var props = new PSObject(o).Properties.ToList();
            if (props.Count == 0) return o.ToString();
            int width = props.Max(x => x.Name.Length);
            // Objects with properties always print as a name : value list here. PowerShell prints
            // objects with fewer than five properties as a table unless format data says
            // otherwise.
            return Environment.NewLine + string.Join(Environment.NewLine, props.Select(x => x.Name.PadRight(width) + " : " + Convert.ToString(x.Value, CultureInfo.CurrentCulture))) + Environment.NewLine;
        }
    }
}
