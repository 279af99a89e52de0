/*
 * A sink description for OpenTelemetry export, holding an endpoint and an OTLP protocol, with its
 * type fixed to OpenTelemetry.
 */
using Newtonsoft.Json;
using Serilog.Sinks.OpenTelemetry;
using TortaDor;

namespace GartaLin;

public class OpenTelemetrySink : Sink
{
    public OpenTelemetrySink()
    {
        Type = SinkType.OpenTelemetry;
        MinimumLogLevel = LogLevel.Verbose;
    }

    public override SinkType Type { get; }

    [JsonProperty(PropertyName = "endpoint")]
    public string EndPoint { get; set; } = "";

    [JsonProperty(PropertyName = "protocol")]
    public OtlpProtocol Protocol { get; set; }
}
