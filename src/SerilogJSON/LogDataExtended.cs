using System.Collections.Generic;

namespace GartaLin
{
    /// <summary>
    /// Class to represent the extended log structure
    /// </summary>
    public class LogDataExtended
    {
        /// <summary>
        /// Level
        /// </summary>
        public LogLevel Level { get; set; }
        /// <summary>
        /// Message
        /// </summary>
        public string Message { get; set; } = "";
        /// <summary>
        /// Template type
        /// </summary>
        public string TemplateType { get; set; } = "default";
        /// <summary>
        /// Extendet properties
        /// </summary>
        public Dictionary<string, string> ExtendetProperties { get; set; } = new();
    }
}
