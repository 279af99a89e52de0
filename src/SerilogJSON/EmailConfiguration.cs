using Newtonsoft.Json;
using System;

namespace GartaLin
{
    /// <summary>
    /// Class to represent an Email sink configuration
    /// </summary>
    public class EmailConfiguration
    {
        /// <summary>
        /// Sender email
        /// </summary>
        [JsonProperty(PropertyName = "sender")]
        public string Sender { get; set; }
        /// <summary>
        /// Receiver email
        /// </summary>
        [JsonProperty(PropertyName = "receiver")]
        public string Receiver { get; set; }
        /// <summary>
        /// Mail server
        /// </summary>
        [JsonProperty(PropertyName = "mailServer")]
        public string MailServer { get; set; }
        /// <summary>
        /// Port
        /// </summary>
        [JsonProperty(PropertyName = "port")]
        public int Port { get; set; }
        /// <summary>
        /// User name
        /// </summary>
        [JsonProperty(PropertyName = "userName")]
        public string UserName { get; set; }
        /// <summary>
        /// Password
        /// </summary>
        [JsonProperty(PropertyName = "password")]
        public string Password { get; set; }
        /// <summary>
        /// Check period seconds
        /// </summary>
        [JsonProperty(PropertyName = "checkPeriodSeconds")]
        public int CheckPeriodSeconds { get; set; }
        /// <summary>
        /// EnableSSL
        /// </summary>
        [JsonProperty(PropertyName = "enableSSL")]
        public bool EnableSSL { get; set; }
        /// <summary>
        /// Default constructor
        /// </summary>
        public EmailConfiguration() : base()
        {
            // Nothing is validated on this path, so sender, receiver, server and credentials may
            // stay null until ValidateConfiguration is called.
            CheckPeriodSeconds = 15;
            EnableSSL = true;
        }
        /// <summary>
        /// Overloaded constructor
        /// <param name="sender"></param>
        /// <param name="receiver"></param>
        /// <param name="mailServer"></param>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        /// <param name="port"></param>
        /// <param name="checkPeriodSeconds"></param>
        /// </summary>
        public EmailConfiguration(string sender, string receiver, string mailServer, string userName, string password, int port = 587, int checkPeriodSeconds = 15) : base()
        {
            Sender = sender;
            Receiver = receiver;
            MailServer = mailServer;
            Port = port;
            UserName = userName;
            Password = password;
            CheckPeriodSeconds = checkPeriodSeconds;
            // Validation runs before EnableSSL is set, so invalid strings throw before SSL is
            // touched. Values passed for port and checkPeriodSeconds are stored without checks.
            ValidateConfiguration();
            // This overload always turns SSL on. Only the overload that takes enableSSL can turn
            // it off.
            EnableSSL = true;
        }
        /// <summary>
        /// Overloaded constructor
        /// <param name="sender"></param>
        /// <param name="receiver"></param>
        /// <param name="mailServer"></param>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        /// <param name="port"></param>
        /// <param name="checkPeriodSeconds"></param>
        /// <param name="enableSSL"></param>
        /// </summary>
        public EmailConfiguration(string sender, string receiver, string mailServer, string userName, string password, int port = 587, int checkPeriodSeconds = 15, bool enableSSL = true) : base()
        {
            Sender = sender;
            Receiver = receiver;
            MailServer = mailServer;
            Port = port;
            UserName = userName;
            Password = password;
            CheckPeriodSeconds = checkPeriodSeconds;
            // Unlike the shorter overload, SSL here follows the caller's flag, which defaults to
            // true.
            ValidateConfiguration();
            EnableSSL = enableSSL;
        }
        /// <summary>
        /// Method to validate configuration parameters
        /// </summary>
        public void ValidateConfiguration()
        {
            //validate sender, receiver, mail server, user name and password
            if (!string.IsNullOrEmpty(Utils.ValidateStringParams(new Tuple<string, string>[] { new Tuple<string, string>("sender", Sender), new Tuple<string, string>("receiver", Receiver), new Tuple<string, string>("mailServer", MailServer), new Tuple<string, string>("userName", UserName), new Tuple<string, string>("password", Password) })))
            {
                // This throws when Utils.ValidateStringParams returns any non-empty text for the
                // five string fields. Port, check period and the SSL flag are never checked.
                throw new ArgumentException("Invalid argument value. Parameter name: attr");
            }
        }
    }
}
