/*
 * Extension methods on a Serilog ILogger that tag events with a boolean context property before
 * writing them. Performance adds Performance=true and writes at Information with the given
 * arguments. Email adds Email=true and writes at the level chosen by the project's LogLevel enum.
 */
using System;
using Serilog;
using Serilog.Events;

namespace GartaLin;

public static class LoggerExtensions
{
    /// <summary>
    ///     Uses the ForContext method to add the Performance: true property to the log event.
    /// </summary>
    /// <param name="logger"></param>
    /// <param name="messageTemplate"></param>
    /// <param name="args"></param>
    public static void Performance(this ILogger logger, string messageTemplate, params object[] args)
    {
        // ForContext returns a new logger that carries the property on every event it writes, and
        // the original logger is left unchanged.
        logger.ForContext("Performance", true).Information(messageTemplate, args);
    }

    public static void Email(this ILogger logger, string messageTemplate, LogLevel level)
    {
        // Each event gets the property Email=true so that downstream configuration can select
        // these events by that property.
        ILogger log = logger.ForContext("Email", true);
        // Each LogLevel value maps to the Serilog method of the same name. The template is written
        // without arguments, so any placeholders in it stay unfilled.
        switch (level)
        {
            case LogLevel.Verbose:
                log.Verbose(messageTemplate);
                break;
            case LogLevel.Debug:
                log.Debug(messageTemplate);
                break;
            case LogLevel.Information:
                log.Information(messageTemplate);
                break;
            case LogLevel.Warning:
                log.Warning(messageTemplate);
                break;
            case LogLevel.Error:
                log.Error(messageTemplate);
                break;
            case LogLevel.Fatal:
                log.Fatal(messageTemplate);
                break;
            default:
                // A value outside the six named members, such as a cast integer, throws instead of
                // being dropped silently.
                throw new ArgumentOutOfRangeException(nameof(level), level, null);
        }
    }
}
