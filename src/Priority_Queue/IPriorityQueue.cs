/*
 * IPriorityQueue declares an enumerable collection of T ordered by double priorities, with enqueue
 * and dequeue, clearing, membership tests, removal, in-place priority updates and a count.
 */
using System.Collections.Generic;

namespace Priority_Queue
{
    public interface IPriorityQueue<T> : IEnumerable<T>
    {
        void Enqueue(T node, double priority);
        T Dequeue();

        void Clear();

        bool Contains(T node);
        void Remove(T node);

        void UpdatePriority(T node, double priority);
        T First { get; }

        int Count { get; }
    }
}
