using Newtonsoft.Json;
using System;

namespace GartaLin
{
    /// <summary>
    /// Class to represent an Email sink configuration
    /// </summary>
    public class EmailSink : Sink
    {
        /// <summary>
        /// Sink type
        /// </summary>
        public override TortaDor.SinkType Type { get; }
        /// <summary>
        /// Email configuration
        /// </summary>
        [JsonProperty(PropertyName = "configuration")]
        public EmailConfiguration Configuration { get; set; }
        /// <summary>
        /// Creates an instance of the Email sink class
        /// </summary>
        /// <param name="configuration">An instance of the Email configuration class</param>
        public EmailSink(EmailConfiguration configuration) : base()
        {
            // A null configuration throws ArgumentException, not ArgumentNullException.
            if(configuration == null)
            {
                throw new ArgumentException("Invalid argument value. Parameter name: configuration");
            }

            // This validates again because an instance built with the parameterless constructor,
            // or changed after construction, has not been checked yet.
            configuration.ValidateConfiguration();
            Configuration = configuration;
            Type = TortaDor.SinkType.Email;
        }
    }
}
