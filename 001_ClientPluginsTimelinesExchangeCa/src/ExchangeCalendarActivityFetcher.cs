/*
 * Yields the calendar activities for one timeline over a range of whole days by syncing an Office
 * 365 calendar through the calendar service. The constructor only stores its collaborators.
 * Enumerate turns the integer day bounds into a sync session window, shifted by the configured day
 * start, and hands that to SyncCalendar. Because Enumerate is an iterator, nothing is fetched
 * until the caller begins enumerating.
 */
using System;
using System.Collections.Generic;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
	public class ExchangeCalendarActivityFetcher : IActivityFetcher
	{
        #region Private fields

        readonly ITimelineEntityFactory timelineEntityFactory;
	    private readonly Office365Credentials m_credentials;
        private readonly Office365CalendarService m_office365CalenderService;
        private readonly IPE passwordProtector;
        private readonly GlobalAppSettings globalAppSettings;

        #endregion

        public ExchangeCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory,
            Office365Credentials credentials,
            Office365CalendarService office365CalenderService, IPE passwordProtector,
            GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
		    m_office365CalenderService = office365CalenderService;
		    this.globalAppSettings = globalAppSettings;
			this.m_credentials = credentials;
            this.passwordProtector = passwordProtector;
        }

        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate,
			string query, DefaultNodeBehavior defaultNodeBehavior)
        {
            // The same shift is applied to both window bounds and also passed to SyncCalendar, so
            // the window and the activities agree on where a day begins.
            DayStartShift dayShift = new DayStartShift(globalAppSettings.DayStartOffset);

		    ManicTime.Office365Calendar.SyncSession session = new ManicTime.Office365Calendar.SyncSession();
            // The converted start day is rewrapped with Unspecified kind, so the session treats it
            // as a plain wall-clock value.
            session.UpdateFrom(new DateTime(LocalDateConverter.ConvertToLocalDateTime(startDate), DateTimeKind.Unspecified), dayShift);
            // AddDays(1) makes endDate inclusive: for a start and end on the same day, the window
            // runs from that day's start to the next day's start.
            session.UpdateTo(new DateTime(LocalDateConverter.ConvertToLocalDateTime(endDate), DateTimeKind.Unspecified).AddDays(1), dayShift);
            
            // The timeline's own Data is passed as the per-timeline state, and the caller's query
            // is forwarded unchanged.
            IEnumerable<Activity> activities = m_office365CalenderService.SyncCalendar(timelineEntityFactory,
				m_credentials, session, timeline, timeline.Data, query, dayShift, passwordProtector);

            // This runs on the first MoveNext, so any sync exception reaches the caller there and
            // not when Enumerate is called.
            foreach (Activity activity in activities)
			    yield return activity;
		}
	}
}
