/*
 * Wraps one unit of work; Execute runs it, sets Complete, then raises OnComplete on the thread
 * that called Execute.
 */
using System;

namespace Assets.Code.Threading
{
	public class Task
	{
		private Action task;

		public Task(Action work, string desc)
		{
			task = work;
			Description = desc;
		}

		public event Action OnComplete = () => { };
		public string Description;
		public bool Complete { get; private set; }

		public void Execute()
		{
			task();
			Complete = true;
			OnComplete();
		}
	}
}
