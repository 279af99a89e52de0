/*
 * Lists the kinds of sink a configuration can describe, written in JSON by name through
 * StringEnumConverter.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace TortaDor;

[JsonConverter(typeof(StringEnumConverter))]
public enum SinkType
{
    Console,
    File,
    MSSQLServer,
    EventViewer,
    Email,
    OpenTelemetry,
    JSONLine
}
