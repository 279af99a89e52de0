/*
 * Exercises the Logger itself. It covers building it from code, a JSON string or a JSON file, the
 * errors its constructors and calls throw, and how console and JSON-line sinks render events. It
 * also checks how sink failures come back through the error callback and LastError. Most tests run
 * the logger inside CaptureConsole and split the captured text into one line per event per
 * console-writing sink. Each test disposes the logger before asserting on output.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Serilog.Sinks.OpenTelemetry;
using Xunit;

namespace GartaLin.Tests
{
    public class LoggerTests
    {
        /// <summary>
        /// Empty entries are dropped, so a trailing newline gives no empty last line.
        /// </summary>
        private static string[] Lines(string output) => output.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);

        [Fact]
        public void LoggerIsBuiltFromCodeFromAJsonStringAndFromAJsonFile()
        {
            // $type is the Newtonsoft.Json type-name key naming the sink class and assembly. The
            // string and the file path load this same configuration.
            const string json = "{\"sinks\":[{\"$type\":\"GartaLin.JSONLineSink, GartaLin\",\"minimumLogLevel\":\"Information\"}]}";
            var path = Path.Combine(TestHelpers.TempDirectory(), "config.json");
            File.WriteAllText(path, json);

            var output = TestHelpers.CaptureConsole(() =>
            {
                // Select calls each factory lazily inside the capture, so every logger writes to
                // the captured console in array order.
                foreach (var logger in new Func<Logger>[]
                         {
                             () => new Logger("CodeApp", "1.0", TestHelpers.Configuration(new JSONLineSink { MinimumLogLevel = LogLevel.Information }), "", null),
                             () => new Logger(new Dictionary<string, string> { ["AppName"] = "StringApp", ["Version"] = "1.0" }, json),
                             () => new Logger("FileApp", "1.0", path)
                         }.Select(create => create()))
                {
                    // Debug is below Information in all three configurations, so each logger adds
                    // exactly one line.
                    logger.Debug("below the minimum");
                    logger.Information("built");
                    logger.Dispose();
                }
            });

            // The appname of each line shows which construction path produced it. The AppName
            // dictionary key and the constructor argument both end up there.
            Assert.Equal(new[] { "CodeApp", "StringApp", "FileApp" }, Lines(output).Select(l => (string)JObject.Parse(l)["appname"]));
        }

        [Fact]
        public void ConfigurationErrorsThrow()
        {
            // Malformed JSON must throw ArgumentException, a missing file FileLoadException, and
            // an empty app name ArgumentException.
            Assert.Throws<ArgumentException>(() => new Logger(new Dictionary<string, string>(), "{\"sinks\": [ not json"));
            Assert.Throws<FileLoadException>(() => new Logger("App", "1.0", Path.Combine(TestHelpers.TempDirectory(), "missing.json")));
            Assert.Throws<ArgumentException>(() => new Logger("", "1.0", new SinksConfiguration(), "", null));
        }

        [Fact]
        public void ConsoleSinkWritesOneLinePerEventWithTheCommonPropertiesAtItsMinimumLevel()
        {
            var output = TestHelpers.CaptureConsole(() =>
            {
                // Tenant is no fixed key, yet the expected line ends with "Tenant: acme". Extra
                // dictionary entries are therefore appended as common properties.
                var logger = new Logger(new Dictionary<string, string> { ["AppName"] = "ConsoleApp", ["Tenant"] = "acme" },
                    TestHelpers.Configuration(new ConsoleSink { MinimumLogLevel = LogLevel.Information }));
                logger.Debug("below the minimum");
                logger.Log(new LogData { Level = LogLevel.Information, Message = "Order placed", Operation = "Orders", EventData = "id=42" });
                // Neither the request nor the Email call may reach the console; Assert.Single
                // below allows only the Log line.
                logger.HttpRequest(new RequestData { Request = "request", Method = "Get" });
                logger.Email(new LogData { Level = LogLevel.Error, Message = "mail only" });
                logger.Dispose();
            });

            var line = Assert.Single(Lines(output));
            // The bracket holds the time, the three-letter level and the Operation; event data and
            // the extra property follow the message.
            Assert.Matches(@"^\[\d\d:\d\d:\d\d INF Orders\] Order placed, Event data: id=42, Tenant: acme$", line);
        }

        [Fact]
        public void JsonLineSinkWritesEachEventAsAJsonObjectOnItsOwnLine()
        {
            var output = TestHelpers.CaptureConsole(() =>
            {
                var logger = new Logger("JsonApp", "3.1", TestHelpers.Configuration(new JSONLineSink()), "host-1", null);
                // A quote in the message and a backslash in source would break a JSON line unless
                // escaped. Parsing each line with JObject shows they round-trip unchanged.
                logger.Log(new LogDataExtended
                {
                    Level = LogLevel.Warning, Message = "signed in as \"alice\"",
                    ExtendetProperties = { ["source"] = "C:\\web", ["user"] = "alice" }
                });
                logger.Information("next event");
                logger.Dispose();
            });

            var events = Lines(output).Select(JObject.Parse).ToList();
            Assert.Equal(2, events.Count);
            var first = events[0];
            Assert.Equal(new[] { "Warning", "signed in as \"alice\"", "JsonApp", "3.1", "host-1", "C:\\web", "alice" },
                new[] { "level", "message", "appname", "version", "host", "source", "user" }.Select(k => (string)first[k]));
            Assert.Equal(nameof(JsonLineSinkWritesEachEventAsAJsonObjectOnItsOwnLine), (string)first["CallerMemberName"]);
            Assert.EndsWith("LoggerTests.cs", (string)first["CallerFilePath"]);
            // The second event has no user property, yet its line holds an empty string for it.
            Assert.Equal("", (string)events[1]["user"]);
        }

        [Fact]
        public void LogCallsCarryTheirLevelMessageEventDataAndCaller()
        {
            var output = TestHelpers.CaptureConsole(() =>
            {
                // Both sinks write to the console, so captured lines alternate: even indexes come
                // from ConsoleSink, odd ones from JSONLineSink.
                var logger = new Logger("CallsApp", "1.0", TestHelpers.Configuration(new ConsoleSink(), new JSONLineSink()), "", null);
                // Neither sink sets MinimumLogLevel, yet Verbose and Debug appear among the ten
                // expected lines.
                logger.Verbose("v");
                logger.Debug("d");
                logger.Information("i", new { Id = 1 });
                logger.Warning("w");
                logger.Error("e", "payload");
                logger.Error("e2", new InvalidOperationException("boom"));
                logger.Error(new InvalidOperationException("alone"));
                logger.Fatal("f");
                logger.Log(new LogData { Level = LogLevel.Warning, Message = "ld", Operation = "Op", EventData = "x" });
                logger.Log(new LogDataExtended { Level = LogLevel.Error, Message = "" });
                logger.Dispose();
            });

            var lines = Lines(output);
            // Substring(10) drops "[" plus the eight-character HH:mm:ss plus a space (1 + 8 + 1 =
            // 10), leaving level, operation and the rest.
            var console = lines.Where((_, i) => i % 2 == 0).Select(l => l.Substring(10)).ToArray();
            // An exception alone gets the message "An exception occurred." and becomes the event
            // data. An empty Log message becomes "An error occurred."
            Assert.Equal(new[]
            {
                "VRB ] v, Event data: ", "DBG ] d, Event data: ", "INF ] i, Event data: { Id = 1 }", "WRN ] w, Event data: ",
                "ERR ] e, Event data: payload", "ERR ] e2, Event data: System.InvalidOperationException: boom",
                "ERR ] An exception occurred., Event data: System.InvalidOperationException: alone",
                "FTL ] f, Event data: ", "WRN Op] ld, Event data: x", "ERR ] An error occurred., Event data: "
            }, console);

            var callers = lines.Where((_, i) => i % 2 == 1).Select(JObject.Parse).ToList();
            Assert.All(callers, c => Assert.Equal(nameof(LogCallsCarryTheirLevelMessageEventDataAndCaller), (string)c["CallerMemberName"]));
            Assert.All(callers, c => Assert.EndsWith("LoggerTests.cs", (string)c["CallerFilePath"]));
            // The ten calls sit on consecutive source lines, so their line numbers must be a run
            // of ten. Adding or removing a line between those calls breaks this assertion.
            var lineNumbers = callers.Select(c => int.Parse((string)c["CallerLineNumber"])).ToList();
            Assert.Equal(Enumerable.Range(lineNumbers[0], 10), lineNumbers);
        }

        [Fact]
        public void InvalidArgumentsThrowArgumentException()
        {
            // An empty SinksConfiguration is enough to check argument validation.
            var logger = new Logger("App", "1.0", new SinksConfiguration(), "", null);
            Assert.Throws<ArgumentException>(() => logger.HttpRequest(null));
            Assert.Throws<ArgumentException>(() => logger.Email(null));
            logger.Dispose();
            // The empty user name is expected to be rejected.
            Assert.Throws<ArgumentException>(() => new EmailConfiguration("from@example.test", "to@example.test", "smtp", "", "secret", 25, 1));
            Assert.Throws<ArgumentException>(() => new EmailSink(null));
        }

        [Fact]
        public void SinkThatFailsWhileConfiguredIsReportedThroughOnInternalErrorAndLastError()
        {
            // Each sink must fail while the logger is built: MSSqlSink without a connection
            // string, and OpenTelemetrySink with an endpoint that is not a URI.
            foreach (var sink in new Sink[] { new MSSqlSink(), new OpenTelemetrySink { EndPoint = "not a uri" } })
            {
                var errors = new List<string>();
                // Exactly one error must reach the callback, and it must equal LastError.
                var logger = new Logger("App", "1.0", TestHelpers.Configuration(sink), "", errors.Add);
                Assert.NotEmpty(logger.LastError);
                Assert.Equal(logger.LastError, Assert.Single(errors));
                logger.Dispose();
            }
        }

        [Fact]
        public void SinkThatFailsWhileWritingIsReportedThroughOnInternalError()
        {
            var errors = new ConcurrentQueue<string>();
            // FreePort gives a port that was just closed, so nothing listens there and the export
            // fails.
            var unreachable = new OpenTelemetrySink { EndPoint = $"http://127.0.0.1:{TestHelpers.FreePort()}/v1/logs", Protocol = OtlpProtocol.HttpProtobuf };
            var logger = new Logger("App", "1.0", TestHelpers.Configuration(unreachable), "", errors.Enqueue);
            logger.Information("lost");
            logger.Dispose();

            // A failure while writing reaches the callback but leaves LastError empty.
            Assert.NotEmpty(errors);
            Assert.Empty(logger.LastError);
        }
    }
}
