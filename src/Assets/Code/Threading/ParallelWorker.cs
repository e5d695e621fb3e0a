using System.Linq;
using System.Threading;

namespace Assets.Code.Threading
{
    /// <summary>
    /// A worker that takes tasks from its one queue on several threads at once.
    /// </summary>
    public class ParallelWorker : Worker
    {
        public ParallelWorker(string name, int threadCount)
            : base(name, threadCount)
        {
        }

        /// <summary>
        /// Exited once every one of its threads has left (each thread's Update marks the worker exited as it leaves).
        /// </summary>
        public override bool Exited
        {
            get { return threads.All(t => !t.IsAlive); }
        }

        protected override void CreateThreads()
        {
            threads = new Thread[threadCount];

            for (int i = 0; i < threadCount; i++)
            {
                threads[i] = new Thread(new ThreadStart(Update));
                threads[i].IsBackground = true;
                threads[i].Start();
            }
        }
    }
}
