/*
 * Wraps a Queue so that Enqueue, TryDequeue and Clear each run under one private lock object,
 * keeping calls from different threads from interleaving inside it. The inner queue is marked for
 * Unity serialization.
 */
namespace Assets.Code.Utility
{
    using System;
    using System.Collections.Generic;

    using UnityEngine;

    [Serializable]
    public class ConcurrentQueue<T>
    {
        private readonly object locker = new object();

        [SerializeField]
        private Queue<T> queue = new Queue<T>();

        public int Count
        {
            get
            {
                return queue.Count;
            }
        }

        public void Enqueue(T item)
        {
            lock (locker)
            {
                queue.Enqueue(item);
            }
        }

        public bool TryDequeue(out T item)
        {
            lock (locker)
            {
                // On an empty queue, item is set to default(T) and false is returned instead of
                // throwing.
                if (queue.Count > 0)
                {
                    item = queue.Dequeue();
                    return true;
                }

                item = default(T);
                return false;
            }
        }

        public void Clear()
        {
            lock (locker)
            {
                queue.Clear();
            }
        }
    }
}
