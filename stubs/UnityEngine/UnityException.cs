// Stand-in for the Unity engine type UnityEngine.UnityException (not the engine): thrown for an
// out-of-range child index, as the engine does.
using System;

namespace UnityEngine
{
    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }
}
