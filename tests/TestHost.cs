using System;
using System.IO;
using System.Linq;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using ClientPlugins.Timelines.GoogleCalendar;
using ConsoleHost;
using ManicTime.Office365Calendar;
using Microsoft.AspNetCore.Builder;
using StandIn;

namespace Tests;

/// <summary>
/// One console host for the whole run (part 008's server holds a fixed port), loaded after the stand-in
/// services have started and the address settings point at them.
/// </summary>
public static class TestHost
{
    private static readonly Lazy<PluginHost> host = new(() =>
    {
        var services = StandInServices.Create(Path.Combine(AppContext.BaseDirectory, "data", "standins.json"), 0, 0, CertificateFile);
        services.StartAsync().Wait();
        Environment.SetEnvironmentVariable(DataAccessApi.AddressSetting, services.Urls.First(u => u.StartsWith("http:")) + "/graph/");
        Environment.SetEnvironmentVariable(ExchangeCalendarService.AddressSetting, services.Urls.First(u => u.StartsWith("https:")) + "/ews/exchange.asmx");
        Environment.SetEnvironmentVariable(GoogleCalendarService.AddressSetting, services.Urls.First(u => u.StartsWith("http:")) + "/google/calendar/v3/");

        var loaded = new PluginHost(DataDir, TextWriter.Null);
        loaded.Load();
        return loaded;
    });

    public static PluginHost Instance => host.Value;

    public static string DataDir { get; } = TempFolder("host");

    /// <summary>The stand-in services' HTTPS certificate, for processes started to trust it.</summary>
    public static string CertificateFile { get; } = Path.Combine(TempFolder("services"), "certificate.pem");

    public static string TempFolder(string name) => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), $"plugin-tests-{name}-{Guid.NewGuid():N}")).FullName;

    /// <summary>A timeline of the source type made by the host from these properties.</summary>
    public static string AddTimeline(string sourceType, string properties)
    {
        var name = Guid.NewGuid().ToString("N");
        var file = Path.Combine(TempFolder("timeline"), "timeline.json");
        File.WriteAllText(file, properties);
        Instance.AddTimeline(name, sourceType, file);
        return name;
    }
}
