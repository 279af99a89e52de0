using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace GartaLin
{
    /// <summary>
    /// Class to represent a File sink configuration
    /// </summary>
    public class FileSink : Sink
    {
        /// <summary>
        /// Sink type
        /// </summary>
        public override TortaDor.SinkType Type { get; }
        /// <summary>
        /// File directory
        /// </summary>
        [JsonProperty(PropertyName = "directory")]
        public string Directory { get; set; }
        /// <summary>
        /// File name
        /// </summary>
        [JsonProperty(PropertyName = "fileName")]
        public string FileName { get; set; }
        /// <summary>
        /// File extension
        /// </summary>
        [JsonProperty(PropertyName = "fileExtension")]
        public string FileExtension { get; set; }
        /// <summary>
        /// Rolling interval
        /// </summary>
        [JsonProperty(PropertyName = "rollingInterval")]
        public RollingInterval RollingInterval { get; set; }
        /// <summary>
        /// Field to set how many files to retain
        /// </summary>
        [JsonProperty(PropertyName = "retainedFileCountLimit")]
        public int RetainedFileCountLimit { get; set; }
        /// <summary>
        /// Set if the file should use a different file base on file size
        /// </summary>
        [JsonProperty(PropertyName = "rollOnFileSizeLimit")]
        public bool RollOnFileSizeLimit { get; set; }
        /// <summary>
        /// File size to use when RollOnFileSizeLimit is true
        /// </summary>
        [JsonProperty(PropertyName = "fileSizeLimitBytes")]
        public long FileSizeLimitBytes { get; set; }
        /// <summary>
        /// Use GZip compression
        /// </summary>
        [JsonProperty(PropertyName = "useGZipCompression")]
        public bool UseGZipCompression { get; set; }
        /// <summary>
        /// AllowRequestLog
        /// </summary>
        [JsonProperty(PropertyName = "allowRequestLog")]
        public bool AllowRequestLog { get; set; }
        /// <summary>
        /// Separate logging class names
        /// </summary>
        [JsonProperty(PropertyName = "separateLoggingClasses")]
        public HashSet<string> SeparateLoggingClassNames { get; set; }
        /// <summary>
        /// Translation of rolling interval into a useable object without the need to make changes to the Serilog implementation
        /// </summary>
        internal Serilog.RollingInterval RollInterval
        {
            get
            {
                // This maps the local RollingInterval onto Serilog's enum. A value with no case,
                // such as an undefined integer cast to the enum, throws
                // ArgumentOutOfRangeException.
                switch (this.RollingInterval)
                {
                    case RollingInterval.Infinite: return Serilog.RollingInterval.Infinite;
                    case RollingInterval.Year: return Serilog.RollingInterval.Year;
                    case RollingInterval.Month: return Serilog.RollingInterval.Month;
                    case RollingInterval.Day: return Serilog.RollingInterval.Day;
                    case RollingInterval.Hour: return Serilog.RollingInterval.Hour;
                    case RollingInterval.Minute: return Serilog.RollingInterval.Minute;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        /// <summary>
        /// Default constructor
        /// </summary>
        public FileSink() : base()
        {
            // The defaults are daily rolling with five files kept, directory "Logs/", name "Log"
            // and extension "log".
            RollingInterval = RollingInterval.Day;
            RetainedFileCountLimit = 5;
            Directory = "Logs/";
            FileName = "Log";
            // Type is get-only, so the constructor is the only place it can be assigned.
            Type = TortaDor.SinkType.File;
            FileExtension = "log";
            RollOnFileSizeLimit = false;
            FileSizeLimitBytes = 1000000000; //1GB
            AllowRequestLog = true;
            // The set starts empty rather than null, so the constructors never leave it null.
            SeparateLoggingClassNames = new HashSet<string>();
        }
        /// <summary>
        /// Overloaded constructor
        /// <param name="allowRequestLog"></param>
        /// </summary>
        public FileSink(bool allowRequestLog) : base()
        {
            // These match the parameterless constructor's defaults except for AllowRequestLog.
            // Change both constructors together when a default changes.
            RollingInterval = RollingInterval.Day;
            RetainedFileCountLimit = 5;
            Directory = "Logs/";
            FileName = "Log";
            Type = TortaDor.SinkType.File;
            FileExtension = "log";
            RollOnFileSizeLimit = false;
            FileSizeLimitBytes = 1000000000; //1GB
            AllowRequestLog = allowRequestLog;
            SeparateLoggingClassNames = new HashSet<string>();
        }
    }
}
