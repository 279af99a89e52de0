/*
 * A sink description for SQL Server logging. It is fixed to the MSSQLServer type and carries a
 * connection string plus switches for the request-log and application-log tables.
 */
using Newtonsoft.Json;
using TortaDor;

namespace GartaLin;

public class MSSqlSink : Sink
{
    public MSSqlSink()
    {
        // The parameterless constructor leaves ConnectionString null and enables both log kinds.
        Type = SinkType.MSSQLServer;
        AllowRequestLog = true;
        AllowAppLog = true;
    }

    public MSSqlSink(string cnnString)
    {
        Type = SinkType.MSSQLServer;
        ConnectionString = cnnString;
        AllowRequestLog = true;
        AllowAppLog = true;
    }

    /// <summary>
    /// Only request logging is optional here; application logging is always enabled by every
    /// constructor.
    /// </summary>
    public MSSqlSink(string cnnString, bool allowRequestLog)
    {
        Type = SinkType.MSSQLServer;
        ConnectionString = cnnString;
        AllowRequestLog = allowRequestLog;
        AllowAppLog = true;
    }
    /// <summary>
    /// Type is get-only, so its value always comes from the constructor and cannot be changed after
    /// construction.
    /// </summary>
    public override SinkType Type { get; }

    [JsonProperty(PropertyName = "connectionString")]
    public string ConnectionString { get; set; }


    [JsonProperty(PropertyName = "allowRequestLog")]
    public bool AllowRequestLog { get; set; }


    [JsonProperty(PropertyName = "allowAppLog")]
    public bool AllowAppLog { get; set; }
}
