/*
 * Loads Google Calendar activities for day view timelines on a background work item and hands the
 * fetch to GoogleCalendarImporter. Each timeline is reported separately through the completion
 * callback: onLoadComplete gets a one-entry dictionary holding either that timeline's result or
 * the exception it hit. Callers therefore have to accept several partial callbacks for a single
 * BeginLoad.
 */
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Time;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GoogleCalendarImporter _googleCalendarImporter;

        public GoogleCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _googleCalendarImporter = googleCalendarImporter;
        }
        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            // Returns at once, so all fetching and every callback run on the queued work item, not
            // on the caller's thread.
            ThreadHelper.QueueUserWorkItem(delegate
            {
                try
                {
                    foreach (Timeline curTimeline in timelinesWithTimestamps.Keys)
                    {
                        try
                        {
                            // The importer gets group and activity factories bound to the current
                            // timeline. The result carries an empty folder array. A timeline that
                            // is not a GoogleCalendarTimeline fails the cast here and is reported
                            // through the catch below.
                            onLoadComplete(new[] { curTimeline }.ToDictionary(a => a, a => new DayViewLoadResult(_googleCalendarImporter.GetEvents(((GoogleCalendarTimeline)a).TimelineKey, () => _timelineEntityFactory.Create<Group>(curTimeline), () => _timelineEntityFactory.Create<Activity>(curTimeline), ((GoogleCalendarTimeline)a).CalendarsToShow, fromLocalTime, toLocalTime)
                              , new Folder[0],
                              null)), null);
                        }
                        catch (Exception ex)
                        {
                            // A failing timeline is reported with a null result and its exception,
                            // and the loop carries on with the remaining timelines.
                            onLoadComplete(new[] { curTimeline }.ToDictionary(a => a, a => (DayViewLoadResult)null), ex);
                        }
                    }
                }

                catch (Exception ex)
                {
                    // Reached for failures outside the per-timeline catch, such as the callback
                    // throwing from inside it. Every key then gets a null result, including
                    // timelines that were already reported.
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult)null), ex);
                }
            });

        }
    }
}
