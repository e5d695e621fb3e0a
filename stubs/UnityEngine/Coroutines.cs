// Stand-in for Unity's coroutine types: YieldInstruction, Coroutine, WaitForSeconds, WaitForEndOfFrame, AsyncOperation (Unity engine; not available here).
using System.Collections;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal bool finished;
        internal bool failed; // ended by an exception: as in Unity, a coroutine waiting on it never resumes
        internal int frame;
        internal float resumeAt;
        internal object waitFor;
        internal Coroutine parent;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public class AsyncOperation : YieldInstruction
    {
        internal bool done;

        public bool isDone { get { return done; } }

        public float progress { get { return done ? 1f : 0f; } }
    }
}
