/*
 * Loads calendar activities for several timelines in one background job and reports them through a
 * completion callback. BeginLoad queues the work and returns at once. The worker builds one sync
 * session for the requested window and syncs each timeline in turn. It then calls onLoadComplete
 * exactly once, either with every timeline's result or with all results null plus the exception.
 */
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using System;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Time;
using ManicTime.Office365Calendar;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
	public class ExchangeCalendarDayViewLoader : IDayViewLoader
    {
        #region Private fields

        ITimelineEntityFactory timelineEntityFactory;
        Office365Credentials m_credentials;
        Office365CalendarService m_office365CalenderService;
        IPE passwordProtector;
        GlobalAppSettings globalAppSettings;

        #endregion

        public ExchangeCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials,
            Office365CalendarService office365CalenderService, IPE passwordProtector, GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.m_office365CalenderService = office365CalenderService;
            this.globalAppSettings = globalAppSettings;
            this.m_credentials = credentials;
            this.passwordProtector = passwordProtector;
        }

        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            // The callback runs on the worker thread, not the caller's, so callers must marshal
            // any UI updates themselves.
            ThreadHelper.QueueUserWorkItem(delegate
                                               {
                                                   try
                                                   {
                                                   // Unlike the activity fetcher, no day start shift is
                                                   // applied to the window and no extra day is added;
                                                   // the given bounds are used as they are.
                                                   SyncSession session = new SyncSession();

                                                   session.UpdateFrom(fromLocalTime);
                                                   session.UpdateTo(toLocalTime);

                                                   // The keys are copied to a list so the same order
                                                   // drives both the loop and the final dictionary.
                                                   var timelines = timelinesWithTimestamps.Keys.ToList();
                                                   var loadResults = new Dictionary<Timeline, DayViewLoadResult>();

                                                   foreach (Timeline timeline in timelines)
                                                   {
                                                       // The value stored against each timeline in the
                                                       // input dictionary is passed as that timeline's
                                                       // state. The query is always empty here, and every
                                                       // timeline shares the one session.
                                                       Activity[] activities = m_office365CalenderService.SyncCalendar(
                                                           timelineEntityFactory, m_credentials, session, timeline,
                                                           timelinesWithTimestamps[timeline],
                                                           string.Empty, new DayStartShift(globalAppSettings.DayStartOffset), passwordProtector);

                                                       // Each result carries the activities, an empty
                                                       // folder array and null as its third argument.
                                                       loadResults[timeline] = new DayViewLoadResult(activities,
                                                           new Folder[0], null);
                                                   }

                                                   // Every key was filled by the loop, so the null
                                                   // fallback is reached only if a timeline is missing
                                                   // from loadResults. The error argument is null on
                                                   // success.
                                                   onLoadComplete(
                                                       timelines.ToDictionary(t => t,
                                                                              t => loadResults.ContainsKey(t) ? loadResults[t] : null), null);
                                                   }
                                                   catch (Exception ex)
                                                   {
                                                       // Any failure discards results already gathered:
                                                       // every timeline maps to null, and the exception
                                                       // goes to the callback instead of escaping the
                                                       // worker thread.
                                                       onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(t => t, t => (DayViewLoadResult)null), ex);
                                                   }
                                               });
        }
    }
}
