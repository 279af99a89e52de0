/*
 * Checks that file and event-log sinks write what the Logger is given. Each test builds a Logger
 * around its sinks, logs, disposes it, and reads back the output. Every test works in a fresh
 * temporary directory, so patterns like Log_Information_*.log match only that test's files.
 */
using System.IO;
using System.IO.Compression;
using System.Net;
using Xunit;

namespace GartaLin.Tests
{
    public class FileSinkTests
    {
        /// <summary>
        /// The Logger is built with app name FileApp, version 1.0, an empty host and no
        /// internal-error callback.
        /// </summary>
        private static Logger Logger(params Sink[] sinks)
        {
            return new Logger("FileApp", "1.0", TestHelpers.Configuration(sinks), "", null);
        }

        /// <summary>
        /// Exactly one file must match the pattern; a second match, such as a rolled file, fails
        /// the test.
        /// </summary>
        private static string ReadSingle(string directory, string pattern)
        {
            return File.ReadAllText(Assert.Single(Directory.GetFiles(directory, pattern)));
        }

        [Fact]
        public void FileSinkWritesAFilePerLevelPerNamedClassAndForRequests()
        {
            var dir = TestHelpers.TempDirectory();
            // The first sink gives events from this class their own files. The second, built with
            // false, must write no HttpRequest file.
            var logger = Logger(
                new FileSink { Directory = dir, FileName = "Log", SeparateLoggingClassNames = { nameof(FileSinkTests) } },
                new FileSink(false) { Directory = dir, FileName = "NoRequests" });
            // Caller member, file and line are passed explicitly, so the bracketed caller part is
            // predictable.
            logger.Information("from another class", null, "Run", "/src/Other.cs", 7);
            logger.Warning("from this class", "data");
            // This goes through Serilog's static Log, so the file sink must also receive events
            // not made through Logger.
            Serilog.Log.Information("through Serilog");
            logger.HttpRequest(new RequestData
            {
                Request = "ping", Response = "pong", Method = "Ping", HttpMethod = HttpMethod.POST,
                HttpStatusCode = HttpStatusCode.Created, Duration = 5
            });
            // The files are read only after Dispose, so their contents are complete.
            logger.Dispose();

            var information = ReadSingle(dir, "Log_Information_*.log");
            Assert.Contains("] from another class, Event data: , [Caller: Run | File: /src/Other.cs | Line number: 7]", information);
            Assert.Contains("] through Serilog, Event data: ", information);
            Assert.Contains("] from this class, Event data: data, [Caller: " + nameof(FileSinkWritesAFilePerLevelPerNamedClassAndForRequests),
                ReadSingle(dir, "Log_FileSinkTests_Warning_*.log"));
            // The warning came from the named class, so it must appear only in the class file and
            // not in the general Warning file.
            Assert.Empty(Directory.GetFiles(dir, "Log_Warning_*"));
            Assert.Contains("Method: Ping, StatusCode: Created, ElapsedTime: 5, Request: ping, Response: pong",
                ReadSingle(dir, "Log_HttpRequest_*.log"));
            Assert.Empty(Directory.GetFiles(dir, "NoRequests_HttpRequest_*"));
        }

        [Fact]
        public void GZipFileSinkWritesGzipFilesThatGunzipToTheLines()
        {
            var dir = TestHelpers.TempDirectory();
            var logger = Logger(new FileSink { Directory = dir, FileName = "Zip", UseGZipCompression = true });
            logger.Information("first line");
            logger.Information("second line");
            logger.Dispose();

            // The regex needs both lines, in order, in the one decompressed .gz file.
            using var gzip = new GZipStream(File.OpenRead(Assert.Single(Directory.GetFiles(dir, "Zip_Information_*.gz"))), CompressionMode.Decompress);
            Assert.Matches(@"first line.*\n.*second line", new StreamReader(gzip).ReadToEnd());
        }

        [Fact]
        public void EventViewerSinkWritesEntriesToTheEventLogStandIn()
        {
            // The sink is expected to append to EventLog/GartaLinTests.log. Deleting it first lets
            // Assert.Single see only this run's entry.
            var log = Path.Combine("EventLog", "GartaLinTests.log");
            if (File.Exists(log))
                File.Delete(log);
            var logger = Logger(new EventLogSink { SourceName = "GartaLin.Tests", LogName = "GartaLinTests", MinimumLogLevel = LogLevel.Warning });
            // Information is below the Warning minimum, so only the Error entry reaches the file.
            logger.Information("below the minimum");
            logger.Log(new LogData { Level = LogLevel.Error, Message = "disk full", Operation = "Monitor", EventData = "free=1%" });
            logger.Dispose();

            Assert.EndsWith(" Error GartaLin.Tests: [Monitor] disk full, Event data: free=1%", Assert.Single(File.ReadAllLines(log)));
        }
    }
}
