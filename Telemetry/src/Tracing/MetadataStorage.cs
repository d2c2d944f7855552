/*
 * Collects multi-part items per provider Guid: each item carries its set's part count and its own
 * index, parts wait in _incomplete until every slot of the set is filled, and the finished set
 * then moves to _metadata. Enumeration yields only finished sets, each in index order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telemetry.Tracing
{
    public class MetadataStorage : IEnumerable<TraceItem>
    {
        private Dictionary<Guid, TraceItem[]> _metadata = new Dictionary<Guid, TraceItem[]>();
        private Dictionary<Guid, TraceItem[]> _incomplete = new Dictionary<Guid, TraceItem[]>();

        public bool StoreIfNeeded(TraceItem item)
        {
            // Only MessageId 65534 is handled here; any other item returns false and is not
            // stored.
            if (item.MessageId != 65534)
            {
                return false;
            }

            // Parts arriving after the set is complete are dropped but still reported as handled.
            if (_metadata.ContainsKey(item.ProviderGuid))
            {
                return true;
            }

            // Part count sits at byte offset 4 and part index at offset 6 of the user data, each a
            // UInt16.
            var count = BitConverter.ToUInt16(item.UserDataContents, 4);
            var index = BitConverter.ToUInt16(item.UserDataContents, 6);

            TraceItem[] items;
            if (_incomplete.TryGetValue(item.ProviderGuid, out items))
            {
                // The first copy of an index wins. The count comes from the first part seen, and
                // an index at or past it throws.
                if (items[index] == null)
                {
                    items[index] = item;
                }
            }
            else
            {
                items = new TraceItem[count];
                items[index] = item;
                _incomplete.Add(item.ProviderGuid, items);
            }

            // Example with count 3: after parts 0 and 2 the set still waits; part 1 fills it and
            // the set moves.
            if (!items.Any(i => i == null))
            {
                _metadata.Add(item.ProviderGuid, items);
                _incomplete.Remove(item.ProviderGuid);
            }

            return true;
        }

        public IEnumerator<TraceItem> GetEnumerator()
        {
            foreach (var items in _metadata.Values)
            {
                foreach (var item in items)
                {
                    yield return item;
                }
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
