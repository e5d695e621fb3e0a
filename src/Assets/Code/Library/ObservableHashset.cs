/*
 * Wraps a HashSet so that listeners hear only of changes that really happen: Add and Remove pass
 * through to the inner set and raise their event only when its contents change. Enumeration goes
 * straight to the inner set.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Assets.Code.Library
{
    /// <summary>
    /// A set that raises events when items are added or removed.
    /// </summary>
    public class ObservableHashset<T> : IEnumerable<T>
    {
        private readonly HashSet<T> items = new HashSet<T>();

        public event Action<T> OnItemAdded;
        public event Action<T> OnItemRemoved;

        public bool Add(T item)
        {
            // A duplicate returns false here and raises no event. The event fires after the
            // insert, so a handler already finds the item in the set.
            if (!items.Add(item)) return false;
            if (OnItemAdded != null) OnItemAdded(item);
            return true;
        }

        public bool Remove(T item)
        {
            // Removing an absent item returns false silently. The event fires after removal, so a
            // handler no longer sees the item.
            if (!items.Remove(item)) return false;
            if (OnItemRemoved != null) OnItemRemoved(item);
            return true;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
