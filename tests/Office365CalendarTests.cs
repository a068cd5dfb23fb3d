/*
 * Drives the Exchange calendar plug-in's Graph path through the test host: timelines carry an
 * access token and optionally selected calendars, and the tests check a day view, a three-day
 * fetch, the default calendar's paging and clipping, and the error for a timeline without
 * credentials.
 */
using System;
using System.Linq;
using ConsoleHost;
using ClientPlugins.Timelines.ExchangeCalendar;
using Finkit.ManicTime.Plugins.Activities;
using Xunit;

namespace Tests;

public class Office365CalendarTests
{
    /// <summary>
    /// Written without braces so each test can splice it into its own properties; ValidUntilUtc far
    /// ahead keeps the token unexpired.
    /// </summary>
    private const string Token = "\"AccessToken\":\"graph-token\",\"ValidUntilUtc\":\"2099-01-01T00:00:00Z\",\"SerializedTokenCache\":[]";
    private static readonly DateTime March2 = new(2026, 3, 2);

    private static string Timeline(string properties) => TestHost.AddTimeline(ExchangeCalendarPluginConstants.SourceTypeName, properties);

    private static string BothCalendars() => Timeline("{" + Token + ",\"SelectedCalendars\":[\"work\",\"family\"]}");

    private static string[] Lines(Activity[] activities) => activities.Select(PluginHost.Describe).ToArray();

    [Fact]
    public void DayViewShowsEachSelectedCalendarsEvents()
    {
        var (activities, error) = TestHost.Instance.LoadDay(BothCalendars(), March2);

        Assert.Null(error);
        var lines = Lines(activities);
        Assert.Contains("Work #FF8C00 2026-03-02 09:00–2026-03-02 10:30 Standup (Room 1) active", lines);
        Assert.Contains("Family #2E7D32 2026-03-02 00:00–2026-03-02 23:59 Holiday (Home) inactive", lines);
        // Next day shows on March 3 in the fetch test, so it must not appear on March 2.
        Assert.DoesNotContain(lines, line => line.Contains("Next day") || line.Contains("Trip"));
    }

    [Fact]
    public void FetchGivesTheEventsOfEachDay()
    {
        var lines = Lines(TestHost.Instance.Fetch(BothCalendars(), new DateTime(2026, 3, 1), new DateTime(2026, 3, 3)));

        Assert.Contains("Work #FF8C00 2026-03-02 09:00–2026-03-02 10:30 Standup (Room 1) active", lines);
        // Unlike the day view, which cuts the all-day Holiday at 23:59, the fetch keeps its end at
        // midnight of March 3.
        Assert.Contains("Family #2E7D32 2026-03-02 00:00–2026-03-03 00:00 Holiday (Home) inactive", lines);
        Assert.Contains("Work #FF8C00 2026-03-03 10:00–2026-03-03 11:00 Next day active", lines);
        Assert.DoesNotContain(lines, line => line.Contains("Far"));
    }

    [Fact]
    public void CalendarRules()
    {
        // Without a selection, the default calendar alone in the plain group; its second page counts, and
        // an event running past the day is clipped to the day's last moment.
        var (activities, error) = TestHost.Instance.LoadDay(Timeline("{" + Token + "}"), March2);
        Assert.Null(error);
        Assert.Equal(new[] { "Calendar #E6E6E6 2026-03-02 09:00–2026-03-02 10:30 Standup (Room 1) active", "Calendar #E6E6E6 2026-03-02 23:00–2026-03-02 23:59 Late call active" }, Lines(activities));
        // The cut end is one tick before the next midnight, which is shown as 23:59.
        Assert.Equal(March2.AddDays(1).AddTicks(-1), activities[1].EndTime);

        // A timeline with no token and no legacy password is refused.
        (_, error) = TestHost.Instance.LoadDay(Timeline("{}"), March2);
        // "{}" has neither an access token nor a legacy password; only the start of the error
        // message is checked.
        Assert.StartsWith("Access token is null", error.Message);
    }
}
