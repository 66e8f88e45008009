// Stand-in for BepInEx.Logging: log sources whose lines go to stdout as `[Info   :Backpack] text`.
using System;

namespace BepInEx.Logging
{
    /// <summary>
    /// BepInEx's LogLevel also has None, Fatal, Message, Debug and All; this stub keeps only three.
    /// </summary>
    [Flags]
    public enum LogLevel { Error = 2, Warning = 4, Info = 16 }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            lock (Console.Out)
            {
                Console.Out.WriteLine($"[{level,-7}:{SourceName}] {data}");
                Console.Out.Flush();
            }
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }

    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);
    }
}
