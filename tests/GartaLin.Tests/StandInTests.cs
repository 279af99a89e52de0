/*
 * Runs each network sink against a real receiver on a free loopback port and checks what arrived.
 * SqlServer.dll serves MSSqlSink, Otlp.dll serves OpenTelemetrySink, and a netDumbster SMTP server
 * serves EmailSink. The helper programs start through TestHelpers.Start, which waits for their
 * first output line, and stop through StopAndRead, which returns what they printed. The last test
 * runs a separate example program from a copied folder. It checks that GartaLin supplies that
 * program's dependencies from inside its own assembly.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using netDumbster.smtp;
using Newtonsoft.Json.Linq;
using Serilog.Sinks.OpenTelemetry;
using Xunit;

namespace GartaLin.Tests
{
    public class StandInTests
    {
        /// <summary>
        /// Version is fixed at 2.0; it shows up in the asserted table row and the mail subject.
        /// </summary>
        private static Logger Logger(string appName, string host, Sink sink)
        {
            return new Logger(appName, "2.0", TestHelpers.Configuration(sink), host, null);
        }

        [Fact]
        public void MSSqlSinkWritesAppLogsAndRequestLogsToTheirTables()
        {
            var folder = TestHelpers.TempDirectory();
            var port = TestHelpers.FreePort();
            // The helper gets the port, the folder where it writes each table as
            // log_<table>.jsonl, and the table script.
            var server = TestHelpers.Start("SqlServer.dll", $"{port} \"{folder}\" MSSqlTables.sql");
            try
            {
                var connectionString = $"Server=127.0.0.1,{port};Database=Logs;User Id=sa;Password=stand-in;Encrypt=false";
                var logger = Logger("SqlApp", "db-host", new MSSqlSink(connectionString));
                logger.Log(new LogData { Level = LogLevel.Information, Message = "stored", Operation = "Save", CompanyId = 4, UserId = 9, EventData = "id=1" });
                logger.HttpRequest(new RequestData
                {
                    Request = "GET /orders", Response = "[]", Method = "Orders", HttpMethod = HttpMethod.GET,
                    HttpStatusCode = HttpStatusCode.OK, Duration = 15, TimeStamp = new DateTime(2026, 1, 2, 3, 4, 5)
                });
                logger.Dispose();

                // This sink is built with false, so its HttpRequest call must add no request row.
                // Its Information event must still land in AppLogs.
                logger = Logger("SqlApp", "db-host", new MSSqlSink(connectionString, false));
                logger.Information("without requests");
                logger.HttpRequest(new RequestData { Request = "not stored" });
                logger.Dispose();
            }
            finally
            {
                // Stopping in finally keeps the helper from outliving a failed step.
                TestHelpers.StopAndRead(server);
            }

            var appLogs = File.ReadAllLines(Path.Combine(folder, "log_AppLogs.jsonl")).Select(JObject.Parse).ToList();
            Assert.Equal(new[] { "stored", "without requests" }, appLogs.Select(row => (string)row["Message"]));
            var app = appLogs[0];
            // JSON integers come back as Int64, hence 1L, 4L and 9L.
            Assert.Equal(new object[] { 1L, "Information", "SqlApp", "2.0", "db-host", 4L, 9L, "Save", "id=1" },
                new[] { "ID", "Level", "AppName", "Version", "Host", "CompanyID", "UserID", "Operation", "EventData" }.Select(c => ((JValue)app[c]).Value));
            Assert.InRange((DateTime)app["TimeStamp"], DateTime.Now.AddMinutes(-5), DateTime.Now);

            var request = JObject.Parse(Assert.Single(File.ReadAllLines(Path.Combine(folder, "log_RequestLogs.jsonl"))));
            // The request row keeps the TimeStamp from RequestData and stores HttpMethod and
            // StatusCode as enum names.
            Assert.Equal(new object[] { new DateTime(2026, 1, 2, 3, 4, 5), "GET /orders", "[]", "Orders", "GET", "OK", 15L, "SqlApp" },
                new[] { "RequestTime", "Request", "Response", "Method", "HttpMethod", "StatusCode", "ElapsedTime", "AppName" }.Select(c => ((JValue)request[c]).Value));
        }

        [Fact]
        public void OpenTelemetrySinkSendsTheRecordsAtItsMinimumLevel()
        {
            var port = TestHelpers.FreePort();
            var collector = TestHelpers.Start("Otlp.dll", port.ToString());
            var logger = Logger("OtelApp", "", new OpenTelemetrySink
            {
                EndPoint = $"http://127.0.0.1:{port}/v1/logs", Protocol = OtlpProtocol.HttpProtobuf, MinimumLogLevel = LogLevel.Information
            });
            logger.Debug("below the minimum");
            logger.Information("order placed");
            logger.Error("payment failed");
            logger.Dispose();

            // The collector prints one line per record. Dispose ran before the kill, so all
            // records were exported by then.
            var records = TestHelpers.StopAndRead(collector).Split('\n', StringSplitOptions.RemoveEmptyEntries);
            // Debug is below the Information minimum, leaving two records in logging order.
            Assert.Equal(2, records.Length);
            Assert.Contains(" [Information] order placed {", records[0]);
            Assert.Contains(" [Error] payment failed {", records[1]);
            Assert.All(records, r => Assert.Contains("AppName=OtelApp", r));
        }

        [Fact]
        public void EmailSinkAndEmailCallDeliverMail()
        {
            var port = TestHelpers.FreePort();
            using var server = SimpleSmtpServer.Start(port);
            // Recipients come as one semicolon-separated string and must arrive as two separate To
            // addresses.
            var configuration = new EmailConfiguration("logger@example.test", "ops@example.test;dev@example.test", "127.0.0.1", "user", "secret", port, 1);
            var logger = Logger("MailApp", "mail-host", new EmailSink(configuration) { MinimumLogLevel = LogLevel.Error });
            logger.Warning("below the minimum");
            logger.Error("disk failing", "sda1");
            // This call must produce exactly one mail with its operation, message and event data,
            // as Assert.Single below checks.
            logger.Email(new LogData { Level = LogLevel.Error, Message = "please check", Operation = "Monitor", EventData = "free=1%" });
            logger.Dispose();

            var mails = server.ReceivedEmail;
            Assert.NotEmpty(mails);
            Assert.All(mails, mail =>
            {
                Assert.Equal("logger@example.test", mail.FromAddress.Address);
                Assert.Equal(new[] { "ops@example.test", "dev@example.test" }, mail.ToAddresses.Select(a => a.Address));
                // The subject is built from host, app name, an empty ModulID, version and level.
                Assert.Equal("[mail-host - MailApp/ModulID:, v2.0] Error", mail.Headers["Subject"]);
            });
            var bodies = mails.Select(mail => mail.MessageParts[0].BodyData).ToList();
            Assert.Contains(bodies, body => body.Contains("disk failing") && body.Contains("sda1"));
            Assert.Single(bodies, body => body.Contains(" Monitor] ") && body.Contains("please check") && body.Contains("free=1%"));
            Assert.DoesNotContain(bodies, body => body.Contains("below the minimum"));
        }

        [Fact]
        public void GartaLinServesItsDependenciesFromEmbeddedResources()
        {
            var dir = TestHelpers.TempDirectory();
            // Only these four files are copied, so any other assembly the example needs must come
            // from inside GartaLin.dll.
            foreach (var file in new[] { "example.dll", "example.runtimeconfig.json", "GartaLin.dll", "console.json" })
                File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(dir, file));

            var example = TestHelpers.Start(Path.Combine(dir, "example.dll"), "console.json", dir, waitForFirstLine: false);
            var output = example.StandardOutput.ReadToEnd();
            example.WaitForExit();

            Assert.Equal(0, example.ExitCode);
            Assert.Contains("INF ] Order placed", output);
            // Nothing beyond the four copied files may appear in the folder after the run.
            Assert.Equal(4, Directory.GetFiles(dir).Length);
        }
    }
}
