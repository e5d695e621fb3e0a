/*
 * Lets any thread hand work to the main thread. Enqueue adds an Action to a queue under a lock,
 * and Update, which Unity runs on the main thread, drains that queue in arrival order. Instance is
 * whichever component ran Awake last, and it stays null until one has.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Assets.Code.Library
{
    /// <summary>
    /// Runs work handed over from worker threads on the main thread, in the next Update.
    /// </summary>
    public class UnityThreadManager : MonoBehaviour
    {
        private static UnityThreadManager instance;

        private readonly Queue<Action> actions = new Queue<Action>();
        private readonly object actionLock = new object();

        public static UnityThreadManager Instance
        {
            get { return instance; }
        }

        private void Awake()
        {
            instance = this;
        }

        public void Enqueue(Action action)
        {
            lock (actionLock)
            {
                actions.Enqueue(action);
            }
        }

        private void Update()
        {
            while (true)
            {
                Action action;
                lock (actionLock)
                {
                    if (actions.Count == 0)
                        return;
                    action = actions.Dequeue();
                }
                // The action runs outside the lock, so it may call Enqueue itself without
                // deadlock. An action queued that way still runs in this same Update, because the
                // loop keeps dequeuing until the queue is empty.
                action();
            }
        }
    }
}
