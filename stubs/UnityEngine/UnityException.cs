// Stand-in for UnityEngine.UnityException and UnassignedReferenceException (Unity engine; not available here).
using System;

namespace UnityEngine
{
    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    public class UnassignedReferenceException : Exception
    {
    }
}
