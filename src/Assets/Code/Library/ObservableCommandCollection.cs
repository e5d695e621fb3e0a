/*
 * Wraps a List of commands. Add and Remove raise their item event and then CollectionChanged, Sort
 * raises only CollectionChanged, and reads go straight to the list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Assets.Code.Commands;

namespace Assets.Code.Library
{
    /// <summary>
    /// The list of commands waiting for workers, raising events as it changes.
    /// </summary>
    public class ObservableCommandCollection : IEnumerable<Command>
    {
        private readonly List<Command> items = new List<Command>();

        public event Action CollectionChanged;
        public event Action<Command> OnItemAdded;
        public event Action<Command> OnItemRemoved;

        public ObservableCommandCollection()
        {
        }

        /// <summary>A collection of these commands: how Json.NET reads a saved one back.</summary>
        public ObservableCommandCollection(IEnumerable<Command> commands)
        {
            items.AddRange(commands);
        }

        public Command this[int index]
        {
            get { return items[index]; }
        }

        public int Count
        {
            get { return items.Count; }
        }

        public void Add(Command command)
        {
            items.Add(command);
            // OnItemAdded fires before CollectionChanged, so its handlers already see the new item
            // in the list.
            if (OnItemAdded != null) OnItemAdded(command);
            Changed();
        }

        public bool Remove(Command command)
        {
            // A command not in the list returns false and raises no event; when a command appears
            // twice, only the first match is removed.
            if (!items.Remove(command)) return false;
            if (OnItemRemoved != null) OnItemRemoved(command);
            Changed();
            return true;
        }

        public bool Contains(Command command)
        {
            return items.Contains(command);
        }

        public void Sort(IComparer<Command> comparer)
        {
            // List.Sort is not stable, so commands the comparer rates as equal may change order.
            items.Sort(comparer);
            Changed();
        }

        public Command[] ToArray()
        {
            // Returns a copy, so changes made while walking it do not affect the walk, unlike
            // GetEnumerator, which throws if the list changes.
            return items.ToArray();
        }

        private void Changed()
        {
            if (CollectionChanged != null) CollectionChanged();
        }

        public IEnumerator<Command> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
