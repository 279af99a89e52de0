// Stand-in for an OpenTelemetry collector, which cannot run here, for the OpenTelemetry sink's test and example.
// Usage: Otlp <port>
// It listens on 127.0.0.1:<port> for OTLP over HTTP: each POST /v1/logs carries a protobuf
// ExportLogsServiceRequest, whose log records (time, severity text, body, attributes) it decodes with
// Google.Protobuf's reader and prints one line each; it answers 200 with an empty ExportLogsServiceResponse.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using Google.Protobuf;

namespace Otlp
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{args[0]}/");
            listener.Start();
            Console.WriteLine($"OTLP stand-in on http://127.0.0.1:{args[0]}/v1/logs");
            while (true)
            {
                var context = listener.GetContext();
                var request = context.Request;
                if (request.HttpMethod != "POST" || request.Url.AbsolutePath != "/v1/logs")
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                    continue;
                }

                var body = new MemoryStream();
                request.InputStream.CopyTo(body);
                // The body is decoded as protobuf whatever its Content-Type or Content-Encoding,
                // whereas an OpenTelemetry collector also accepts OTLP as JSON and as
                // gzip-compressed bodies.
                foreach (var resourceLogs in Fields(ByteString.CopyFrom(body.ToArray()), 1))
                foreach (var scopeLogs in Fields(resourceLogs, 2))
                foreach (var logRecord in Fields(scopeLogs, 2))
                    Console.WriteLine(Render(logRecord));

                // Every POST to /v1/logs that decodes gets 200, so no record is ever reported as
                // rejected, while a collector can answer with a partial success or an error
                // status.
                context.Response.StatusCode = 200;
                context.Response.ContentType = "application/x-protobuf";
                context.Response.Close();
            }
        }

        // A log record: time_unix_nano = 1, severity_text = 3, body = 5, attributes = 6
        private static string Render(ByteString logRecord)
        {
            var fields = Read(logRecord).ToList();
            var nanoseconds = fields.Where(f => f.Field == 1).Select(f => (ulong)f.Value).FirstOrDefault();
            var time = DateTime.UnixEpoch.AddTicks((long)(nanoseconds / 100));
            var severity = fields.Where(f => f.Field == 3).Select(f => ((ByteString)f.Value).ToStringUtf8()).FirstOrDefault();
            var text = fields.Where(f => f.Field == 5).Select(f => Value((ByteString)f.Value)).FirstOrDefault();
            var attributes = Fields(logRecord, 6).Select(KeyValue);
            return $"{time:yyyy-MM-ddTHH:mm:ss.fffZ} [{severity}] {text} {{{string.Join(", ", attributes)}}}";
        }

        // A KeyValue: key = 1, value = 2
        private static string KeyValue(ByteString keyValue)
        {
            var fields = Read(keyValue).ToList();
            var key = fields.Where(f => f.Field == 1).Select(f => ((ByteString)f.Value).ToStringUtf8()).FirstOrDefault();
            var value = fields.Where(f => f.Field == 2).Select(f => Value((ByteString)f.Value)).FirstOrDefault();
            return $"{key}={value}";
        }

        // An AnyValue: string = 1, bool = 2, int = 3, double = 4, array = 5, kvlist = 6, bytes = 7
        private static string Value(ByteString anyValue)
        {
            foreach (var (field, value) in Read(anyValue))
            {
                switch (field)
                {
                    case 1: return ((ByteString)value).ToStringUtf8();
                    case 2: return ((ulong)value != 0).ToString();
                    case 3: return ((long)(ulong)value).ToString(CultureInfo.InvariantCulture);
                    case 4: return BitConverter.UInt64BitsToDouble((ulong)value).ToString(CultureInfo.InvariantCulture);
                    case 5: return "[" + string.Join(", ", Fields((ByteString)value, 1).Select(Value)) + "]";
                    case 6: return "{" + string.Join(", ", Fields((ByteString)value, 1).Select(KeyValue)) + "}";
                    case 7: return ((ByteString)value).ToBase64();
                }
            }

            return "";
        }

        private static IEnumerable<ByteString> Fields(ByteString message, int field)
        {
            return Read(message).Where(f => f.Field == field).Select(f => (ByteString)f.Value);
        }

        private static IEnumerable<(int Field, object Value)> Read(ByteString message)
        {
            var input = message.CreateCodedInput();
            var fields = new List<(int, object)>();
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                var field = WireFormat.GetTagFieldNumber(tag);
                switch (WireFormat.GetTagWireType(tag))
                {
                    case WireFormat.WireType.Varint:
                        fields.Add((field, input.ReadUInt64()));
                        break;
                    case WireFormat.WireType.Fixed64:
                        fields.Add((field, input.ReadFixed64()));
                        break;
                    case WireFormat.WireType.LengthDelimited:
                        fields.Add((field, input.ReadBytes()));
                        break;
                    default:
                        input.SkipLastField();
                        break;
                }
            }

            return fields;
        }
    }
}
