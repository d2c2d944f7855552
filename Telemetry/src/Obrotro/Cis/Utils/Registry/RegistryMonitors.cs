/*
 * Watches registry keys by polling. RegistryPoller's Start takes a first reading, then a
 * thread-pool timer calls Poll every second until Stop. RegistryTreeChange reduces a whole key
 * tree to one text snapshot and calls back when the text differs. RegistryValueMonitor keeps one
 * text per watched value and raises its handler with the name of each value that differs. Both
 * read data through ValueText, so array values compare by content.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Win32;

namespace Obrotro.Cis.Utils.Registry
{
    /// <summary>
    /// Calls onChange when anything under a registry key (subkeys, values) changes. The key is
    /// read once a second and compared with the last reading; a missing key reads as empty.
    /// </summary>
    public class RegistryTreeChange : RegistryPoller
    {
        private readonly Action _onChange;
        private string _last;

        public RegistryTreeChange(string hive, string path, Action onChange)
            : base(hive, path)
        {
            _onChange = onChange;
        }

        protected override void TakeFirstReading()
        {
            _last = Snapshot();
        }

        protected override void Poll()
        {
            var now = Snapshot();
            // Only the readings a second apart are compared, so a change that is undone within the
            // same second raises nothing.
            if (now != _last)
            {
                _last = now;
                _onChange();
            }
        }

        private string Snapshot()
        {
            using (var key = _hive.OpenSubKey(_path))
            {
                // A missing key and an empty key both give "", so creating or deleting an empty
                // key raises no call.
                return key == null ? "" : Describe(key);
            }
        }

        private static string Describe(RegistryKey key)
        {
            // Example: a key with value A=1 and subkey S holding B=2 describes as "A=1[S:B=2]";
            // several values are joined with ";".
            var text = string.Join(";", key.GetValueNames().Select(n => n + "=" + ValueText(key, n)));
            foreach (var name in key.GetSubKeyNames())
            {
                using (var sub = key.OpenSubKey(name))
                {
                    text += "[" + name + ":" + (sub == null ? "" : Describe(sub)) + "]";
                }
            }
            return text;
        }
    }

    /// <summary>
    /// Raises the handler for each watched value whose data changed, appeared or vanished; the
    /// values are read once a second.
    /// </summary>
    public class RegistryValueMonitor : RegistryPoller
    {
        private readonly List<string> _names;
        private readonly EventHandler<RegistryValueChangedEventArgs> _handler;
        private Dictionary<string, string> _last;

        public RegistryValueMonitor(string hive, string path, List<string> names, EventHandler<RegistryValueChangedEventArgs> handler)
            : base(hive, path)
        {
            _names = names;
            _handler = handler;
        }

        protected override void TakeFirstReading()
        {
            _last = Snapshot();
        }

        protected override void Poll()
        {
            var now = Snapshot();
            // Both snapshots hold exactly the names in _names, so the indexers always find the
            // name; a value that appears or vanishes shows as null against text.
            foreach (var name in _names.Where(n => now[n] != _last[n]))
            {
                _handler(this, new RegistryValueChangedEventArgs(new RegistryValueChangeData { ValueName = name }));
            }
            _last = now;
        }

        private Dictionary<string, string> Snapshot()
        {
            using (var key = _hive.OpenSubKey(_path))
            {
                // A missing key makes every watched value null, so deleting the key reports each
                // value that had data. Duplicate names in the list make ToDictionary throw.
                return _names.ToDictionary(n => n, n => key == null ? null : ValueText(key, n));
            }
        }
    }

    public class RegistryValueChangedEventArgs : EventArgs
    {
        public RegistryValueChangedEventArgs(RegistryValueChangeData data)
        {
            RegistryValueChangeData = data;
        }

        public RegistryValueChangeData RegistryValueChangeData { get; }
    }

    public class RegistryValueChangeData
    {
        public string ValueName { get; set; }
    }

    /// <summary>
    /// Reads a registry key once a second (Poll) after a first reading at Start, until Stop.
    /// </summary>
    public abstract class RegistryPoller
    {
        protected readonly RegistryKey _hive;
        protected readonly string _path;
        private Timer _timer;

        /// <summary>
        /// Callers write paths as WQL text, with doubled backslashes.
        /// </summary>
        protected RegistryPoller(string hive, string path)
        {
            // Any hive text other than exactly HKEY_CURRENT_USER, HKEY_USERS included, maps to
            // LocalMachine.
            _hive = hive == "HKEY_CURRENT_USER" ? Microsoft.Win32.Registry.CurrentUser : Microsoft.Win32.Registry.LocalMachine;
            // Example: the WQL text Software\\Obrotro, with a doubled backslash, becomes the
            // registry path Software\Obrotro.
            _path = path.Replace(@"\\", @"\");
        }

        public void Start()
        {
            TakeFirstReading();
            _timer = new Timer(_ => Poll(), null, 1000, 1000);
        }

        public void Stop()
        {
            // Disposing the timer does not wait, so a Poll already running may still finish after
            // Stop returns.
            _timer?.Dispose();
            _timer = null;
        }

        protected abstract void TakeFirstReading();

        protected abstract void Poll();

        protected static string ValueText(RegistryKey key, string name)
        {
            var value = key.GetValue(name);
            if (value == null)
            {
                return null;
            }
            var array = value as Array;
            // GetValue returns multi-string and binary data as arrays; joining them makes {1,2}
            // read as "1,2", so equal contents compare equal.
            return array == null ? value.ToString() : string.Join(",", array.Cast<object>());
        }
    }
}
