/*
 * Reads Office 365 calendar data for Exchange calendar timelines through a data-access API, using
 * one shared credentials object that is kept current before reads. Each async reader first runs
 * the token check, either directly or through GetCalendars. That check renews the token when under
 * five minutes remain and, if given a timeline, copies the new token into it and saves it.
 * SyncCalendar instead seeds the shared credentials from the timeline's stored token and walks the
 * session range a day at a time through the importer, passing this service along.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Main.Logic;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Time;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365CalendarService
    {
        private readonly Office365Authentication authentication;
        /// <summary>
        /// Every API call here reads AccessToken from this object after the refresh check, so each
        /// call uses whatever token it holds at that moment.
        /// </summary>
        private readonly Office365Credentials office365Credentials;
        private readonly TimelinesMessageClient timelinesMessageClient;
        private readonly DataAccessApi dataAccessApi;

        public Office365CalendarService(Office365Credentials globCredentials, Office365Authentication authentication, TimelinesMessageClient timelinesMessageClient, DataAccessApi dataAccessApi)
        {
            this.office365Credentials = globCredentials;
            this.authentication = authentication;
            this.timelinesMessageClient = timelinesMessageClient;
            this.dataAccessApi = dataAccessApi;
        }

        /// <summary>
        /// The timeline's events over the session's range, a day at a time as the importer takes them, read with the
        /// timeline's stored token or, for a legacy timeline, its e-mail and password decrypted by the password protector.
        /// </summary>
        public Activity[] SyncCalendar(ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials, SyncSession session,
            Timeline timeline, object timestamp, string query, DayStartShift dayStartShift, IPE passwordProtector)
        {
            // The cast throws for any other timeline type; with no stored token the credentials
            // are left unchanged.
            var calendarTimeline = (ExchangeCalendarTimeline)timeline;
            if (calendarTimeline.AccessToken != null)
                credentials.SetGlobalCredentialsFromTimelineOptions(calendarTimeline);

            var activities = new List<Activity>();
            // Each window is one day, clipped at the end: From 1st 00:00 to 3rd 12:00 gives 1st to
            // 2nd, 2nd to 3rd, then 3rd 00:00 to 12:00. If From is not before To, the result is
            // empty.
            for (var from = session.From; from < session.To; from = from.AddDays(1))
            {
                activities.AddRange(ExchangeCalendarImporter.GetEvents(calendarTimeline,
                    () => timelineEntityFactory.Create<Group>(timeline),
                    () => timelineEntityFactory.Create<Activity>(timeline),
                    from, from.AddDays(1) < session.To ? from.AddDays(1) : session.To,
                    this, passwordProtector.Decrypt, dayStartShift));
            }
            return activities.ToArray();
        }

        public async IAsyncEnumerable<CalendarWithItems> GetSelectedCalendarsWithItems(DateTime from, DateTime to, ExchangeCalendarTimeline timeline = null)
        {
            await RefreshTokenIfHaveToAndUpdateTimeline(timeline).ConfigureAwait(false);

            var calendarList = await dataAccessApi.GetCalendars( office365Credentials.AccessToken ).ConfigureAwait(false);

            IReadOnlyList<Office365CalendarData> calendars;
            var selectedCalendarIds = timeline?.SelectedCalendars;

            // Selected calendar IDs take precedence; with none, or no timeline, only calendars
            // flagged as default are read. Selected IDs the API does not return yield nothing.
            if (!selectedCalendarIds.IsNullOrEmpty())
                calendars = calendarList.Where(calendar => selectedCalendarIds.Contains(calendar.Id)).ToList();
            else
                calendars = calendarList
                    .Where(calendar => calendar.IsDefault)
                    .ToList();

            foreach (var calendar in calendars)
            {
                // Items are fetched one calendar at a time and yielded as each calendar completes,
                // all with the token checked once at the start.
                var items = await dataAccessApi.GetCalendarItemsForCalendar(office365Credentials.AccessToken, calendar.Id, from, to).ToArrayAsync();
                yield return new CalendarWithItems(calendar, items);
            }
        }

        public async Task<Office365CalendarData[]> GetCalendars(ExchangeCalendarTimeline timeline = null)
        {
            await RefreshTokenIfHaveToAndUpdateTimeline(timeline).ConfigureAwait(false);

            return await dataAccessApi.GetCalendars( office365Credentials.AccessToken ).ConfigureAwait(false);
        }

        public async Task<Office365CalendarViewModelItem[]> GetCalendarViewModelItems()
        {
            // No timeline is passed, so a renewal here updates only the shared credentials and
            // saves nothing.
            var calendars = await GetCalendars().ConfigureAwait(false);
            
            // Every entry starts unchecked; a calendar with no color string gets the default
            // calendar color instead of a parsed one.
            return calendars.Select(a => new Office365CalendarViewModelItem
            {
                Id = a.Id,
                Name = a.Name,
                IsChecked = false,
                CalendarColor = ClientColorHelper.FromArgb(a.Color.IsNullOrEmpty() ? 
                    Office365DefaultCalendarColor.Get() : 
                    ColorHelper.ToArgb(a.Color))
            }).ToArray();
        }
        
        public async Task<Office365TimeZone> GetTimezoneSetting(ExchangeCalendarTimeline timeline = null)
        {
            await RefreshTokenIfHaveToAndUpdateTimeline(timeline).ConfigureAwait(false);
            return await dataAccessApi.GetCalendarTimeZoneSetting( office365Credentials.AccessToken ).ConfigureAwait(false);
        }
        
        private async Task RefreshTokenIfHaveToAndUpdateTimeline(ExchangeCalendarTimeline timeline, CancellationToken cancellationToken = default)
        {
            // The token counts as valid only with at least five minutes left: valid until 12:04 at
            // 12:00 gives 12:04 < 12:05, so it is renewed.
            var expiration = TimeSpan.FromMinutes( 5 );
            if ( office365Credentials.ValidUntilUtc >=
                 DateTime.UtcNow.Add( expiration ) )
                return;

            // Without a cached token, full authentication runs; with one, a silent refresh is
            // attempted.
            if (office365Credentials.SerializedTokenCache is null)
                await authentication.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
            else
                await authentication.RefreshTokenSilentlyAsync(false, cancellationToken).ConfigureAwait(false);

            // The timeline is updated and saved only when a renewal was attempted and a timeline
            // was given; the early return skips this.
            if (timeline != null)
                UpdateTimelineCredentials( timeline );
        }

        private void UpdateTimelineCredentials( ExchangeCalendarTimeline timeline )
        {
            timeline.AccessToken = office365Credentials.AccessToken;
            timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(office365Credentials.ValidUntilUtc);
            // The token cache is stored on the timeline as one int per element.
            timeline.SerializedTokenCache =
                office365Credentials.SerializedTokenCache.Select( a => ( int )a ).ToArray();
            timeline.SerializedTokenCacheFormat = office365Credentials.SerializedTokenCacheFormat;

            // Blocks on the save, then copies back the returned timestamp so the in-memory
            // timeline matches the stored one for later saves.
            var savedTimeline = timelinesMessageClient.SaveTimeline( timeline, CancellationToken.None ).Result;
            timeline.Timestamp = savedTimeline.Timestamp;
        }
    }
}
