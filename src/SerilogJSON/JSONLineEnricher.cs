using System.Linq;
using Newtonsoft.Json;
using Serilog.Core;
using Serilog.Events;

namespace GartaLin
{
    /// <summary>
    /// Escapes the rendered message (as JSONMessage) and the string properties of an event for the JSONLine template
    /// </summary>
    internal class JSONLineEnricher : ILogEventEnricher
    {
        public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
        {
            // Rendered before the properties are escaped, so the message is built from the
            // unescaped values.
            var message = logEvent.RenderMessage();
            // ToList takes a copy, because AddOrUpdateProperty changes the collection being
            // enumerated.
            foreach (var property in logEvent.Properties.ToList())
                if (property.Value is ScalarValue { Value: string text })
                    logEvent.AddOrUpdateProperty(new LogEventProperty(property.Key, new ScalarValue(Escape(text))));
            logEvent.AddOrUpdateProperty(new LogEventProperty("JSONMessage", new ScalarValue(Escape(message))));
        }

        /// <summary>
        /// Drops the surrounding quotes: a"b becomes "a\"b", and the result is a\"b.
        /// </summary>
        private static string Escape(string text) => JsonConvert.ToString(text)[1..^1];
    }
}
