// Stand-in for BepInEx's logging (BepInEx.Logging.ManualLogSource, LogLevel) with its console output; written for this project.
using System;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
    }

    /// <summary>A named log source; each line goes to the console in BepInEx's form and to StandIn.Logs.</summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            // BepInEx's console line: the level left-aligned in 7, the source right-aligned in 10.
            string line = string.Format("[{0,-7}:{1,10}] {2}", level, SourceName, data);
            StandIn.Logs.Add(line);
        }

        public void LogError(object data) { Log(LogLevel.Error, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogMessage(object data) { Log(LogLevel.Message, data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
    }

    /// <summary>BepInEx's own source ("BepInEx"), used by the loader and the config parser.</summary>
    internal static class InternalLog
    {
        internal static readonly ManualLogSource Source = new ManualLogSource("BepInEx");
    }
}
