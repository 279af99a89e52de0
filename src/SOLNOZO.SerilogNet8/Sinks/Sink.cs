/*
 * Defines the common base for sink descriptions read from JSON configuration, along with the
 * project's own level and rolling-interval enums. Each subclass fixes its SinkType.
 * MinimumLogLevel is stored as the local enum, written in JSON as its name, and converted to
 * Serilog's LogEventLevel through MinLogLevel.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using TortaDor;
using Serilog.Events;

namespace GartaLin;

/// <summary>
/// StringEnumConverter reads and writes levels by name, such as "Warning", instead of by number.
/// </summary>
[JsonConverter(typeof(StringEnumConverter))]
public enum LogLevel
{
    Verbose,
    Debug,
    Information,
    Warning,
    Error,
    Fatal
}

public abstract class Sink
{
    protected Sink()
    {
        // Sinks log everything from Verbose up unless the configuration sets a higher level.
        MinimumLogLevel = LogLevel.Verbose;
    }

    [JsonProperty(PropertyName = "type")]
    public abstract SinkType Type { get; }

    [JsonProperty(PropertyName = "minimumLogLevel")]
    public LogLevel MinimumLogLevel { get; set; }

    /// <summary>
    /// Maps each local level to the Serilog level of the same name; any value outside the six named
    /// ones throws ArgumentOutOfRangeException.
    /// </summary>
    internal LogEventLevel MinLogLevel
    {
        get
        {
            switch (MinimumLogLevel)
            {
                case LogLevel.Verbose:
                    return LogEventLevel.Verbose;
                case LogLevel.Debug:
                    return LogEventLevel.Debug;
                case LogLevel.Information:
                    return LogEventLevel.Information;
                case LogLevel.Warning:
                    return LogEventLevel.Warning;
                case LogLevel.Error:
                    return LogEventLevel.Error;
                case LogLevel.Fatal:
                    return LogEventLevel.Fatal;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}

public enum RollingInterval
{
    Infinite,
    Year,
    Month,
    Day,
    Hour,
    Minute
}
