// Stand-in for the mod loader's BepInEx.Logging.ManualLogSource (not the loader): a named log source;
// each line goes with its level and source to every listener in Logger.Listeners.
namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
