/*
 * Builds one GartaLin Logger, sends it one entry through each of Information, Error, Log (with
 * LogData and with LogDataExtended), HttpRequest and Email, and then disposes it.
 */
using System;
using System.Collections.Generic;
using System.Net;
using GartaLin;

// A first command-line argument replaces the default path example/console.json, and each message
// passed to onInternalError is written to standard error with a prefix.
var logger = new Logger("ExampleApp", "1.0.0", args.Length > 0 ? args[0] : "example/console.json",
    onInternalError: message => Console.Error.WriteLine("Internal error: " + message));

logger.Information("Order placed", new { OrderId = 42, Total = 9.99 });
logger.Error("Payment failed", new InvalidOperationException("card declined"));
logger.Log(new LogData { Level = LogLevel.Warning, Message = "Stock low", Operation = "Inventory", CompanyId = 7, UserId = 3, EventData = "sku=123" });
logger.Log(new LogDataExtended
{
    Level = LogLevel.Information,
    Message = "User signed in",
    ExtendetProperties = new Dictionary<string, string> { ["source"] = "web", ["user"] = "alice", ["req"] = "r-1" }
});
logger.HttpRequest(new RequestData
{
    Request = "{\"id\":42}", Response = "{\"ok\":true}", Method = "GetOrder", HttpMethod = GartaLin.HttpMethod.GET,
    HttpStatusCode = HttpStatusCode.OK, Duration = 12, UserID = 3
});
logger.Email(new LogData { Level = LogLevel.Error, Message = "Disk almost full", Operation = "Monitor", EventData = "free=1%" });

logger.Dispose();
