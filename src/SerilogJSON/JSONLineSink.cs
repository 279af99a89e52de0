using Newtonsoft.Json;

namespace GartaLin
{
    /// <summary>
    /// Class to represent a JSONLine sink configuration
    /// </summary>
    public class JSONLineSink : Sink
    {
        /// <summary>
        /// Sink type
        /// </summary>
        public override TortaDor.SinkType Type { get; }

        /// <summary>
        /// Default constructor
        /// </summary>
        public JSONLineSink() : base()
        {
            // Type is get-only, so the constructor is the only place it can be assigned.
            Type = TortaDor.SinkType.JSONLine;
        }
    }
}
