// Stand-in for BepInEx logging: a named log source writing BepInEx-style console lines.
using System;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug
    }

    public class ManualLogSource
    {
        private static readonly object WriteLock = new object();

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        /// <summary>Every line logged by any source: level, source name, text.</summary>
        public static event Action<LogLevel, string, string> MessageLogged;

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            string text = data != null ? data.ToString() : "";
            // Writes the line straight to standard output; in BepInEx a source only raises its
            // LogEvent, and listeners do the writing.
            lock (WriteLock)
            {
                Console.Out.WriteLine("[" + level.ToString().PadRight(7) + ":" + (SourceName ?? "").PadLeft(10) + "] " + text);
            }

            MessageLogged?.Invoke(level, SourceName, text);
        }

        public void LogError(object data)
        {
            Log(LogLevel.Error, data);
        }

        public void LogWarning(object data)
        {
            Log(LogLevel.Warning, data);
        }

        public void LogInfo(object data)
        {
            Log(LogLevel.Info, data);
        }
    }
}
