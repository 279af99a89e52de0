namespace GartaLin
{
    /// <summary>
    /// Class to represent the log structure
    /// </summary>
    public class LogData
    {
        /// <summary>
        /// Message
        /// </summary>
        public string Message { get; set; } = "";
        /// <summary>
        /// Level
        /// </summary>
        public LogLevel Level { get; set; }
        /// <summary>
        /// Company Id
        /// </summary>
        public int CompanyId { get; set; }
        /// <summary>
        /// User Id
        /// </summary>
        public int UserId { get; set; }
        /// <summary>
        /// Operation
        /// </summary>
        public string Operation { get; set; }
        /// <summary>
        /// Event data
        /// </summary>
        public object EventData { get; set; } = "";
        /// <summary>
        /// Default construtor
        /// </summary>
        public LogData()
        {
            // Both ids start at -1 instead of int's default 0 when no company or user is assigned.
            CompanyId = -1;
            UserId = -1;
        }
    }
}
