// Stand-in for the driver's logging (DraviRix.Generic): log lines go to every added sink.
using System.Collections.Generic;

namespace DraviRix.Generic
{
    public enum Severity
    {
        Debug,
        Info,
        Warning,
        Error
    }

    public delegate void LogCallback(Severity severity, string origin, string message);

    public class LogSink
    {
        public LogSink(LogCallback callback)
        {
            Callback = callback;
        }

        public LogCallback Callback { get; }
    }

    public class Logger
    {
        private readonly List<LogSink> _sinks = new List<LogSink>();

        public static Logger Instance { get; } = new Logger();

        public void AddSink(LogSink sink)
        {
            lock (_sinks)
                _sinks.Add(sink);
        }

        public void Log(Severity severity, string origin, string message)
        {
            LogSink[] sinks;
            lock (_sinks)
                sinks = _sinks.ToArray();
            foreach (var sink in sinks)
                sink.Callback(severity, origin, message);
        }
    }
}
