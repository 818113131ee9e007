// Stand-in for the mod loader's BepInEx.Logging.LogLevel (not the loader): the level of a log line.
using System;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        Error = 2,
        Warning = 4,
        Info = 16
    }
}
