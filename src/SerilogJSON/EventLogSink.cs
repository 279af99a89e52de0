using Newtonsoft.Json;
using System;
using System.Security;
using System.Security.Authentication;
using System.Security.Principal;

namespace GartaLin
{
    /// <summary>
    /// Class to represent an EventViewer/EventLog sink configuration
    /// </summary>
    public class EventLogSink : Sink
    {
        /// <summary>
        /// Sink type
        /// </summary>
        public override TortaDor.SinkType Type { get; }
        /// <summary>
        /// Log name
        /// </summary>
        [JsonProperty(PropertyName = "logName")]
        public string LogName { get; set; }
        /// <summary>
        /// Source name
        /// </summary>
        [JsonProperty(PropertyName = "sourceName")]
        public string SourceName { get; set; }
        /// <summary>
        /// Creates an instance of the EventViewer/EventLog sink class with the Application LogName
        /// </summary>
        /// <param name="sourceName">Source name</param>
        /// <exception cref="ArgumentException"></exception>
        public EventLogSink(string sourceName) : base()
        {
            Type = TortaDor.SinkType.EventViewer;

            if (string.IsNullOrEmpty(sourceName))
            {
                throw new ArgumentException("Invalid argument value. Parameter name: sourceName");
            }

            // A call with only a source name binds to this overload, not the one with a default
            // logName, so the log is always "Application" here.
            CheckPermission(sourceName, false);
            SourceName = sourceName;
            LogName = "Application";
        }
        /// <summary>
        /// Creates an instance of the EventViewer/EventLog sink class
        /// </summary>
        public EventLogSink() : base()
        {
            // This path sets no names and runs no permission check, so LogName and SourceName stay
            // null.
            Type = TortaDor.SinkType.EventViewer;
        }
        /// <summary>
        /// Creates an instance of the EventViewer/EventLog sink class
        /// </summary>
        /// <param name="sourceName">Source name</param>
        /// <param name="logName">Log name</param>
        /// <exception cref="ArgumentException"></exception>
        public EventLogSink(string sourceName, string logName = "Application") : base()
        {
            Type = TortaDor.SinkType.EventViewer;

            if (string.IsNullOrEmpty(sourceName))
            {
                throw new ArgumentException("Invalid argument value. Parameter name: sourceName");
            }

            if (string.IsNullOrEmpty(logName))
            {
                throw new ArgumentException("Invalid argument value. Parameter name: logName");
            }

            // The log name is checked before the source name, so a non-administrator with a custom
            // log gets the EventLog message, not the source message.
            CheckPermission(logName, true);
            LogName = logName;
            CheckPermission(sourceName, false);
            SourceName = sourceName;
        }
        /// <summary>
        /// Check if the current user needs administrative permission
        /// </summary>
        /// <param name="logName">Log name</param>
        /// <param name="log">If it is false we are checking the source name</param>
        /// <exception cref="InvalidCredentialException"></exception>
        private void CheckPermission(string logName, bool log = true)
        {
            bool hasAdministrativeRight;
            // Only the exact, case-sensitive string "Application" skips the role check. Any other
            // value, including every source name other than "Application", requires the
            // Administrator role.
            if (logName != "Application")
            {
                // The identity is disposed right after the role lookup; only the boolean result is
                // kept.
                using (WindowsIdentity id = WindowsIdentity.GetCurrent())
                {
                    WindowsPrincipal p = new WindowsPrincipal(id);
                    hasAdministrativeRight =
                              p.IsInRole(WindowsBuiltInRole.Administrator);
                }

                if (!hasAdministrativeRight)
                {
                    // The log flag only changes the wording; false gives "You need administrative
                    // rights to create an EventLog source."
                    throw new InvalidCredentialException("You need administrative rights to create an EventLog" + (log ? "" : " source") + ".");
                }
            }
        }
    }
}
