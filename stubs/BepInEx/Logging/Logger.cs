// Stand-in for the mod loader's BepInEx.Logging.Logger (not the loader): where log lines go.
// Stand-in only: a listener is an Action<LogLevel, string source, string text>; the host attaches the
// console one with Logger.Listeners.Add(Logger.Console), a test may add its own to collect lines.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    public static class Logger
    {
        public static readonly List<Action<LogLevel, string, string>> Listeners = new List<Action<LogLevel, string, string>>();

        // Writes "[Info   :Source] text", as the loader's console does.
        public static readonly Action<LogLevel, string, string> Console =
            (level, source, text) => System.Console.WriteLine("[" + level.ToString().PadRight(7) + ":" + source + "] " + text);

        internal static void Write(LogLevel level, string source, object data)
        {
            string text = data == null ? "" : data.ToString();
            Action<LogLevel, string, string>[] all;
            lock (Listeners) all = Listeners.ToArray();
            foreach (var l in all) l(level, source, text);
        }
    }
}
