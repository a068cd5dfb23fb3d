/*
 * Starts the console host as a child process for a legacy Exchange timeline holding an e-mail
 * address and an encrypted password, drives it through standard input, and checks its day listing,
 * or the service's access-denied error for a wrong password.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using ClientPlugins.Timelines.ExchangeCalendar;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using Finkit.ManicTime.Shared.Helpers;
using Xunit;

namespace Tests;

/// <summary>
/// The EWS stand-in speaks HTTPS; .NET here trusts a certificate only through SSL_CERT_FILE at a process's
/// start, so these run the console host as a process started to trust the stand-in for that run.
/// </summary>
public class ExchangeLegacyTests
{
    private static string[] LegacyDayView(string password)
    {
        // Reading TestHost.Instance runs its setup before its temp folder, certificate file and
        // address setting are used below.
        _ = TestHost.Instance;
        var dataDir = TestHost.TempFolder("ews");
        var timelineFile = Path.Combine(dataDir, "legacy.json");
        // The key file sits in the same data folder that is passed to the host as its argument.
        var encrypted = new IPE(Path.Combine(dataDir, "password.key")).Encrypt(password);
        File.WriteAllText(timelineFile, JsonSerializer.Serialize(new { Email = "ann@example.org", Password = encrypted }));

        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        // dotnet exec with the test project's runtimeconfig and deps files runs ConsoleHost.dll
        // from the test output folder with the test's dependencies.
        foreach (var argument in new[] { "exec", "--runtimeconfig", "Tests.runtimeconfig.json", "--depsfile", "Tests.deps.json", "ConsoleHost.dll", dataDir })
            start.ArgumentList.Add(argument);
        start.WorkingDirectory = AppContext.BaseDirectory;
        start.Environment["SSL_CERT_FILE"] = TestHost.CertificateFile;
        // The EWS address setting is copied from this process's environment so the child calls the
        // same endpoint.
        start.Environment[ExchangeCalendarService.AddressSetting] = Environment.GetEnvironmentVariable(ExchangeCalendarService.AddressSetting);
        using var host = Process.Start(start);
        // Standard error is read and discarded so a full error pipe can't stall the child while
        // standard output is read to its end.
        host.ErrorDataReceived += (_, _) => { };
        host.BeginErrorReadLine();
        host.StandardInput.WriteLine($"timeline legacy {ExchangeCalendarPluginConstants.SourceTypeName} {timelineFile}");
        host.StandardInput.WriteLine("day legacy 2026-03-02");
        host.StandardInput.WriteLine("quit");
        var output = host.StandardOutput.ReadToEnd();
        host.WaitForExit();
        // Keeps only the lines after the first one starting "timeline legacy", so the first kept
        // line is the day's first activity or the day command's error.
        return output.Split('\n', StringSplitOptions.TrimEntries).SkipWhile(line => !line.StartsWith("timeline legacy")).Skip(1).ToArray();
    }

    [Fact]
    public void LegacyTimelineDayViewComesFromExchangeWebServices()
    {
        // Take(4) keeps the three activities and the count line; the all-day event shows inactive
        // through 23:59, and the late event is cut at 23:59.
        Assert.Equal(new[]
        {
            "Calendar #E6E6E6 2026-03-02 00:00–2026-03-02 23:59 Offsite inactive",
            "Calendar #E6E6E6 2026-03-02 10:00–2026-03-02 11:30 Review (Room 2) (Blue) active",
            "Calendar #E6E6E6 2026-03-02 23:00–2026-03-02 23:59 Late active",
            "3 activities",
        }, LegacyDayView("secret").Take(4));
    }

    [Fact]
    public void WrongPasswordReportsTheServicesError()
    {
        Assert.Equal("day: Exception: ErrorAccessDenied: The e-mail address or password is not valid.", LegacyDayView("wrong").First());
    }
}
