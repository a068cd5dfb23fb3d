// Stand-ins for outside services (see Program.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Logging;

namespace StandIn;

public static class StandInServices
{
    /// <summary>
    /// The services over the data file's sections, on loopback ports (0 takes a free one): plain HTTP, and HTTPS
    /// with a certificate made for this start and written, as PEM, to certificateFile.
    /// </summary>
    public static WebApplication Create(string dataFile, int httpPort, int httpsPort, string certificateFile)
    {
        var data = JsonNode.Parse(File.ReadAllText(dataFile));
        var certificate = CreateCertificate();
        File.WriteAllText(certificateFile, certificate.ExportCertificatePem());
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            kestrel.Listen(IPAddress.Loopback, httpPort);
            kestrel.Listen(IPAddress.Loopback, httpsPort, listen => listen.UseHttps(certificate));
        });
        var app = builder.Build();
        GraphStandIn.Map(app, data["graph"]);
        EwsStandIn.Map(app, data["ews"]);
        GoogleStandIn.Map(app, data["google"]);
        return app;
    }

    /// <summary>Endpoints under the prefix that refuse a request without the data's bearer token.</summary>
    internal static RouteGroupBuilder MapBearerGroup(WebApplication app, string prefix, JsonNode data)
    {
        var group = app.MapGroup(prefix);
        group.AddEndpointFilter(async (context, next) =>
            context.HttpContext.Request.Headers.Authorization == $"Bearer {data["accessToken"]}"
                ? await next(context)
                : Results.Json(new { error = new { code = 401, message = "The access token is missing or not valid." } }, statusCode: 401));
        return group;
    }

    /// <summary>The data's calendars as listed, without their events.</summary>
    internal static IEnumerable<JsonNode> WithoutEvents(JsonArray calendars) =>
        calendars.Select(calendar =>
        {
            var listed = calendar.DeepClone().AsObject();
            listed.Remove("events");
            return (JsonNode)listed;
        });

    private static X509Certificate2 CreateCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
    }
}
