/*
 * Supplies a timeline's calendar events as activities, one day at a time, newest first. Enumerate
 * reads the day-start shift once, then walks from endDate back to startDate. For each day it asks
 * OutlookCalendarImporter for the events between that day's shifted start and end, and yields them
 * ordered by end time, latest first.
 */
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Time;
using Finkit.ManicTime.Plugins;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
namespace ClientPlugins.Timelines.OutlookCalendar
{
  public class OutlookCalendarActivityFetcher : IActivityFetcher
  {
    private readonly ITimelineEntityFactory _timelineEntityFactory;
    private readonly GlobalAppSettings _globalAppSettings;

    public OutlookCalendarActivityFetcher(
        ITimelineEntityFactory timelineEntityFactory,
        GlobalAppSettings globalAppSettings)
    {
      _timelineEntityFactory = timelineEntityFactory;
      _globalAppSettings = globalAppSettings;
    }


    public IEnumerable<Activity> Enumerate(
        Timeline timeline,
        int startDate,
        int endDate,
        string query,
        DefaultNodeBehavior defaultNodeBehavior)
    {
        // Read once per enumeration, so every day in the range uses the same shift.
        DayStartShift dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();
        // Counting down keeps the days newest first, and if startDate exceeds endDate nothing is
        // yielded. Because the method is an iterator, the import for a day runs only when the
        // caller enumerates that far.
        for (int date = endDate; date >= startDate; date--)
        {
          var activities = OutlookCalendarImporter.GetEvents((timeline as OutlookCalendarTimeline).OutlookCalendars, (timeline as OutlookCalendarTimeline).UseCategories, () => _timelineEntityFactory.Create<Group>(timeline),
              () => _timelineEntityFactory.Create<Activity>(timeline), date.AsStartDateTime(dayStartShift), date.AsEndDateTime(dayStartShift), dayStartShift
          );

          foreach (var activity in activities.OrderByDescending(a => a.EndTime))
          {
            yield return activity;
          }
          
        }
    }
  }
}
