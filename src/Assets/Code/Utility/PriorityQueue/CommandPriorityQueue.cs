/*
 * Keeps command sets in a list sorted by priority value. Each new set goes after every entry with
 * an equal or lower value, so First and Dequeue take the oldest set of the lowest value.
 * Enumeration works on a copy of the list.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Assets.Code.Commands;

namespace Assets.Code.Utility.PriorityQueue
{
    /// <summary>
    /// A kin's queue of command sets: lowest priority value first, first come first served within a priority.
    /// </summary>
    public class CommandPriorityQueue : IEnumerable<CommandSet>
    {
        private readonly List<KeyValuePair<int, CommandSet>> items = new List<KeyValuePair<int, CommandSet>>();

        public int Count
        {
            get { return items.Count; }
        }

        public CommandSet First
        {
            // First and Dequeue index an empty list and throw when Count is 0.
            get { return items[0].Value; }
        }

        public void Enqueue(CommandSet commandSet, int priority)
        {
            // With priorities [1, 2, 2, 5], enqueuing at 2 finds index 3 (the 5) and lands after
            // both 2s; when no entry is greater, FindIndex gives -1 and the set goes to the end.
            var index = items.FindIndex(i => i.Key > priority);
            items.Insert(index < 0 ? items.Count : index, new KeyValuePair<int, CommandSet>(priority, commandSet));
        }

        public CommandSet Dequeue()
        {
            var first = items[0].Value;
            items.RemoveAt(0);
            return first;
        }

        public bool Remove(CommandSet commandSet)
        {
            // Removes every entry holding this set, so a set enqueued twice is removed entirely.
            return items.RemoveAll(i => i.Value == commandSet) > 0;
        }

        public bool Contains(CommandSet commandSet)
        {
            return items.Any(i => i.Value == commandSet);
        }

        public void Clear()
        {
            items.Clear();
        }

        public CommandSet[] ToArray()
        {
            return items.Select(i => i.Value).ToArray();
        }

        // A snapshot: CommandQueue removes sets while it walks the queue (RemoveAllWork, RemoveWork by type).
        public IEnumerator<CommandSet> GetEnumerator()
        {
            return items.Select(i => i.Value).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
