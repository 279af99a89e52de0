// Replacement for the Serilog.Sinks.EventLog package, which the registry does not serve:
// only the members that GartaLin's Logger calls. On Windows it writes to the event log; elsewhere
// it is the stand-in for the event log and appends each entry to EventLog/<logName>.log.
using System;
using System.Diagnostics;
using System.IO;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Formatting.Display;
using Serilog.Sinks.EventLog;

namespace Serilog
{
    public static class EventLogLoggerConfigurationExtensions
    {
        public static LoggerConfiguration EventLog(this Configuration.LoggerSinkConfiguration loggerConfiguration,
            string sourceName,
            string logName = null,
            bool manageEventSource = false,
            string outputTemplate = "{Message}{NewLine}{Exception}",
            LogEventLevel restrictedToMinimumLevel = LevelAlias.Minimum)
        {
            var sink = new EventLogSink(sourceName, string.IsNullOrEmpty(logName) ? "Application" : logName,
                manageEventSource, new MessageTemplateTextFormatter(outputTemplate));
            return loggerConfiguration.Sink(sink, restrictedToMinimumLevel);
        }
    }
}

namespace Serilog.Sinks.EventLog
{
    public class EventLogSink : ILogEventSink
    {
        private readonly string _source;
        private readonly string _logName;
        private readonly ITextFormatter _formatter;
        private readonly object _syncRoot = new object();

        public EventLogSink(string source, string logName, bool manageEventSource, ITextFormatter formatter)
        {
            _source = source;
            _logName = logName;
            _formatter = formatter;
            if (OperatingSystem.IsWindows() && manageEventSource && !System.Diagnostics.EventLog.SourceExists(source))
                System.Diagnostics.EventLog.CreateEventSource(new EventSourceCreationData(source, logName));
        }

        public void Emit(LogEvent logEvent)
        {
            var text = new StringWriter();
            _formatter.Format(logEvent, text);
            var type = logEvent.Level >= LogEventLevel.Error ? EventLogEntryType.Error
                : logEvent.Level == LogEventLevel.Warning ? EventLogEntryType.Warning
                : EventLogEntryType.Information;

            if (OperatingSystem.IsWindows())
            {
                // Entries are written with no event ID here, whereas the package by default
                // derives one from each event's message template.
                System.Diagnostics.EventLog.WriteEntry(_source, text.ToString(), type);
                return;
            }

            lock (_syncRoot)
            {
                Directory.CreateDirectory("EventLog");
                File.AppendAllText(Path.Combine("EventLog", _logName + ".log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {type} {_source}: {text}{Environment.NewLine}");
            }
        }
    }
}
