// Stand-in for the mod loader's logging (ManualLogSource, LogLevel), written from the mod's calls; not the
// loader's code. Each line is printed to the console as "[Level:Source] message" and kept for tests.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        Error = 2,
        Warning = 4,
        Info = 16
    }

    public sealed class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ManualLogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }

        public LogLevel Level { get; }

        public ManualLogSource Source { get; }

        public override string ToString() => "[" + Level + ":" + Source.SourceName + "] " + Data;
    }

    public class ManualLogSource
    {
        static readonly List<string> s_Lines = new List<string>();

        /// <summary>Raised for every line any source logs.</summary>
        public static event EventHandler<LogEventArgs> Logged;

        /// <summary>Every line logged so far, as printed.</summary>
        public static string[] Lines
        {
            get
            {
                lock (s_Lines) return s_Lines.ToArray();
            }
        }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, this);
            string line = args.ToString();
            lock (s_Lines) s_Lines.Add(line);
            Console.Out.WriteLine(line);
            Logged?.Invoke(this, args);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);

        public void LogWarning(object data) => Log(LogLevel.Warning, data);

        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
