// Stand-ins for the outside services that the calendar plug-ins call, on loopback only, answering each request
// from a JSON data file: Microsoft Graph under /graph/.
// Usage: dotnet run --project stubs/Services -- <data file> [http port]
using System;
using Microsoft.Extensions.Hosting;
using StandIn;

var app = StandInServices.Create(args[0], args.Length > 1 ? int.Parse(args[1]) : 5100);
app.Start();
foreach (var address in app.Urls)
    Console.WriteLine($"listening on {address}");
app.WaitForShutdown();
