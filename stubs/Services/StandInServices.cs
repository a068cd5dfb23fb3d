// Stand-ins for outside services (see Program.cs).
using System.IO;
using System.Net;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;

namespace StandIn;

public static class StandInServices
{
    /// <summary>The services over the data file's sections, on a loopback port (0 takes a free one).</summary>
    public static WebApplication Create(string dataFile, int httpPort)
    {
        var data = JsonNode.Parse(File.ReadAllText(dataFile));
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, httpPort));
        var app = builder.Build();
        GraphStandIn.Map(app, data["graph"]);
        return app;
    }
}
