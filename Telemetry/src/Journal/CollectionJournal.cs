namespace Telemetry.Journal
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using Newtonsoft.Json;

    /// <summary>
    /// The collection journal is an activity trace of timestamped messages grouped by category,
    /// which can be written out as JSON.
    /// </summary>
    public class CollectionJournal : Dictionary<String, List<String>>
    {
        /// <summary>
        /// The lock object is static, so one lock is shared by every journal instance.
        /// </summary>
        static object _syncRoot = new object();
        /// <summary>
        /// Records a formatted message with the UTC timestamp under the specified category.
        /// </summary>
        /// <param name="category">The category of the message</param>
        /// <param name="format">A composite format string.</param>
        /// <param name="args">An object array that contains zero or more objects to format.</param>
        public void AddMessage(String category, String format, params Object[] args)
        {
            // The timestamp and formatting are done outside the lock. The format is a composite
            // format string only when args are given; without args it is recorded as it is, so
            // exception text with braces cannot make string.Format throw.
            var message = DateTime.UtcNow.ToString("o") + " " + (args.Length == 0 ? format : string.Format(format, args));
            lock(_syncRoot)
            {
                List<String> messages;
                // The first message in a category creates that category's list.
                if (!this.TryGetValue(category, out messages))
                {
                    messages = new List<String>();
                    this.Add(category, messages);
                }
                messages.Add(message);
            }
        }

        public void WriteToStream(Stream journalStream)
        {
            // Disposing the StreamWriter also closes journalStream, so the caller cannot use the
            // stream afterwards. Serialization here does not take _syncRoot.
            using (var sw = new StreamWriter(journalStream))
            {
                var jtw = new JsonTextWriter(sw);
                var jsonSerializer = new JsonSerializer();
                jsonSerializer.Serialize(jtw, this);
            }
        }
    }
}
