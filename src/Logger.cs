/*
 * Builds a Serilog logging pipeline from a SinksConfiguration and exposes level-specific logging
 * calls on top of it. The constructors first run Init, which validates the app name and version
 * and points Serilog's SelfLog at OnInternalError. InitLoggerConfiguration then reads AppName,
 * Version, Host, OnInternalError and _config, so Init must run before it. It adds one branch per
 * configured sink, installs the result as the global Serilog.Log.Logger and keeps it in _logger.
 * Each logging call pushes per-call values into LogContext, which Enrich.FromLogContext copies
 * into the event. Events carrying a "Performance" or "Email" property are kept out of the general
 * sinks and reach only the request-log, email and OpenTelemetry branches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using TortaDor;
using Serilog;
using Serilog.Configuration;
using Serilog.Context;
using Serilog.Core;
using Serilog.Debugging;
using Serilog.Events;
using Serilog.Formatting.Display;
using Serilog.Sinks.Email;
using Serilog.Sinks.File.GZip;
using Serilog.Sinks.MSSqlServer;
using Serilog.Sinks.SystemConsole.Themes;
using System.IO.Compression;
using MailKit.Security;
using Serilog.Sinks.File;
using Serilog.Sinks.OpenTelemetry;
using ILogger = Serilog.ILogger;
using SecureSocketOptions = MailKit.Security.SecureSocketOptions;
using System.Diagnostics;
using System.Runtime.Loader;
using System.IO;

namespace GartaLin
{
    /// <summary>
    /// One instance builds and installs the process-wide Serilog logger; creating a second instance
    /// replaces the global logger and the SelfLog target.
    /// </summary>
    public class Logger
    {

        /// <summary>
        /// Sink list read by InitLoggerConfiguration; it must be assigned before that method runs.
        /// </summary>
        private SinksConfiguration _config;
        /// <summary>
        /// Serilog builder; after InitLoggerConfiguration returns it is never null, even when
        /// building failed.
        /// </summary>
        private LoggerConfiguration _logConfiguration;
        /// <summary>
        /// Stays null when building the pipeline threw; the Log overloads then return without
        /// writing anything.
        /// </summary>
        private ILogger _logger;

        /// <summary>
        /// Only the dictionary-based constructors set this; otherwise it is null. Each remaining
        /// key becomes a placeholder in the console, file, event-log and JSON templates and, when
        /// its value is non-empty, an enriched property.
        /// </summary>
        private Dictionary<string, string> commonLogProperties;

        /// <summary>
        /// External function when executing internal serilog code
        /// </summary>
        public Action<string> OnInternalError { get; set; }
        /// <summary>
        /// Latest internal exception
        /// </summary>
        public string LastError { get; protected set; } = "";

        /// <summary>
        /// Имя вызвавшей логи программы
        /// </summary>
        public string AppName { get; set; } = "";

        /// <summary>
        /// Read only while the pipeline is built; changing it afterwards does not change the values
        /// already attached to events. When empty at build time, the assembly version is used
        /// instead.
        /// </summary>
        public string Version { get; set; } = "";
        /// <summary>
        /// Same as Version: captured at build time, with the machine name used when empty.
        /// </summary>
        public string Host { get; set; } = "";

        /// <summary>
        /// Unlike the string-based constructors, this one does not replace a null config. A null
        /// value makes the sink loop throw inside InitLoggerConfiguration's try, which is reported
        /// through OnInternalError and leaves _logger null.
        /// </summary>
        public Logger(Dictionary<string, string> logProps, SinksConfiguration config, Action<string> onInternalError = null)
        {
            InitExt(logProps, config, onInternalError);
        }

        /// <summary>
        /// Json config string
        /// </summary>
        public Logger(Dictionary<string, string> logProps, string jsonConfig, Action<string> onInternalError = null)
        {
            // TryParseConfiguration returns null on failure and puts its error text in err, which
            // is carried into the exception message.
            var cfg = SinksConfiguration.TryParseConfiguration(jsonConfig, out var err);
            if (cfg == null)
                throw new ArgumentException($"Invalid argument value. Parameter name: {nameof(jsonConfig)}. Error: {err}");

            InitExt(logProps, cfg, onInternalError);
        }

        /// <summary>
        /// Takes AppName, Version and Host out of the property dictionary so they are enriched
        /// once, through the dedicated properties, rather than twice. For
        /// {"AppName":"Shop","Region":"EU"}, AppName becomes "Shop", Version becomes "Unknown
        /// version", and only Region stays as a common property.
        /// </summary>
        void InitExt(Dictionary<string, string> logProps, SinksConfiguration config, Action<string> onInternalError = null)
        {
            // The caller's dictionary object is stored and then modified by the Remove calls
            // below. A null dictionary throws at the first TryGetValue, before any Serilog setup.
            commonLogProperties = logProps;
            if (commonLogProperties.TryGetValue("AppName", out var appName))
                commonLogProperties.Remove("AppName");
            // Missing or empty values get placeholder text, so Init's validation of appName and
            // version sees a non-empty string.
            if (string.IsNullOrEmpty(appName)) appName = "Unknown app";

            if (commonLogProperties.TryGetValue("Version", out var version))
                commonLogProperties.Remove("Version");
            if (string.IsNullOrEmpty(version)) version = "Unknown version";

            if (commonLogProperties.TryGetValue("Host", out var host))
                commonLogProperties.Remove("Host");
            // An empty host is replaced by Environment.MachineName when the pipeline is built.
            if (string.IsNullOrEmpty(host)) host = "";

            Init(appName, version, host, onInternalError);

            // Assigned after Init and before InitLoggerConfiguration, which reads it.
            _config = config;
            InitLoggerConfiguration();
        }

        /// <summary>
        /// Same as the next constructor, but the internal-error handler is always the default
        /// event-log writer.
        /// </summary>
        public Logger(string appName, string version, SinksConfiguration config, string host = "")
        {
            Init(appName, version, host, null);
            // A null config is replaced with a default-constructed SinksConfiguration, so the sink
            // loop does not fail on a null reference.
            if (config == null)
                config = new SinksConfiguration();
            _config = config;
            InitLoggerConfiguration();
        }

        /// <exception cref="ArgumentException"></exception>
        public Logger(string appName, string version, SinksConfiguration config, string host = "", Action<string> onInternalError = null)
        {
            Init(appName, version, host, onInternalError);
            if (config == null)
                config = new SinksConfiguration();

            _config = config;
            InitLoggerConfiguration();
        }
        
        /// <summary>
        /// Json config file
        /// </summary>
        /// <exception cref="ArgumentException"></exception>
        public Logger(string appName, string version, string pathToConfigFile, string host = "", Action<string> onInternalError = null)
        {
            // Init runs before the path check, so an invalid appName or version is reported first,
            // and SelfLog is already redirected even if this constructor then throws.
            Init(appName, version, host, onInternalError);
            if (string.IsNullOrEmpty(pathToConfigFile))
                throw new ArgumentException("Invalid argument value. Parameter name: pathToConfigFile");

            // Returns null on failure, with the failure details in ex.
            var cfg = SinksConfiguration.TryParseConfigurationFromFile(pathToConfigFile, out var ex);
            if (cfg == null)
                throw new FileLoadException("The configuration file did not load correctly. Exception: " + ex);

            _config = cfg;
            InitLoggerConfiguration();
        }
        /// <summary>
        /// Shared first step of every constructor; it sets the values that InitLoggerConfiguration
        /// later uses for enrichment and error reporting.
        /// </summary>
        void Init(string appName, string version, string host, Action<string> onInternalError)
        {
            // ValidateStringParams returns text naming the rejected parameter, or an empty string
            // when both pass.
            var err = Utils.ValidateStringParams(new("appName", appName), new("version", version));

            if (!string.IsNullOrEmpty(err))
                throw new ArgumentException($"Invalid argument value. Parameter name: {err}");

            // Without a caller-supplied handler, internal errors go to the Windows Application
            // event log.
            OnInternalError = onInternalError ?? LogToEventLog;
            // SelfLog is process-wide, so the last constructed Logger decides where Serilog's
            // internal errors go. The lambda reads OnInternalError on every call, so assigning the
            // property later redirects them.
            SelfLog.Enable(msg => OnInternalError(msg));
            AppName = appName;
            Host = host;
            Version = version;
        }

        /// <summary>
        /// Default internal-error handler. It writes an Error entry under the process's friendly
        /// name and swallows every exception, so reporting an internal error never throws back into
        /// Serilog.
        /// </summary>
        void LogToEventLog(string msg)
        {
            try
            {
                using (EventLog eventLog = new EventLog("Application"))
                {
                    // The source is the current AppDomain's friendly name, which is normally the
                    // executable name.
                    eventLog.Source = AppDomain.CurrentDomain.FriendlyName;
                    eventLog.WriteEntry(msg, EventLogEntryType.Error);
                }
            }
            catch (Exception)
            {
                
            }
        }
        
        /// <summary>
        /// Подключение необходимых sink-ов
        /// </summary>        
        private void InitLoggerConfiguration()
        {
            // Any exception while building the pipeline stops the rest of the setup, is stored in
            // LastError and is passed to OnInternalError. No logger is installed in that case, and
            // _logger stays null.
            try
            {
                // The root level is Verbose so every event reaches the branches; each sink's own
                // MinLogLevel does the real filtering.
                _logConfiguration = new LoggerConfiguration()
                    .MinimumLevel.Verbose();

                // Sinks are added in list order; a duplicate entry adds a second, independent
                // branch of the same type.
                foreach (var sink in _config.Sinks)
                {
                    switch (sink.Type)
                    {
                        case SinkType.Console:
                            // Each common property adds its own segment. For the key Region, ",
                            // Region: {Region}" is appended before the final newline.
                            string consoleTemplate = "[{Timestamp:HH:mm:ss} {Level:u3} {Operation}] {Message:lj}, Event data: {EventData}";
                            if(commonLogProperties != null)
                                foreach (var pr in commonLogProperties)
                                    consoleTemplate += $", {pr.Key}: {{{pr.Key}}}";
                            consoleTemplate += "{NewLine}";

                            // Writing through a filtered sub-logger keeps request (Performance)
                            // and Email events off the console. The trailing Verbose level lets
                            // every other event into the sub-logger.
                            _logConfiguration.WriteTo.Logger(lc => lc
                                    .Filter.ByExcluding(e => e.Properties.ContainsKey("Performance") || e.Properties.ContainsKey("Email"))
                                    .WriteTo.Console(sink.MinLogLevel, consoleTemplate)
                                
                                ,LogEventLevel.Verbose);
                            break;

                        case SinkType.JSONLine:
                            // Writes to the console in the JSON-line output template from
                            // GetJSONLineTemplate_Default, after JSONLineEnricher has run on each
                            // event.
                            _logConfiguration.WriteTo.Logger(lc => lc
                                    .Filter.ByExcluding(e => e.Properties.ContainsKey("Performance") || e.Properties.ContainsKey("Email"))
                                    .Enrich.With(new JSONLineEnricher())
                                    .WriteTo.Console(sink.MinLogLevel, GetJSONLineTemplate_Default())
                                
                                ,LogEventLevel.Verbose);
                            break;
                        case SinkType.File:
                            if (sink is FileSink fileSink)
                            {
                                // With compression enabled, the GZip hooks wrap each rolled file's
                                // stream.
                                var hooks = fileSink.UseGZipCompression
                                    ? new GZipHooks(CompressionLevel.Fastest)
                                    : null;
                                // Shared mode is used only when no hooks are set, so compressed
                                // files are opened unshared.
                                var shared = hooks == null;
                                // Compressed files get the "gz" extension in place of the
                                // configured one.
                                var extension = hooks == null ? fileSink.FileExtension : "gz";

                                // Adds the caller member, file and line pushed by the Log
                                // overloads, then one segment per common property.
                                string fileLogTemplate = "{NewLine}[{Timestamp:yyyy-MM-dd HH:mm:ss} {Operation}] {Message:lj}, Event data: {EventData}, [Caller: {CallerMemberName} | File: {CallerFilePath} | Line number: {CallerLineNumber}]";
                                if (commonLogProperties != null)
                                    foreach (var pr in commonLogProperties)
                                        fileLogTemplate += $", {pr.Key}: {{{pr.Key}}}";


                                // WriteTo.Map creates a separate file sink for each distinct key
                                // returned by the key function, on first use of that key.
                                _logConfiguration.WriteTo.Logger(lc => lc
                                        .Filter.ByExcluding(e => e.Properties.ContainsKey("Performance") || e.Properties.ContainsKey("Email"))
                                        .WriteTo.Map(e =>
                                            {
                                                // The key is the caller's file name without its
                                                // extension. If that name is listed in
                                                // SeparateLoggingClassNames, the class also gets its
                                                // own file per level. For example, an Error logged
                                                // from Orders.cs with "Orders" listed yields the key
                                                // "Orders_Error"; otherwise the key is just "Error".
                                                var className = Path.GetFileNameWithoutExtension(e.Properties.GetValueOrDefault("CallerFilePath")?.ToString());
                                                return fileSink.SeparateLoggingClassNames.Contains(className)
                                                    ? $"{className}_{e.Level}"
                                                    : e.Level.ToString();
                                            }, 
                                            (level, wt) =>
                                            {
                                                // The key is placed into the path. The key "Error"
                                                // gives "<Directory>/<FileName>_Error_.<ext>", and
                                                // the rolling sink inserts its period or sequence
                                                // stamp before the extension.
                                                wt.File(
                                                    $"{fileSink.Directory}/{fileSink.FileName}_{level}_.{extension}",
                                                    fileSink.MinLogLevel,
                                                    fileLogTemplate,
                                                    retainedFileCountLimit: fileSink.RetainedFileCountLimit,
                                                    rollOnFileSizeLimit: fileSink.RollOnFileSizeLimit,
                                                    fileSizeLimitBytes: fileSink.FileSizeLimitBytes,
                                                    rollingInterval: fileSink.RollInterval,
                                                    shared: shared,
                                                    hooks: hooks);
                                            })
                                    ,LogEventLevel.Verbose);


                                // for request logs
                                if (fileSink.AllowRequestLog)
                                {
                                    // Only events that carry a Performance property reach this
                                    // file. Its template reads RequestTime, Method, StatusCode,
                                    // ElapsedTime, Request and Response, which are the property
                                    // names HttpRequest builds. The file-size options are not
                                    // applied to this file.
                                    _logConfiguration.WriteTo.Conditional(x => x.Properties.ContainsKey("Performance"), conf => conf
                                        .File(
                                            $"{fileSink.Directory}/{fileSink.FileName}_HttpRequest_.{extension}",
                                            LogEventLevel.Verbose,
                                            @"{NewLine}[{Timestamp:yyyy-MM-dd HH:mm:ss}] Request time: {RequestTime:yyyy-MM-dd HH:mm:ss}, Method: {Method}, StatusCode: {StatusCode}, ElapsedTime: {ElapsedTime}, Request: {Request}, Response: {Response}",
                                            rollingInterval: fileSink.RollInterval,
                                            retainedFileCountLimit: fileSink.RetainedFileCountLimit,
                                            shared: shared,
                                            hooks: hooks));
                                }
                            }
                            break;

                        case SinkType.MSSQLServer:
                            if (sink is MSSqlSink sqlSink)
                            {
                                // Table and column options come from the MSSqlHelper singleton,
                                // with separate sets for application logs and request logs.
                                var logSink = MSSqlHelper.Instance.GetLogsSinkOptions();
                                var performanceSink = MSSqlHelper.Instance.GetPerformanceLogsSinkOptions();

                                var logColumns = MSSqlHelper.Instance.GetLogColumnsOptions();
                                var performanceColumns = MSSqlHelper.Instance.GetPerformanceLogColumnsOptions();

                                // The application-log table receives everything except Performance
                                // and Email events, and only when AllowAppLog is set.
                                if (sqlSink.AllowAppLog)
                                    _logConfiguration.WriteTo.Logger(lc => lc
                                            .Filter.ByExcluding(e => e.Properties.ContainsKey("Performance") || e.Properties.ContainsKey("Email"))
                                            .WriteTo.MSSqlServer(
                                                sqlSink.ConnectionString,
                                                logSink,
                                                restrictedToMinimumLevel: sqlSink.MinLogLevel,
                                                columnOptions: logColumns)
                                        ,LogEventLevel.Verbose);


                                // for request logs
                                if (sqlSink.AllowRequestLog)
                                {
                                    // Request events go to their own table with their own column
                                    // layout and are written at every level.
                                    _logConfiguration.WriteTo.Conditional(x => x.Properties.ContainsKey("Performance"), conf => conf
                                        .MSSqlServer(
                                            sqlSink.ConnectionString,
                                            performanceSink,
                                            restrictedToMinimumLevel: LogEventLevel.Verbose,
                                            columnOptions: performanceColumns));
                                }
                            }
                            break;

                        case SinkType.EventViewer:
                            if (sink is EventLogSink eventLogSink)
                            {
                                // Uses the plain {Message} form rather than {Message:lj}, followed
                                // by one segment per common property.
                                string eventLogTemplate = "[{Operation}] {Message}, Event data: {EventData}";
                                if (commonLogProperties != null)
                                    foreach (var pr in commonLogProperties)
                                        eventLogTemplate += $", {pr.Key}: {{{pr.Key}}}";

                                // manageEventSource set to true lets the sink try to create the
                                // event source itself.
                                _logConfiguration.WriteTo.Logger(lc => lc
                                        .Filter.ByExcluding(e => e.Properties.ContainsKey("Performance") || e.Properties.ContainsKey("Email"))
                                        .WriteTo.EventLog(
                                            sourceName: eventLogSink.SourceName,
                                            logName: eventLogSink.LogName,
                                            manageEventSource: true,
                                            outputTemplate: eventLogTemplate,
                                            restrictedToMinimumLevel: eventLogSink.MinLogLevel)
                                    ,LogEventLevel.Verbose);
                            }
                            break;

                        case SinkType.Email:
                            if (sink is EmailSink mailSink)
                            {
                                // Connection, subject and body settings are built once and shared
                                // by all the email branches below. The subject and body read Host,
                                // AppName, Version, CompanyID, UserID, Operation and EventData
                                // from the event.
                                var mailConfig = mailSink.Configuration;
                                var emailConnection = new EmailSinkOptions
                                {
                                    From = mailConfig.Sender,
                                    To = mailConfig.Receiver.Split(';').ToList(),
                                    Host = mailConfig.MailServer,
                                    Credentials = new NetworkCredential()
                                    {
                                        UserName = mailConfig.UserName,
                                        Password = mailConfig.Password
                                    },
                                    ConnectionSecurity = SecureSocketOptions.Auto,
                                    Port = mailConfig.Port,
                                    Subject = new MessageTemplateTextFormatter(
                                        "[{Host} - {AppName}/ModulID:{ModulID}, v{Version}] {Level}"),
                                    Body = new MessageTemplateTextFormatter(
                                        "[{Timestamp:yyyy-MM-dd HH:mm:ss} {Operation}] CompanyID:{CompanyID}, UserID:{UserID}{NewLine}{Message:lj}{NewLine}{EventData}")
                                };

                                // Each of the seven Conditional branches that follow creates its
                                // own email sink with this batching: up to 100 queued events and
                                // 100 per message, flushed every CheckPeriodSeconds. The first six
                                // match one level each on events without an Email property; the
                                // Information branch also skips Performance events. The last
                                // branch takes every event with an Email property. Each sink still
                                // drops events below mailSink.MinLogLevel.
                                var batchOptions = new BatchingOptions
                                {
                                    BufferingTimeLimit = TimeSpan.FromSeconds(mailConfig.CheckPeriodSeconds),
                                    QueueLimit = 100,
                                    BatchSizeLimit = 100
                                };

                                //Conditional for recognize  msg by type 

                                _logConfiguration
                                    .WriteTo.Conditional(conf => conf
                                        .Level == LogEventLevel.Verbose && !conf.Properties.ContainsKey("Email"), conf => { conf.Email(
                                            emailConnection,
                                            batchOptions,
                                            mailSink.MinLogLevel
                                        ); })
                                    .WriteTo.Conditional(conf => conf
                                        .Level == LogEventLevel.Debug && !conf.Properties.ContainsKey("Email"),
                                        (conf) => { conf.Email(emailConnection,
                                            batchOptions,
                                            mailSink.MinLogLevel); })
                                    .WriteTo.Conditional(conf =>
                                            conf.Level == LogEventLevel.Information &&
                                            !conf.Properties.ContainsKey("Performance") && !conf.Properties.ContainsKey("Email"),
                                        (conf) => { conf.Email(emailConnection,
                                            batchOptions,
                                            mailSink.MinLogLevel); })
                                    .WriteTo.Conditional(conf => conf
                                        .Level == LogEventLevel.Warning && !conf.Properties.ContainsKey("Email"),
                                        (conf) => { conf.Email(emailConnection,
                                            batchOptions,
                                            mailSink.MinLogLevel); })
                                    .WriteTo.Conditional(conf => conf
                                        .Level == LogEventLevel.Error && !conf.Properties.ContainsKey("Email"),
                                        (conf) => { conf.Email(emailConnection,
                                            batchOptions,
                                            mailSink.MinLogLevel); })
                                    .WriteTo.Conditional(conf => conf
                                        .Level == LogEventLevel.Fatal && !conf.Properties.ContainsKey("Email"),
                                        (conf) => { conf.Email(emailConnection,
                                            batchOptions,
                                            mailSink.MinLogLevel); })
                                    .WriteTo.Conditional(conf => conf
                                            .Properties.ContainsKey("Email"),
                                        (conf) => { conf.Email(emailConnection,
                                            batchOptions,
                                            mailSink.MinLogLevel); });
                            }
                            break;

                        case SinkType.OpenTelemetry:
                            // This branch is added without a filter, so request and Email events
                            // are exported here too.
                            var openTelemetry = sink as OpenTelemetrySink;
                            if (openTelemetry != null)
                                _logConfiguration.WriteTo.OpenTelemetry(
                                    openTelemetry.EndPoint, 
                                    protocol: openTelemetry.Protocol,
                                    restrictedToMinimumLevel: openTelemetry.MinLogLevel);
                            break;

                        default:
                            // An unrecognised sink type aborts the whole build through the catch
                            // below, so no sink is installed at all.
                            throw new ArgumentOutOfRangeException();
                    }
                }

                // The fallback name comes from the executing assembly, which is the assembly
                // containing this logger code, not the calling application.
                if (!String.IsNullOrEmpty(AppName))
                    _logConfiguration.Enrich.WithProperty("AppName", AppName);
                else
                    _logConfiguration.Enrich.WithProperty("AppName", Assembly.GetExecutingAssembly().GetName().Name);

                if (!String.IsNullOrEmpty(Version))
                    _logConfiguration.Enrich.WithProperty("Version", Version);
                else
                    _logConfiguration.Enrich.WithProperty("Version", Assembly.GetExecutingAssembly().GetName().Version);
                
                if(!string.IsNullOrEmpty(Host))
                    _logConfiguration.Enrich.WithProperty("Host", Host);
                else
                    _logConfiguration.Enrich.WithProperty("Host", Environment.MachineName);
                
                // Common properties with empty values are not enriched, yet their placeholders
                // remain in the templates built above.
                if (commonLogProperties != null)
                    foreach (var pr in commonLogProperties)
                    {
                        if (!string.IsNullOrEmpty(pr.Value))
                            _logConfiguration.Enrich.WithProperty(pr.Key, pr.Value);
                    }

                // Required for the LogContext.PushProperty calls in the Log overloads; without it,
                // CompanyID, EventData, caller details and the extended properties would never
                // reach the events.
                _logConfiguration.Enrich.FromLogContext();

                // Replaces the global static logger; _logger keeps this instance's own reference,
                // so later instances do not change where this instance writes.
                Serilog.Log.Logger = _logConfiguration.CreateLogger();
                _logger = Serilog.Log.Logger;
            }
            catch (Exception exception)
            {
                // The full exception text, including the stack trace, is kept for callers to read
                // after construction.
                LastError = exception.ToString();
                OnInternalError(exception.ToString());
            }
            
            // Guarantees a non-null builder after initialization, even in the case where building
            // failed before one was assigned.
            if(_logConfiguration == null)
                _logConfiguration = new LoggerConfiguration();
        }

        /// <summary>
        /// Builds the output template for the JSONLine console sink. In Serilog templates "{{" and
        /// "}}" are literal braces, so each line starts with "{" and ends with "}" plus a newline.
        /// A common key such as Region appends ,"Region": "{Region}" before the closing brace.
        /// </summary>
        private string GetJSONLineTemplate_Default()
        {
            var template = new StringBuilder();
            template.Append(@"{{");
            // The timestamp is written as ISO-style local time with milliseconds.
            template.Append(@"""timestamp"": ""{Timestamp:yyyy-MM-ddTHH:mm:ss.fff}"",");
            template.Append(@"""level"": ""{Level}"",");
            template.Append(@"""message"": ""{JSONMessage}"",");
            template.Append(@"""appname"": ""{AppName}"",");
            template.Append(@"""version"": ""{Version}"",");
            template.Append(@"""source"": ""{source}"",");
            template.Append(@"""operation"": ""{operation}"",");
            template.Append(@"""host"": ""{Host}"",");
            template.Append(@"""user"": ""{user}"",");
            template.Append(@"""req"": ""{req}"",");
            template.Append(@"""traceid"": ""{TraceId}"",");
            template.Append(@"""spanid"": ""{SpanId}"",");
            template.Append(@"""CallerMemberName"": ""{CallerMemberName}"",");
            template.Append(@"""CallerFilePath"": ""{CallerFilePath}"",");
            template.Append(@"""CallerLineNumber"": ""{CallerLineNumber}""");
            
            if (commonLogProperties != null)
                foreach (var prop in commonLogProperties)
                    template.Append(@","""+prop.Key+@""": """+"{"+prop.Key+@"}""");
            
            // The escaped closing brace ends the JSON object, and {NewLine} puts each event on its
            // own line.
            template.Append(@"}}{NewLine}");

            return template.ToString();
        }
        /// <summary>
        /// Flushes and closes whatever is currently installed in Serilog.Log.Logger, which is the
        /// logger of the most recently built instance. The class does not implement IDisposable, so
        /// this must be called explicitly.
        /// </summary>
        public void Dispose() => Serilog.Log.CloseAndFlush();

        /// <summary>
        /// Core writer used by the LogData overload and the level helpers. A companyId or userId of
        /// -1 means "omit". The public helpers pass 0, so their events always carry CompanyID 0 and
        /// UserID 0.
        /// </summary>
        private void Log(string message, LogLevel level, object eventData = null,
            string operation = null,
            int companyId = -1, int userId = -1,
            string callerMemberName = "",
            string callerFilePath = "",
            int callerLineNumber = 0)
        {
            if(_logger == null)
                return;
            
            // Event data is turned into its string form, so an Exception is recorded as its
            // ToString() text rather than as a structured object.
            if(eventData != null)
                eventData = $"{eventData}";
            // An empty Error or Fatal message becomes "An error occurred."; any other empty
            // message becomes a single space.
            if (string.IsNullOrEmpty(message) && (level == LogLevel.Error || level == LogLevel.Fatal))
                message =  "An error occurred.";
            if (string.IsNullOrEmpty(message))
                message = " ";

            // A using block over null is allowed and simply skips disposal. Each pushed property
            // is removed in reverse order when the block ends.
            using (companyId != -1 ? LogContext.PushProperty("CompanyID", companyId) : null)
            using (userId != -1 ? LogContext.PushProperty("UserID", userId) : null)
            using (eventData != null ? LogContext.PushProperty("EventData", eventData) : null)
            using (!string.IsNullOrEmpty(operation) ? LogContext.PushProperty("Operation", operation) : null)
            using (!string.IsNullOrEmpty(callerMemberName) ? LogContext.PushProperty("CallerMemberName", callerMemberName) : null)
            using (!string.IsNullOrEmpty(callerFilePath) ? LogContext.PushProperty("CallerFilePath", callerFilePath) : null)
            using (callerLineNumber > 0 ? LogContext.PushProperty("CallerLineNumber", callerLineNumber) : null)
            {
                // The message is passed as a Serilog message template, so any {name} text in it is
                // parsed as a placeholder.
                switch (level)
                {
                    case LogLevel.Verbose:
                        _logger.Verbose(message);
                        break;
                    case LogLevel.Debug:
                        _logger.Debug(message);
                        break;
                    case LogLevel.Information:
                        _logger.Information(message);
                        break;
                    case LogLevel.Warning:
                        _logger.Warning(message);
                        break;
                    case LogLevel.Error:
                        _logger.Error(message);
                        break;
                    case LogLevel.Fatal:
                        _logger.Fatal(message);
                        break;
                    default:
                        // Throwing inside the using block still removes the pushed properties on
                        // the way out.
                        throw new ArgumentOutOfRangeException(nameof(level), level, null);
                }
            }
        }

        /// <summary>
        /// Pushes every extended property into LogContext for a single event. An empty or missing
        /// message is replaced the same way as in the private Log method. CompanyID, UserID,
        /// EventData and Operation are not set here.
        /// </summary>
        public void Log(LogDataExtended logDataExtendet,
            [CallerMemberName] string callerMemberName = "",
            [CallerFilePath] string callerFilePath = "",
            [CallerLineNumber] int callerLineNumber = 0
        )
        {
            if (_logger == null)
                return;
            
            var disposers = new List<IDisposable>();
            // A non-empty TemplateType is added to ExtendetProperties under
            // "serilog_template_type" before those properties are pushed.
            if(logDataExtendet.TemplateType != "")
                logDataExtendet.ExtendetProperties.Add("serilog_template_type", logDataExtendet.TemplateType);
            
            foreach (var extProp in logDataExtendet.ExtendetProperties)
            {
                disposers.Add(LogContext.PushProperty(extProp.Key, extProp.Value));
            }
            // LogContext bookmarks must be released in the reverse order they were pushed.
            // Disposing them in push order would restore intermediate stacks and leave earlier
            // properties in the context.
            disposers.Reverse();

            var message = logDataExtendet.Message;
            if (string.IsNullOrEmpty(logDataExtendet.Message) && (logDataExtendet.Level == LogLevel.Error || logDataExtendet.Level == LogLevel.Fatal))
                message =  "An error occurred.";
            if (string.IsNullOrEmpty(message))
                message = " ";
            
            using (!string.IsNullOrEmpty(callerMemberName) ? LogContext.PushProperty("CallerMemberName", callerMemberName) : null)
            using (!string.IsNullOrEmpty(callerFilePath) ? LogContext.PushProperty("CallerFilePath", callerFilePath) : null)
            using (callerLineNumber > 0 ? LogContext.PushProperty("CallerLineNumber", callerLineNumber) : null)
            {
                switch (logDataExtendet.Level)
                {
                    case LogLevel.Verbose:
                        _logger.Verbose(message);
                        break;
                    case LogLevel.Debug:
                        _logger.Debug(message);
                        break;
                    case LogLevel.Information:
                        _logger.Information(message);
                        break;
                    case LogLevel.Warning:
                        _logger.Warning(message);
                        break;
                    case LogLevel.Error:
                        _logger.Error(message);
                        break;
                    case LogLevel.Fatal:
                        _logger.Fatal(message);
                        break;
                    default:
                        // The extended properties are pushed outside a using block, so they must
                        // be disposed by hand before throwing.
                        foreach (var item in disposers)
                            item.Dispose();
                        throw new ArgumentOutOfRangeException(nameof(logDataExtendet.Level), logDataExtendet.Level, null);
                }
            }
            
            // Releases the extended properties in reverse push order after the event has been
            // written.
            foreach (var item in disposers)
                item.Dispose();
        }
        
        /// <summary>
        /// Passes LogData's CompanyId and UserId through unchanged, so -1 in either field omits
        /// that property.
        /// </summary>
        public void Log(LogData logData,
            [CallerMemberName] string callerMemberName = "",
            [CallerFilePath] string callerFilePath = "",
            [CallerLineNumber] int callerLineNumber = 0)
        {
            Log(
                logData.Message,
                logData.Level,
                logData.EventData, 
                logData.Operation,
                logData.CompanyId, logData.UserId,
                callerMemberName,
                callerFilePath,
                callerLineNumber
                );
        }

        /// <summary>
        /// Like the other level helpers, this fills the caller fields from the compiler attributes
        /// and sets company and user to 0.
        /// </summary>
        public void Verbose(string message,
            object eventData = null, 
            [CallerMemberName] string callerMemberName = "",
            [CallerFilePath] string callerFilePath = "",
            [CallerLineNumber] int callerLineNumber = 0)
        {
            Log(message, LogLevel.Verbose, eventData,
                                companyId: 0, userId: 0,
                                callerMemberName: callerMemberName,
                                callerFilePath: callerFilePath,
                                callerLineNumber: callerLineNumber);
        }

        public void Debug(string message,
            object eventData = null, 
            [CallerMemberName] string callerMemberName = "",
            [CallerFilePath] string callerFilePath = "",
            [CallerLineNumber] int callerLineNumber = 0)
        {
            Log(message, LogLevel.Debug, eventData,
                                companyId: 0, userId: 0,
                                callerMemberName: callerMemberName,
                                callerFilePath: callerFilePath,
                                callerLineNumber: callerLineNumber);
        }
        public void Information(string message, 
            object eventData = null, 
                            [CallerMemberName] string callerMemberName = "",
                            [CallerFilePath] string callerFilePath = "",
                            [CallerLineNumber] int callerLineNumber = 0)
        {
            Log(message, LogLevel.Information, eventData,
                companyId: 0, userId: 0,
                callerMemberName: callerMemberName,
                callerFilePath: callerFilePath,
                callerLineNumber: callerLineNumber);
        }
        public void Warning(string message, 
            object eventData = null, 
            [CallerMemberName] string callerMemberName = "",
            [CallerFilePath] string callerFilePath = "",
            [CallerLineNumber] int callerLineNumber = 0)
        {
            Log(message, LogLevel.Warning, eventData,
                companyId: 0, userId: 0,
                callerMemberName: callerMemberName,
                callerFilePath: callerFilePath,
                callerLineNumber: callerLineNumber);
        }
        public void Error(string message, 
            object eventData = null, 
            [CallerMemberName] string callerMemberName = "",
            [CallerFilePath] string callerFilePath = "",
            [CallerLineNumber] int callerLineNumber = 0)
        {
            Log(message, LogLevel.Error, eventData,
                companyId: 0, userId: 0,
                callerMemberName: callerMemberName,
                callerFilePath: callerFilePath,
                callerLineNumber: callerLineNumber);
        }
        /// <summary>
        /// The exception becomes the EventData text, and the caller's message stays as the event
        /// message.
        /// </summary>
        public void Error(string message, Exception exception, 
            [CallerMemberName] string callerMemberName = "",
            [CallerFilePath] string callerFilePath = "",
            [CallerLineNumber] int callerLineNumber = 0)
        {
            Log(message, LogLevel.Error, exception,
                companyId: 0, userId: 0,
                callerMemberName: callerMemberName,
                callerFilePath: callerFilePath,
                callerLineNumber: callerLineNumber);
        }
        /// <summary>
        /// Uses a fixed message, with the exception's text as EventData.
        /// </summary>
        public void Error(Exception exception, 
            [CallerMemberName] string callerMemberName = "",
            [CallerFilePath] string callerFilePath = "",
            [CallerLineNumber] int callerLineNumber = 0)
        {
            Log("An exception occurred.", LogLevel.Error, exception,
                companyId: 0, userId: 0,
                callerMemberName: callerMemberName,
                callerFilePath: callerFilePath,
                callerLineNumber: callerLineNumber);
        }

        /// <summary>
        /// Takes no event data, so no EventData property is pushed.
        /// </summary>
        public void Fatal(string message, 
            [CallerMemberName] string callerMemberName = "",
            [CallerFilePath] string callerFilePath = "",
            [CallerLineNumber] int callerLineNumber = 0)
        {
            Log(message, LogLevel.Fatal,
                companyId: 0, userId: 0,
                callerMemberName: callerMemberName,
                callerFilePath: callerFilePath,
                callerLineNumber: callerLineNumber);
        }

        /// <summary>
        /// Builds a positional message template for a request log. Each present field appends its
        /// placeholder and its value in the same order, so Serilog binds them by position. For
        /// example, Request "GET /a", Method "Orders", status 200 and Duration 15 give
        /// "{RequestTime}{Request}{Method}{StatusCode}{ElapsedTime}" with five arguments. The
        /// request file template then prints these properties by name.
        /// </summary>
        public void HttpRequest(RequestData data)
        {
            if(data == null)
                throw new ArgumentException($"Invalid argument value. Parameter name: {nameof(data)}");

            // DateTime.MinValue is treated as unset and replaced by the current local time.
            if(data.TimeStamp == DateTime.MinValue)
                data.TimeStamp = DateTime.Now;

            var args = new List<object>();
            var messageTemplate = "{RequestTime}";
            
            args.Add(data.TimeStamp);
            AddIfNotNull(ref messageTemplate, ref args, "Request", data.Request);
            AddIfNotNull(ref messageTemplate, ref args, "Response", data.Response);
            AddIfNotNull(ref messageTemplate, ref args, "Method", data.Method);
            AddIfNotNull(ref messageTemplate, ref args, "MethodID", data.MethodID);
            AddIfNotNull(ref messageTemplate, ref args, "ApplicationID", data.ApplicationID);
            AddIfNotNull(ref messageTemplate, ref args, "ResultCode", data.ResultCode);
            
            AddIfNotNull(ref messageTemplate, ref args, "UserID", data.UserID);

            // UNDEFINED leaves HttpMethod out; any other value is stored as its enum name.
            if (data.HttpMethod != HttpMethod.UNDEFINED)
            {
                messageTemplate += "{HttpMethod}";
                args.Add(data.HttpMethod.ToString());
            }

            if (data.HttpStatusCode.HasValue)
            {
                messageTemplate += "{StatusCode}";
                args.Add(data.HttpStatusCode.ToString() ?? string.Empty);
            }

            // The elapsed time is stored only when Duration has a value, and is passed in boxed
            // form.
            if (data.Duration.HasValue)
            {
                messageTemplate += "{ElapsedTime}";
                args.Add(data.Duration);
            }

            // The placeholders are adjacent with no separators, so the rendered message runs the
            // values together; sinks that read the named properties are not affected.
            _logger.Performance(messageTemplate, args.ToArray());
            
        }

        /// <summary>
        /// Sends a LogData through the logger's Email call with the same context properties the
        /// private Log method pushes, except the caller details. The email body reads CompanyID,
        /// UserID, Operation and EventData from these properties.
        /// </summary>
        public void Email(LogData data)
        {
            if(data == null)
                throw new ArgumentException($"Invalid argument value. Parameter name: {nameof(data)}");

            using (data.CompanyId != -1 ? LogContext.PushProperty("CompanyID", data.CompanyId) : null)
            using (data.UserId != -1 ? LogContext.PushProperty("UserID", data.UserId) : null)
            using (data.EventData != null ? LogContext.PushProperty("EventData", data.EventData) : null)
            using (!string.IsNullOrEmpty(data.Operation) ? LogContext.PushProperty("Operation", data.Operation) : null)
            {
                _logger.Email(data.Message, data.Level);
            }
        }
        
        /// <summary>
        /// Convert.ToString gives an empty string for null, so both null and "" are skipped. A
        /// value such as 0 gives "0" and is kept, so MethodID 0 is logged while an empty Response
        /// is not.
        /// </summary>
        private static void AddIfNotNull(ref string messageTemplate, ref List<object> args, string paramName, object paramValue)
        {
            if (!string.IsNullOrEmpty(Convert.ToString(paramValue)))
            {
                messageTemplate += $"{{{paramName}}}";
                args.Add(paramValue);
            }
        }       
    }
}
