// Plain stand-in for BepInEx's logging (BepInEx.Logging), written from the plug-in's calls; not BepInEx's code.
// Sources raise log events; every listener in Logger.Listeners gets each one. A console listener is there
// from the start; Paths.SetRoot adds a disk listener writing LogOutput.log.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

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
        All = Fatal | Error | Warning | Message | Info | Debug,
    }

    public interface ILogSource : IDisposable
    {
        string SourceName { get; }
        event EventHandler<LogEventArgs> LogEvent;
    }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }

        public LogEventArgs(object data, LogLevel level, ILogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        // "[Info   :Source] message"
        public override string ToString() => $"[{Level,-7}:{Source?.SourceName}] {Data}";

        public string ToStringLine() => ToString() + Environment.NewLine;
    }

    public class ManualLogSource : ILogSource
    {
        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void Log(LogLevel level, object data) => LogEvent?.Invoke(this, new LogEventArgs(data, level, this));
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);

        public void Dispose()
        {
            Logger.Sources.Remove(this);
        }
    }

    public static class Logger
    {
        private static readonly object Gate = new object();

        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();
        public static ICollection<ILogSource> Sources { get; } = new LogSourceCollection();

        static Logger()
        {
            Listeners.Add(new ConsoleLogListener());
        }

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            Sources.Add(source);
            return source;
        }

        internal static void Dispatch(object sender, LogEventArgs e)
        {
            ILogListener[] listeners;
            lock (Gate)
            {
                listeners = new ILogListener[Listeners.Count];
                Listeners.CopyTo(listeners, 0);
            }
            foreach (var listener in listeners)
            {
                try { listener.LogEvent(sender, e); }
                catch (Exception ex) { Console.Error.WriteLine("A log listener failed: " + ex.Message); }
            }
        }

        // Hooks each added source's LogEvent to the listeners.
        private sealed class LogSourceCollection : List<ILogSource>, ICollection<ILogSource>
        {
            void ICollection<ILogSource>.Add(ILogSource item)
            {
                if (item == null || Contains(item)) return;
                item.LogEvent += Dispatch;
                base.Add(item);
            }

            bool ICollection<ILogSource>.Remove(ILogSource item)
            {
                if (item == null || !Contains(item)) return false;
                item.LogEvent -= Dispatch;
                return base.Remove(item);
            }
        }
    }

    public class ConsoleLogListener : ILogListener
    {
        public LogLevel DisplayedLogLevel { get; set; } = LogLevel.All;

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            if ((eventArgs.Level & DisplayedLogLevel) == 0) return;
            Console.Out.Write(eventArgs.ToStringLine());
        }

        public void Dispose() { }
    }

    // Appends every line to a log file, flushed at once (readable while open).
    public class DiskLogListener : ILogListener
    {
        public string FilePath { get; }
        public LogLevel DisplayedLogLevel { get; set; } = LogLevel.All;
        private StreamWriter _writer;

        public DiskLogListener(string filePath)
        {
            FilePath = filePath;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath)));
            var stream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
            // AutoFlush writes each line through to the file at once in this stub, while BepInEx's
            // own disk listener flushes its writer on a timer.
            _writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
        }

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            if ((eventArgs.Level & DisplayedLogLevel) == 0) return;
            lock (this) _writer?.Write(eventArgs.ToStringLine());
        }

        public void Dispose()
        {
            lock (this)
            {
                _writer?.Dispose();
                _writer = null;
            }
        }
    }
}
