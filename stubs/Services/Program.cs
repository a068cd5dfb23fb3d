// Stand-ins for the outside services that the calendar plug-ins call, on loopback only, answering each request
// from a JSON data file: Microsoft Graph under /graph/, Google Calendar under /google/calendar/v3/ and Exchange
// Web Services at /ews/exchange.asmx (HTTPS).
// Usage: dotnet run --project stubs/Services -- <data file> [http port] [https port]
// The HTTPS certificate is made at each start and written to standin-services.pem in the temp folder; a client
// that is to trust it for a run is started with SSL_CERT_FILE naming that file.
using System;
using System.IO;
using Microsoft.Extensions.Hosting;
using StandIn;

var certificateFile = Path.Combine(Path.GetTempPath(), "standin-services.pem");
var app = StandInServices.Create(args[0], args.Length > 1 ? int.Parse(args[1]) : 5100, args.Length > 2 ? int.Parse(args[2]) : 5101, certificateFile);
app.Start();
foreach (var address in app.Urls)
    Console.WriteLine($"listening on {address}");
Console.WriteLine($"certificate in {certificateFile}");
app.WaitForShutdown();
