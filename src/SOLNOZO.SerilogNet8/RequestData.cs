using System;
using System.Net;

namespace GartaLin;

/// <summary>
/// UNDEFINED is listed first so that default(HttpMethod) is UNDEFINED.
/// </summary>
public enum HttpMethod
{
    UNDEFINED,   // REST Unknown API method
    GET,	// REST GET API method
    POST,	// REST POST API method
    PUT,	// REST PUT API method
    PATCH,  // REST PATCH API method
    DELETE	// REST DELETE API method
}

public class RequestData
{
    public string Request { get; set; }

    public string Response { get; set; }

    public HttpMethod HttpMethod { get; set; }

    /// <summary>
    /// Nullable so a request without a status code can leave it unset rather than store a fake
    /// value.
    /// </summary>
    public HttpStatusCode? HttpStatusCode { get; set; }

    public DateTime TimeStamp { get; set; }

    public string Method { get; set; }

    public int? Duration { get; set; }

    public int UserID { get; set; }

    public int ApplicationID { get; set; }

    public int MethodID { get; set; }

    public int ResultCode { get; set; }
}
