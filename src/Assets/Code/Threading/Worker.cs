/*
 * Runs queued tasks on its own background thread. Callers enqueue under a shared lock, and the
 * thread's Update loop dequeues one task at a time, runs it outside the lock and sleeps 1 ms per
 * pass until Exit is set, then marks Exited. Subclasses can override CreateThreads to start more
 * threads on the same loop.
 */
using System.Collections.Generic;
using System.Threading;
using System;


namespace Assets.Code.Threading
{
	public class Worker
	{
		protected string name;
		protected Thread[] threads;
		protected Queue<Task> tasks = new Queue<Task>();
		/// <summary>
		/// Copy of the queue length that callers read without the lock. It is refreshed only after
		/// a task finishes, so it still counts the task being run: after one enqueue it stays 1
		/// until that task completes.
		/// </summary>
		protected int taskCount;

		public List<string> messages = new List<string>();
		protected readonly object locker = new object();
		/// <summary>
		/// The base CreateThreads ignores this value; the protected constructor sets it before
		/// CreateThreads so an override can use it.
		/// </summary>
		protected int threadCount = 1;

		public Worker(string name)
		{
			this.name = name;
			CreateThreads();
		}

		protected Worker(string name, int threads)
		{
			this.threadCount = threads;
			this.name = name;
			CreateThreads();
		}

		public Thread[] Threads { get { return threads; } }
		public bool Exit { get; set; }
		public virtual bool Exited { get; private set; }
		public int Count { get { return taskCount; } }
		public IEnumerable<Task> Tasks { get { return tasks; } }


		protected virtual void CreateThreads()
		{
			// The thread starts inside the constructor, so the loop is running before the
			// constructor returns.
			threads = new Thread[] { new Thread(new ThreadStart(Update)) };
			threads[0].Start();
		}

		private void EnqueueTask(Task t)
		{
			lock (locker)
			{
				tasks.Enqueue(t);
				taskCount = tasks.Count;
			}
		}

		public void EnqueueTask(Action action, string desc)
		{
			var task = new Task(action, desc);
			EnqueueTask(task);
		}

		public void EnqueueTask(Action action, Action callBack, string desc)
		{
			var task = new Task(action, desc);
			task.OnComplete += callBack;
			EnqueueTask(task);
		}

		public void Abort()
		{
			Exit = true;
		}

		protected void Update()
		{
			// Once Exit is set the loop ends after its current pass, and tasks still queued are
			// never run.
			while (!Exit)
			{
				Task t = null;
				bool execute = false;
				// Only the dequeue is locked, so enqueuing callers are not blocked while a long
				// task runs.
				lock (locker)
				{
					if (tasks.Count > 0)
					{
						t = tasks.Dequeue();
						execute = true;
					}
				}

				if (execute)
				{
					try
					{
						t.Execute();

						lock (locker)
						{
							taskCount = tasks.Count;
						}
					}
					catch (Exception e)
					{
						UnityEngine.Debug.Log("Thread Exception -> " + e.Message + "\n" + e.StackTrace);
						messages.Add(e.Message + " Stack: " + e.StackTrace);
					}
				}

				Thread.Sleep(1);
			}

			Exited = true;
		}
	}
}
