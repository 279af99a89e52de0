/*
 * Loads a sink configuration from JSON text or a file, reporting problems through an out error
 * string instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace GartaLin;

public class SinksConfiguration
{
    public SinksConfiguration()
    {
        // Sinks starts as an empty list, so a configuration built in code has no null list.
        Sinks = new List<Sink>();
    }

    [JsonProperty(PropertyName = "sinks")] public List<Sink> Sinks { get; set; }

    public static SinksConfiguration TryParseConfigurationFromFile(string pathToJsonConfigFile, out string error)
    {
        // A missing file returns null, with an error message that includes the path.
        if (!File.Exists(pathToJsonConfigFile))
        {
            error = "File not found: " + pathToJsonConfigFile;
            return null;
        }

        string json = File.ReadAllText(pathToJsonConfigFile);
        return TryParseConfiguration(json, out error);
    }

    public static SinksConfiguration TryParseConfiguration(string json, out string error)
    {
        error = null;
        try
        {
            // TypeNameHandling.Auto reads a "$type" entry to choose the concrete subclass for each
            // item in the abstract Sink list. The enum converter lets levels and types appear by
            // name.
            var settings = new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.Auto,
                Converters =
                {
                    new Newtonsoft.Json.Converters.StringEnumConverter()
                }
            };

            return JsonConvert.DeserializeObject<SinksConfiguration>(json, settings);
        }
        catch (Exception e)
        {
            // Any failure, including a Sink entry without type information, is caught; the error
            // receives the full exception text with its stack trace, and the method returns null.
            error = e.ToString();
        }

        return null;
    }
}
