// Stand-in for the Unity engine type UnityEngine.Debug (not the engine): writes to standard error.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => Console.Error.WriteLine(message?.ToString() ?? "Null");
        public static void LogWarning(object message) => Console.Error.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => LogException(exception, null);
        /// <summary>
        /// The context argument is not used here; Unity uses it to link the logged exception to
        /// that object in its Console.
        /// </summary>
        public static void LogException(Exception exception, Object context) =>
            Console.Error.WriteLine(exception.GetType().Name + ": " + exception.Message + Environment.NewLine + exception.StackTrace);
    }
}
