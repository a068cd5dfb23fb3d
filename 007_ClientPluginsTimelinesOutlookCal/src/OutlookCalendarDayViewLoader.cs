/*
 * Loads calendar events for the day view on a worker thread and reports them through a callback.
 * BeginLoad returns at once, and the queued work reports the timelines one by one. Each report is
 * a single-entry dictionary holding either that timeline's events with an empty folder list, or a
 * null result with the exception when that timeline fails.
 */
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Common;

namespace ClientPlugins.Timelines.OutlookCalendar
{
  public class OutlookCalendarDayViewLoader : IDayViewLoader
  {
    private readonly ITimelineEntityFactory _timelineEntityFactory;
    private readonly GlobalAppSettings _globalAppSettings;

    public OutlookCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
    {
      _timelineEntityFactory = timelineEntityFactory;
      _globalAppSettings = globalAppSettings;
    }

    /// <summary>
    ///   Loads day view data for given timelines. Have to return exceptions via onLoadComplete callback
    /// </summary>
    public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
    {
        // Only the dictionary's keys are used to choose which timelines load, and the timestamp
        // values are not read.
        ThreadHelper.QueueUserWorkItem(() =>
        {
            try
            {
                foreach (var timeline in timelinesWithTimestamps.Keys)
                {
                    try
                    {
                        // The requested range is passed to the importer unchanged, with no
                        // rounding to day boundaries. The day-start shift is read from a fresh
                        // settings snapshot for each timeline and handed on as well.
                        onLoadComplete(new[] { timeline }.ToDictionary(a => a, a => new DayViewLoadResult(OutlookCalendarImporter.GetEvents((timeline as OutlookCalendarTimeline).OutlookCalendars, (timeline as OutlookCalendarTimeline).UseCategories, () => _timelineEntityFactory.Create<Group>(timeline),
                                  () => _timelineEntityFactory.Create<Activity>(timeline), fromLocalTime, toLocalTime, _globalAppSettings.GetSnapshot().GetDayStartShift()
                                  ), new Folder[0], null)), null);
                    }
                    catch (Exception e)
                    {
                        ApplicationLog.WriteError(e);
                        // Reports only this timeline as failed and then carries on with the
                        // remaining ones.
                        onLoadComplete(new[] { timeline }.ToDictionary(a => a, a => (DayViewLoadResult)null), e);
                    }
                }
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
                // Reached only when something outside the per-timeline handling throws, such as
                // the error callback itself. Every requested timeline, including ones already
                // reported, then gets a null result.
                onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult)null), e);
            }
        });
    }
  }
}
