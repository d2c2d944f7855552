/*
 * Dumps the WMI namespace tree rooted at root\Obrotro into a single UTF-8 JSON entry of the
 * package. WmiDictionaryFacade presents a namespace as an IDictionary whose only working member is
 * its enumerator. That enumerator lazily yields child namespaces as nested facades, followed by
 * class instances as string-to-string property maps. JavaScriptSerializer walks this structure, so
 * every WMI query runs while serialization is in progress. DictionaryIteratorAdapter turns the
 * generic iterator into the IDictionaryEnumerator that the IDictionary contract requires.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Management;
using System.ServiceModel.Dispatcher;
using System.Text;
using System.Web.Script.Serialization;
using System.Xml.Serialization;
using Telemetry.Journal;

namespace Telemetry.Collection
{
    [Export(typeof(ICollector))]
    public class WmiCollector : ICollector
    {
        public void Collect(IPackageWriter packageWriter, PackageContext context)
        {
            // The WMI Collector is challenging.  The WMI interfaces aren't described in a way that lends itself to
            // exploring them easily.  Instead, this will enumerate the hierarchy and then serialize the directory
            // structure that is designed to look like a folder tree in Explorer.

            using (MemoryStream stream = new MemoryStream())
            {
                context.Journal.AddMessage("WMI", "Starting WMI enumeration.");

                try
                {
                    // A ManagementException anywhere in the walk is caught below. Because the JSON
                    // string is built completely before sw.Write, such a failure leaves the stream
                    // empty, and an empty entry is still packaged.
                    using (WmiDictionaryFacade nsd = new WmiDictionaryFacade(@"\\.\root\Obrotro", context.Journal))
                    {
                        // Native ASCII isn't sufficient to hold all the characters that could be in the stream, so UTF8 is used.
                        using (StreamWriter sw = new StreamWriter(stream, new UTF8Encoding(), 1024, true))
                        {
                            // The last StreamWriter argument keeps the MemoryStream open after the
                            // writer is disposed; that disposal flushes the text into the stream
                            // before it is rewound.
                            JavaScriptSerializer serializer = new JavaScriptSerializer();
                            string json = serializer.Serialize(nsd);

                            sw.Write(json);
                        }
                    }
                }
                catch (ManagementException e)
                {
                    context.Journal.AddMessage("WMI", "Encountered an exception enumerating the WMI : {0}.", e.ToString());
                }

                context.Journal.AddMessage("WMI", "WMI enumeration completed.");

                // Rewinds so WritePackage reads from the start of what was written.
                stream.Seek(0, SeekOrigin.Begin);
                packageWriter.WritePackage(ZipEntryName, stream);

                context.Journal.AddMessage("WMI", "completed writing WMI ouput.");
            }
        }

        // Implements an enumerator suitable for returning to the Serializer.
        private sealed class WmiDictionaryFacade : IDictionary, IDisposable
        {
            /// <summary>
            /// WMI path of the namespace this facade stands for, such as \\.\root\Obrotro or a
            /// child path built from it.
            /// </summary>
            private readonly string _nameSpace;
            private readonly CollectionJournal _journal;

            public WmiDictionaryFacade(string nameSpace, CollectionJournal journal)
            {
                _nameSpace = nameSpace;
                _journal = journal;
            }

            /// <summary>
            /// Only enumeration through this method works; the non-generic
            /// IEnumerable.GetEnumerator at the end of the class throws, as do Count, Keys and the
            /// indexer.
            /// </summary>
            public IDictionaryEnumerator GetEnumerator()
            {
                return new DictionaryIteratorAdapter(InternalGetEnumerator());
            }

            /// <summary>
            /// An iterator, so nothing is queried until the first MoveNext. For \\.\root\Obrotro
            /// with a child namespace X, it first yields (\\.\root\Obrotro\X, facade for X), then
            /// one entry per instance of each non-internal class. If listing the child namespaces
            /// fails, the error is logged and this namespace emits neither namespaces nor classes.
            /// </summary>
            private IEnumerator<DictionaryEntry> InternalGetEnumerator()
            {
                // The meta_class query lists the classes of this namespace; it is executed only
                // after the namespace entries have been yielded.
                var searcher = new ManagementObjectSearcher(new ManagementScope(_nameSpace), new WqlObjectQuery("select * from meta_class"));

                ManagementClass nsc = new ManagementClass(new ManagementScope(_nameSpace), new ManagementPath("__namespace"), null);
                ManagementObjectCollection results = null;
                try
                {
                    results = nsc.GetInstances();
                }
                catch (ManagementException e)
                {
                    _journal.AddMessage("WMI", "Encountered an exception enumerating the namespace '{0}': {1}", _nameSpace, e.ToString());
                }

                if (results != null)
                {
                    foreach (ManagementBaseObject ns in results)
                    {
                        string subnamespace = _nameSpace + @"\" + ns["Name"];
                        // The child facade is disposed when the iterator resumes after the yield,
                        // by which point the consumer has finished with that entry.
                        using (WmiDictionaryFacade childFacade = new WmiDictionaryFacade(subnamespace, _journal))
                        {
                            yield return new DictionaryEntry(subnamespace, childFacade);
                        }
                    }

                    foreach (ManagementClass mcli in searcher.Get().OfType<ManagementClass>())
                    {
                        string name = mcli["__CLASS"].ToString();
                        // All classes beginning with __ are internal
                        if (!name.StartsWith("__"))
                        {
                            // Instances are buffered, so a failure partway through a class is
                            // logged while the instances read before it are still yielded.
                            var dictionaries = new List<IDictionary>();
                            try
                            {
                                foreach (var em in mcli.GetInstances())
                                {
                                    dictionaries.Add(ToPropertyDictionary(em));
                                }
                            }
                            catch (ManagementException e)
                            {
                                _journal.AddMessage("WMI", "Encountered an exception enumerating the class '{0}' in '{1}': {2}", name, _nameSpace, e.ToString());
                            }

                            foreach (var dictionary in dictionaries)
                            {
                                // Each instance is a separate entry keyed by the same class name,
                                // so a class with three instances yields three entries carrying
                                // that name.
                                yield return new DictionaryEntry(name, dictionary);
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Turns every property into a string: null becomes the text "null" and other values
            /// use ToString, so an array property shows only its type name, for example
            /// System.String[].
            /// </summary>
            private IDictionary ToPropertyDictionary(ManagementBaseObject instance)
            {
                IDictionary dictionary = new Dictionary<string, string>();
                foreach (var propertyData in instance.Properties)
                {
                    string val = (propertyData.Value == null) ? "null" : propertyData.Value.ToString();
                    dictionary.Add(propertyData.Name, val);
                }
                return dictionary;
            }

            /// <summary>
            /// Holds no unmanaged resources, so both dispose paths do nothing beyond suppressing
            /// finalization.
            /// </summary>
            private void Dispose(bool disposing)
            {
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            ~WmiDictionaryFacade()
            {
                Dispose(false);
            }

            public void Add(object key, object value)
            {
                throw new NotImplementedException();
            }

            public void Clear()
            {
                throw new NotImplementedException();
            }

            public bool Contains(object key)
            {
                // Always reports the key as absent; together with the throwing members below, this
                // leaves enumeration as the only usable operation.
                return false;
            }

            public bool IsFixedSize
            {
                get { throw new NotImplementedException(); }
            }

            public bool IsReadOnly
            {
                get { throw new NotImplementedException(); }
            }

            public System.Collections.ICollection Keys
            {
                get { throw new NotImplementedException(); }
            }

            public void Remove(object key)
            {
                throw new NotImplementedException();
            }

            public System.Collections.ICollection Values
            {
                get { throw new NotImplementedException(); }
            }

            public object this[object key]
            {
                get
                {
                    throw new NotImplementedException();
                }
                set
                {
                    throw new NotImplementedException();
                }
            }

            public void CopyTo(Array array, int index)
            {
                throw new NotImplementedException();
            }

            public int Count
            {
                get { throw new NotImplementedException(); }
            }

            public bool IsSynchronized
            {
                get { throw new NotImplementedException(); }
            }

            public object SyncRoot
            {
                get { throw new NotImplementedException(); }
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Forwards every member to the wrapped generic enumerator. Entry, Key and Value read its
        /// Current, so they are only meaningful after MoveNext has returned true.
        /// </summary>
        public class DictionaryIteratorAdapter : IDictionaryEnumerator
        {
            private readonly IEnumerator<DictionaryEntry> _enumerator;

            public DictionaryIteratorAdapter(IEnumerator<DictionaryEntry> enumerator)
            {
                _enumerator = enumerator;
            }

            public DictionaryEntry Entry
            {
                get { return _enumerator.Current; }
            }

            public object Key
            {
                get { return _enumerator.Current.Key; }
            }

            public object Value
            {
                get { return _enumerator.Current.Value; }
            }

            public object Current
            {
                get { return _enumerator.Current; }
            }

            public bool MoveNext()
            {
                return _enumerator.MoveNext();
            }

            public void Reset()
            {
                // Enumerators produced by iterator methods do not support Reset, so this throws
                // NotSupportedException.
                _enumerator.Reset();
            }
        }

        public string CollectorID => "wmi";

        public string ZipEntryName => "wmi.json";

        public bool HaveDataAvailable(PackageContext context)
        {
            return true;
        }
    }
}
