/*
 * Drives the Google Calendar plug-in through the test host: a static constructor stores a token
 * under key K in the plug-in's content folder, and each test adds a timeline showing the personal
 * and team calendars and checks day views or a three-day fetch.
 */
using System;
using System.IO;
using System.Linq;
using ConsoleHost;
using ClientPlugins.Timelines.GoogleCalendar;
using Finkit.ManicTime.Plugins.Activities;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Util.Store;
using Xunit;

namespace Tests;

public class GoogleCalendarTests
{
    static GoogleCalendarTests()
    {
        // A profile signed in before: its token in the part's content folder.
        var contentDir = Path.Combine(TestHost.DataDir, "Content", typeof(GoogleCalendarService).Assembly.GetName().Name);
        // IssuedUtc of now with 3600 seconds to expiry keeps the stored token unexpired for the
        // test run.
        new FileDataStore(contentDir, true).StoreAsync("K", new TokenResponse { AccessToken = "google-token", ExpiresInSeconds = 3600, IssuedUtc = DateTime.UtcNow }).Wait();
    }

    /// <summary>
    /// TimelineKey matches the key the token was stored under above.
    /// </summary>
    private static string Timeline() => TestHost.AddTimeline(GoogleCalendarPlugin.SourceTypeName, "{\"TimelineKey\":\"K\",\"CalendarsToShow\":[\"personal\",\"team\"]}");

    private static string[] Lines(Activity[] activities) => activities.Select(PluginHost.Describe).ToArray();

    private static string[] Day(int day)
    {
        var (activities, error) = TestHost.Instance.LoadDay(Timeline(), new DateTime(2026, 3, day));
        Assert.Null(error);
        return Lines(activities);
    }

    [Fact]
    public void DayViewShowsEachCalendarInAGroupOfItsOwn()
    {
        var lines = Day(2);

        Assert.Contains("Personal #9A9CFF 2026-03-02 14:00–2026-03-02 15:00 Dentist (Main St) active", lines);
        Assert.Contains("Team #16A765 2026-03-02 00:00–2026-03-02 23:59 Conference inactive", lines);
        // Gym falls on March 3 (see the fetch test), so it must not show on March 2.
        Assert.DoesNotContain(lines, line => line.Contains("Gym"));
    }

    [Fact]
    public void FetchGivesEachDaysEventsLatestDayFirst()
    {
        var lines = Lines(TestHost.Instance.Fetch(Timeline(), new DateTime(2026, 3, 1), new DateTime(2026, 3, 3)));

        // Fetch lists the latest day first, so the first line is March 3's Gym and the last is
        // March 1's Trip.
        Assert.Equal("Personal #9A9CFF 2026-03-03 18:00–2026-03-03 19:00 Gym active", lines[0]);
        Assert.Contains("Personal #9A9CFF 2026-03-02 14:00–2026-03-02 15:00 Dentist (Main St) active", lines);
        Assert.Equal("Team #16A765 2026-03-01 00:00–2026-03-01 23:59 Trip inactive", lines[^1]);
    }

    [Fact]
    public void AllDayAndClippingRules()
    {
        // An event over midnight is clipped to each day; an all-day event shows on each day it spans.
        var second = Day(2);
        Assert.Contains("Personal #9A9CFF 2026-03-02 22:00–2026-03-02 23:59 Night shift active", second);
        Assert.Contains("Team #16A765 2026-03-02 00:00–2026-03-02 23:59 Trip inactive", second);
        Assert.Contains("Personal #9A9CFF 2026-03-03 00:00–2026-03-03 02:00 Night shift active", Day(3));
        Assert.Contains("Team #16A765 2026-03-01 00:00–2026-03-01 23:59 Trip inactive", Day(1));
    }
}
