/*
 * Unity component that starts three background workers (Low, Normal and High priority) and routes
 * queued actions to them by priority. OnEnable, or Init, builds the workers; OnDisable, Cleanup or
 * AbortAll flags them to stop and then blocks until their threads have exited. After that it logs
 * any exception messages the workers collected.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System;

namespace Assets.Code.Threading
{
	public class WorkFactory : MonoBehaviour
	{
		/// <summary>
		/// Keyed by worker name and holding all three workers; priorityWorkers maps each priority
		/// to these same instances.
		/// </summary>
		public Dictionary<string, Worker> workers = new Dictionary<string, Worker>();
		private Dictionary<WorkPriority, Worker> priorityWorkers = new Dictionary<WorkPriority, Worker>();
		private int total;
		/// <summary>
		/// Snapshot taken in OnEnable for HasWork. Before that, total is 0, so the loop never
		/// touches the null array.
		/// </summary>
		private Worker[] allWorkers;

		public bool HasWork
		{
			get
			{
				for (int i = 0; i < total; i++)
					if (allWorkers[i].Count > 0)
						return true;

				return false;
			}
		}

		public bool Busy
		{
			get
			{
				return !workers.All(w => w.Value.Exited) &&
					   !priorityWorkers.All(w => w.Value.Exited);
			}
		}

		public void AbortAll()
		{
			OnDisable();
		}

		void OnEnable()
		{
			// While earlier workers exist and any is still running, the call returns, so enabling
			// twice does not start a second set of threads.
			if (priorityWorkers.Count != 0 && !priorityWorkers.Values.All(w => w.Exited))
				return;

			workers.Clear();
			priorityWorkers.Clear();

			// With 4 logical processors this gives 8 threads for the High worker.
			int threadCount = Environment.ProcessorCount * 2;

			if (threadCount < 2)
				threadCount = 2;

			priorityWorkers.Add(WorkPriority.Low, CreateWorker("Worker Low"));
			priorityWorkers.Add(WorkPriority.Normal, CreateWorker("Worker Normal"));
			priorityWorkers.Add(WorkPriority.High, CreateParallelWorker("Worker High (P" + threadCount + ")", threadCount));

			allWorkers = workers.Values.ToArray();
			total = allWorkers.Length;
		}

		void OnDisable()
		{
			// Abort only sets each worker's Exit flag, so the threads stop at their next loop
			// check.
			workers.Values.ToList().ForEach(w => w.Abort());
			priorityWorkers.Values.ToList().ForEach(w => w.Abort());

			Debug.Log("Shutting down workers");
			// Blocks the calling thread, usually Unity's main thread, until every worker loop has
			// ended.
			WaitForThreads();
		}

		void WaitForThreads()
		{
			bool threadsDone = false;

			while (!threadsDone)
			{
				threadsDone = workers.All(w => w.Value.Exited) &&
					priorityWorkers.All(w => w.Value.Exited);

				Thread.Sleep(1);
			}

			// Messages are read only after every thread has exited, so no worker is still
			// appending to them.
			foreach (var worker in workers.Values.ToList().Concat(priorityWorkers.Values.ToList()))
				foreach (var message in worker.messages)
					Debug.Log("Worker Exception: " + message);

			Debug.Log("Workers Complete");
		}

		public void EnqueueWork(WorkPriority priority, Action work, string desc)
		{
			// Throws KeyNotFoundException if called before OnEnable has filled priorityWorkers.
			priorityWorkers[priority].EnqueueTask(work, desc);
		}

		public void EnqueueWork(WorkPriority priority, Action work, Action callBack, string desc)
		{
			// The callback runs on the worker's thread right after the work, not on Unity's main
			// thread.
			priorityWorkers[priority].EnqueueTask(work, callBack, desc);
		}

		Worker CreateWorker(string name)
		{
			var worker = new Worker(name);
			// Dictionary.Add throws on a repeated name; OnEnable clears workers first and uses
			// three distinct names.
			workers.Add(name, worker);

			return worker;
		}

		ParallelWorker CreateParallelWorker(string name, int threadCount)
		{
			var worker = new ParallelWorker(name, threadCount);
			workers.Add(name, worker);

			return worker;
		}

		/// <summary>
		/// Public entry points to the same setup and shutdown that Unity triggers through OnEnable
		/// and OnDisable.
		/// </summary>
		public void Init()
		{
			OnEnable();
		}

		public void Cleanup()
		{
			OnDisable();
		}
	}
}
