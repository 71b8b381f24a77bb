// Stand-in for BepInEx's logging: a ManualLogSource writes each line to the console and to
// BepInEx/LogOutput.log.
using System;
using System.IO;

namespace BepInEx.Logging
{
    /// <summary>
    /// There are only three levels here; BepInEx's LogLevel is a flags enum that also has Fatal,
    /// Message and Debug.
    /// </summary>
    public enum LogLevel { Error, Warning, Info }

    public static class Logger
    {
        static readonly object gate = new object();
        public static ManualLogSource CreateLogSource(string sourceName) { return new ManualLogSource(sourceName); }

        internal static void Write(LogLevel level, string source, object data)
        {
            string line = "[" + level.ToString().PadRight(7) + ":" + source.PadLeft(10) + "] " + data;
            lock (gate)
            {
                Console.WriteLine(line);
                if (Paths.GameRootPath != null) File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine);
            }
        }
    }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void Log(LogLevel level, object data) { Logger.Write(level, SourceName, data); }
        public void LogError(object data) { Log(LogLevel.Error, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
    }
}
