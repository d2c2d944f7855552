/*
 * Serializes the whole registry tree under HKLM Software\Obrotro to JSON and writes it into the
 * package as one entry. A private facade presents a registry key as an IDictionary. Its entries
 * are the key's subkeys, each wrapped in another facade, followed by the key's values. The
 * serializer therefore walks the tree recursively through enumeration alone. The JSON is first
 * written into a memory stream, which is rewound and then handed to the package writer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

using Microsoft.Win32;

using Telemetry.Journal;

namespace Telemetry.Collection
{
    [Export(typeof(ICollector))]
    public class RegistryCollector : ICollector
    {
        public string CollectorID
        {
            get { return "registry"; }
        }

        public string ZipEntryName
        {
            get { return "registry.json"; }
        }

        public bool HaveDataAvailable(PackageContext context)
        {
            return true;
        }

        /// <summary>
        /// Collects data resulting from registry enumeration of the path "SOFTWARE\Obrotro"
        /// </summary>
        /// <param name="packageWriter">Package writer to dump informational packages into</param>
        /// <param name="context">Configuration for the current collection</param>
        public void Collect(IPackageWriter packageWriter, PackageContext context)
        {
            // The StreamWriter is created with leaveOpen set, so disposing it flushes the JSON
            // into memory without closing the stream. A default UTF8Encoding adds no byte order
            // mark. The stream is rewound before WritePackage reads it from the start.
            using (var memory = new System.IO.MemoryStream())
            {
                context.Journal.AddMessage("Registry", "Starting registry enumeration.");
                // Disposing the facade after serialization releases the top key it opened.
                using (var facade = new RegistryDictionaryFacade(@"Software\Obrotro", context.Journal))
                using (var textWriter = new StreamWriter(memory, new UTF8Encoding(), 1024, true))
                {
                    var serializer = new JavaScriptSerializer();
                    var json = serializer.Serialize(facade);
                    textWriter.Write(json);
                }
                context.Journal.AddMessage("Registry", "Registry enumeration completed.");

                memory.Seek(0, System.IO.SeekOrigin.Begin);
                packageWriter.WritePackage(ZipEntryName, memory);
                context.Journal.AddMessage("Registry", "Completed writing Registry output.");
            }
        }

        /// <summary>
        /// Provides serialization support for registry keys
        /// </summary>
        private sealed class RegistryDictionaryFacade : IDictionary, IDisposable
        {
            private readonly CollectionJournal _journal;
            /// <summary>
            /// Null when the path cannot be opened. The facade then enumerates nothing and
            /// serializes as an empty object.
            /// </summary>
            private readonly RegistryKey _key;

            /// <summary>
            /// Main creation function.  This wraps the top-level registry node giving the illusion of it being a dictionary.
            /// </summary>
            /// <param name="path">Path in the registry to start enumerating at.</param>
            public RegistryDictionaryFacade(string path, CollectionJournal journal)
            {
                _journal = journal;
                // The base key can be disposed right away, because the key returned by OpenSubKey
                // holds its own handle.
                using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
                {
                    // Opens the key read-only. A missing path yields null rather than an
                    // exception.
                    _key = hklm.OpenSubKey(path, false);
                }
            }

            /// <summary>
            /// Private creation function used internally for sub nodes
            /// </summary>
            /// <param name="key">Registry key to wrap in a dictionary</param>
            private RegistryDictionaryFacade(RegistryKey key, CollectionJournal journal)
            {
                _journal = journal;
                _key = key;
            }

            /// <summary>
            /// This is the only enumeration that yields data; the IEnumerable form below throws.
            /// </summary>
            public IDictionaryEnumerator GetEnumerator()
            {
                return new DictionaryIteratorAdapter(InternalGetEnumerator());
            }

            /// <summary>
            /// Yields subkeys first and values second. Each subkey is opened read-only and wrapped
            /// in a child facade. A subkey that fails to open is journaled and left out, and the
            /// remaining subkeys still follow.
            /// </summary>
            private IEnumerator<DictionaryEntry> InternalGetEnumerator()
            {
                if (_key != null)
                {
                    var subKeyNames = _key.GetSubKeyNames();
                    foreach (var keyName in subKeyNames)
                    {
                        RegistryKey subKey = null;
                        try
                        {
                            subKey = _key.OpenSubKey(keyName, false);
                        }
                        catch (Exception ex)
                        {
                            subKey = null;
                            _journal.AddMessage("Registry", @"An exception occurred opening '{1}\{2}': {0}", ex.ToString(), _key.Name, keyName);
                        }

                        // A using statement accepts a null reference, so a failed open reaches the
                        // continue without error.
                        using (subKey)
                        {
                            if (subKey == null)
                            {
                                continue;
                            }

                            // The child facade and the subkey are disposed when the iterator
                            // resumes. The consumer must therefore finish reading the child before
                            // it moves to the next entry, which a serializer that descends into
                            // each value does.
                            using (var childFacade = new RegistryDictionaryFacade(subKey, _journal))
                            {
                                // The entry name is the subkey's full registry name, such as
                                // HKEY_LOCAL_MACHINE\Software\Obrotro\A rather than just A.
                                yield return new DictionaryEntry(subKey.ToString(), childFacade);
                            }
                        }
                    }

                    var valueNames = _key.GetValueNames();
                    foreach (var name in valueNames)
                        yield return new DictionaryEntry(name, _key.GetValue(name));
                }
            }

            /// <summary>
            /// Only the Dispose path releases the key. The finalizer passes false and leaves the
            /// key alone.
            /// </summary>
            private void Dispose(bool disposing)
            {
                if (disposing && _key != null)
                {
                    _key.Dispose();
                }
            }

            public void Dispose()
            {
                this.Dispose(true);
                GC.SuppressFinalize(this);
            }

            ~RegistryDictionaryFacade()
            {
                this.Dispose(false);
            }

            #region Explicitly unimplemented details

            /// <summary>
            /// The rest of IDictionary exists only to satisfy the interface. Writes, lookups and
            /// counts throw NotSupportedException, and Contains always reports false.
            /// </summary>
            public void Add(object key, object value) { throw new NotSupportedException(); }
            public void Clear() { throw new NotSupportedException(); }
            public bool Contains(object key) { return false; }
            public bool IsFixedSize { get { throw new NotSupportedException(); } }
            public bool IsReadOnly { get { throw new NotSupportedException(); } }
            public ICollection Keys { get { throw new NotSupportedException(); } }
            public void Remove(object key) { throw new NotSupportedException(); }
            public ICollection Values { get { throw new NotSupportedException(); } }
            public object this[object key] { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public void CopyTo(Array array, int index) { throw new NotSupportedException(); }
            public int Count { get { throw new NotSupportedException(); } }
            public bool IsSynchronized { get { throw new NotSupportedException(); } }
            public object SyncRoot { get { throw new NotSupportedException(); } }
            IEnumerator IEnumerable.GetEnumerator() { throw new NotSupportedException(); }

            #endregion
        }
    }
}
