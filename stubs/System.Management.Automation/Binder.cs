// Stands in for PowerShell's parameter binder: named (case-insensitive, unique prefix), positional and
// pipeline (ValueFromPipeline / ValueFromPipelineByPropertyName) binding with the plain conversions:
// string to int/enum/TimeSpan/DateTime/any type with Parse, nullable, switch, arrays; bool takes only
// $true/$false or numbers. -Confirm[:$x] is accepted on SupportsShouldProcess cmdlets (ShouldProcess is
// true), and so is -WhatIf[:$x] (ShouldProcess then writes what it would do and is false). Mandatory
// parameters that are missing are an error (no host to prompt).
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management.Automation.Runspaces;
using System.Reflection;

namespace System.Management.Automation
{
    internal class Binder
    {
        private readonly List<KeyValuePair<PropertyInfo, ParameterAttribute>> parameters;
        private readonly bool shouldProcess;

        /// <summary>
        /// Parameter sets are ignored here: every property with a [Parameter] attribute is bound as
        /// one set, using only its first attribute. PowerShell chooses a parameter set from the
        /// arguments given.
        /// </summary>
        internal Binder(Type type)
        {
            parameters = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Select(p => new KeyValuePair<PropertyInfo, ParameterAttribute>(p, p.GetCustomAttributes<ParameterAttribute>().FirstOrDefault()))
                .Where(p => p.Value != null).ToList();
            shouldProcess = type.GetCustomAttribute<CmdletAttribute>().SupportsShouldProcess;
        }

        internal void Bind(Cmdlet cmdlet, List<CommandParameter> args, bool hasInput)
        {
            var bound = new HashSet<PropertyInfo>();
            var positional = new List<object>();
            for (int k = 0; k < args.Count; k++)
            {
                var a = args[k];
                if (a.Name == null) { positional.Add(a.Value); continue; }
                PropertyInfo p = Find(a.Name);
                object value = a.Value;
                if (value == Engine.NoValue)
                {
                    if (p == null || p.PropertyType == typeof(SwitchParameter)) value = new SwitchParameter(true);
                    else if (k + 1 < args.Count && args[k + 1].Name == null) value = args[++k].Value;
                    else throw new ParameterBindingException($"Missing an argument for parameter '{p.Name}'. Specify a parameter of type '{p.PropertyType}' and try again.");
                }
                if (p == null)
                {
                    if (string.Equals(a.Name, "WhatIf", StringComparison.OrdinalIgnoreCase)) cmdlet.whatIf = ((SwitchParameter)Convert(value, typeof(SwitchParameter))).IsPresent;
                    continue;
                }
                if (!bound.Add(p)) throw new ParameterBindingException($"Cannot bind parameter because parameter '{p.Name}' is specified more than once.");
                Set(cmdlet, p, value);
            }
            var slots = parameters.Where(p => p.Value.Position != int.MinValue && !bound.Contains(p.Key)).OrderBy(p => p.Value.Position).ToList();
            for (int k = 0; k < positional.Count; k++)
            {
                if (k >= slots.Count) throw new ParameterBindingException($"A positional parameter cannot be found that accepts argument '{positional[k]}'.");
                Set(cmdlet, slots[k].Key, positional[k]);
                bound.Add(slots[k].Key);
            }
            var missing = parameters.Where(p => p.Value.Mandatory && !bound.Contains(p.Key)
                && !(hasInput && (p.Value.ValueFromPipeline || p.Value.ValueFromPipelineByPropertyName))).Select(p => p.Key.Name).ToList();
            if (missing.Count > 0)
                throw new ParameterBindingException("Cannot process command because of one or more missing mandatory parameters: " + string.Join(" ", missing) + ".");
        }

        internal void BindPipeline(Cmdlet cmdlet, object input)
        {
            var pso = new PSObject(input);
            foreach (var p in parameters)
            {
                if (p.Value.ValueFromPipeline) Set(cmdlet, p.Key, input);
                else if (p.Value.ValueFromPipelineByPropertyName && pso.Properties[p.Key.Name] != null) Set(cmdlet, p.Key, pso.Properties[p.Key.Name].Value);
            }
        }

        /// <summary>Null for an accepted common parameter (Confirm, WhatIf).</summary>
        private PropertyInfo Find(string name)
        {
            // Names from [Alias] attributes are not searched here, whereas PowerShell matches
            // parameter aliases too.
            var exact = parameters.FirstOrDefault(p => string.Equals(p.Key.Name, name, StringComparison.OrdinalIgnoreCase)).Key;
            if (exact != null) return exact;
            // Only Confirm and WhatIf are known common parameters here, and only on
            // SupportsShouldProcess cmdlets. -Verbose, -ErrorAction and the rest end in the
            // not-found error, while PowerShell accepts them on every cmdlet.
            if (shouldProcess && (string.Equals(name, "Confirm", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "WhatIf", StringComparison.OrdinalIgnoreCase))) return null;
            var prefix = parameters.Where(p => p.Key.Name.StartsWith(name, StringComparison.OrdinalIgnoreCase)).Select(p => p.Key).ToList();
            if (prefix.Count == 1) return prefix[0];
            if (prefix.Count > 1)
                throw new ParameterBindingException($"Parameter cannot be processed because the parameter name '{name}' is ambiguous. Possible matches include: {string.Join(" ", prefix.Select(p => "-" + p.Name))}.");
            throw new ParameterBindingException($"A parameter cannot be found that matches parameter name '{name}'.");
        }

        private static void Set(Cmdlet cmdlet, PropertyInfo p, object value)
        {
            try { p.SetValue(cmdlet, Convert(value, p.PropertyType)); }
            catch (Exception e)
            {
                var inner = e is TargetInvocationException t ? t.InnerException : e;
                throw new ParameterBindingException($"Cannot bind parameter '{p.Name}'. Cannot convert value \"{value}\" to type \"{p.PropertyType}\". Error: \"{inner.Message}\"", inner);
            }
        }

        private static object Convert(object value, Type type)
        {
            if (type == typeof(PSObject)) return value as PSObject ?? new PSObject(value);
            if (value is PSObject pso) value = pso.BaseObject;
            if (value == null || type.IsInstanceOfType(value)) return value;
            Type under = Nullable.GetUnderlyingType(type);
            if (under != null) return Convert(value, under);
            if (type == typeof(SwitchParameter)) return new SwitchParameter((bool)Convert(value, typeof(bool)));
            if (type == typeof(bool))
            {
                if (value is SwitchParameter s) return s.IsPresent;
                if (value is int i) return i != 0;
                throw new InvalidCastException($"Cannot convert '{value.GetType()}' to the type 'System.Boolean'. Boolean parameters accept only Boolean values and numbers, such as $True, $False, 1 or 0.");
            }
            if (type == typeof(string)) return System.Convert.ToString(value, CultureInfo.InvariantCulture);
            if (type.IsArray)
            {
                object[] items = value is Array a ? a.Cast<object>().ToArray() : new[] { value };
                var array = Array.CreateInstance(type.GetElementType(), items.Length);
                for (int k = 0; k < items.Length; k++) array.SetValue(Convert(items[k], type.GetElementType()), k);
                return array;
            }
            if (type.IsEnum) return value is string e ? Enum.Parse(type, e, true) : Enum.ToObject(type, value);
            if (value is string str)
            {
                var parse = type.GetMethod("Parse", new[] { typeof(string), typeof(IFormatProvider) });
                if (parse != null) return parse.Invoke(null, new object[] { str, CultureInfo.InvariantCulture });
            }
            return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}
