// Replacement for the Serilog.Sinks.Email package, which the registry does not serve:
// only the members that GartaLin's Logger calls. Each batch is sent as one mail through MailKit.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Sinks.Email;

namespace Serilog.Sinks.Email
{
    public class EmailSinkOptions
    {
        public string From { get; set; }
        public List<string> To { get; set; } = new List<string>();
        public string Host { get; set; }
        public int Port { get; set; } = 25;
        public ICredentialsByHost Credentials { get; set; }
        public SecureSocketOptions ConnectionSecurity { get; set; } = SecureSocketOptions.Auto;
        public ITextFormatter Subject { get; set; }
        public ITextFormatter Body { get; set; }
    }

    public class EmailSink : IBatchedLogEventSink
    {
        private readonly EmailSinkOptions _options;

        public EmailSink(EmailSinkOptions options)
        {
            _options = options;
        }

        public async Task EmitBatchAsync(IReadOnlyCollection<LogEvent> batch)
        {
            var subject = new StringWriter();
            _options.Subject.Format(batch.First(), subject);
            var body = new StringWriter();
            foreach (var logEvent in batch)
                _options.Body.Format(logEvent, body);

            var message = new MimeMessage();
            message.From.Add(MailboxAddress.Parse(_options.From));
            foreach (var to in _options.To)
                message.To.Add(MailboxAddress.Parse(to));
            message.Subject = subject.ToString();
            // The body is always sent as plain text and these options have no HTML switch, unlike
            // the package, whose options can mark the body as HTML.
            message.Body = new TextPart("plain") { Text = body.ToString() };

            using var client = new SmtpClient();
            await client.ConnectAsync(_options.Host, _options.Port, _options.ConnectionSecurity);
            if (_options.Credentials != null && client.Capabilities.HasFlag(SmtpCapabilities.Authentication))
                await client.AuthenticateAsync(_options.Credentials.GetCredential(_options.Host, _options.Port, "smtp"));
            await client.SendAsync(message);
            await client.DisconnectAsync(true);
        }

        public Task OnEmptyBatchAsync() => Task.CompletedTask;
    }
}

namespace Serilog
{
    public static class EmailLoggerConfigurationExtensions
    {
        public static LoggerConfiguration Email(this LoggerSinkConfiguration loggerSinkConfiguration,
            EmailSinkOptions options,
            BatchingOptions batchingOptions = null,
            LogEventLevel restrictedToMinimumLevel = LevelAlias.Minimum)
        {
            return loggerSinkConfiguration.Sink(new EmailSink(options), batchingOptions ?? new BatchingOptions(),
                restrictedToMinimumLevel);
        }
    }
}
