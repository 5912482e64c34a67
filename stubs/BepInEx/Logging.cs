// Stand-in for the plug-in loader's logging: a ManualLogSource prints each line and raises LogEvent.
using System;

namespace BepInEx.Logging
{
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
    }

    public class LogEventArgs : EventArgs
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

    public static class Logger
    {
        public static event EventHandler<LogEventArgs> Logged;

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        internal static void Raise(LogEventArgs args) => Logged?.Invoke(null, args);
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        /// <summary>
        /// Each line is written straight to standard output here, whereas in BepInEx a log source
        /// only raises its event and the registered listeners decide where the line goes.
        /// </summary>
        public void Log(LogLevel level, object data)
        {
            var args = new LogEventArgs(data, level, this);
            Console.WriteLine(args);
            Logger.Raise(args);
        }

        public void LogWarning(object data) => Log(LogLevel.Warning, data);

        public void LogInfo(object data) => Log(LogLevel.Info, data);

    }
}
