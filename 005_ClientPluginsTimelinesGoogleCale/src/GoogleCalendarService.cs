using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using ManicTime.GoogleCalendar;

namespace ClientPlugins.Timelines.GoogleCalendar
{
	/// <summary>
	/// Google Calendar for a profile, signed in with the OAuth token that the part's content folder stores under the
	/// profile's key. The API's address is the setting GOOGLE_CALENDAR_ADDRESS (an environment variable), Google's by default.
	/// </summary>
	public class GoogleCalendarService
	{
		public const string AddressSetting = "GOOGLE_CALENDAR_ADDRESS";

		// The application's OAuth client, as registered with Google.
		private static readonly ClientSecrets clientSecrets = new ClientSecrets { ClientId = "000000000000.apps.googleusercontent.com", ClientSecret = "not-set" };
		private static readonly string[] scopes = { CalendarService.Scope.CalendarReadonly };

		private readonly FileDataStore tokenStore;

		public GoogleCalendarService(string contentDir)
		{
			tokenStore = new FileDataStore(contentDir, true);
		}

		/// <summary>Authorizes the profile: its stored token, or Google's sign-in in the browser.</summary>
		public Task<UserCredential> GetCredentialsAsync(string profileKey, CancellationToken cancellationToken)
		{
			return GoogleWebAuthorizationBroker.AuthorizeAsync(clientSecrets, scopes, profileKey, cancellationToken, tokenStore);
		}

		public async Task<GoogleCalendarListItem[]> GetCalendarList(string profileKey)
		{
			var calendars = await GetCalendars(await CreateService(profileKey));
			return calendars.Select(calendar => new GoogleCalendarListItem { Id = calendar.Id, Name = calendar.SummaryOverride ?? calendar.Summary, Color = calendar.BackgroundColor.ToRgb() }).ToArray();
		}

		/// <summary>For each of the calendars, its title, colour and its events between from and to, one per occurrence.</summary>
		public async Task<GoogleCalendarEvents[]> GetCalendarEvents(string profileKey, DateTime from, DateTime to, string[] calendarIds)
		{
			var service = await CreateService(profileKey);
			var result = new List<GoogleCalendarEvents>();
			foreach (var calendar in (await GetCalendars(service)).Where(calendar => calendarIds.Contains(calendar.Id)))
			{
				var events = new List<GoogleCalendarEvent>();
				string pageToken = null;
				do
				{
					var request = service.Events.List(calendar.Id);
					request.TimeMin = from;
					request.TimeMax = to;
					request.SingleEvents = true;
					request.PageToken = pageToken;
					var page = await request.ExecuteAsync();
					events.AddRange(page.Items.Select(item => new GoogleCalendarEvent
					{
						Id = item.Id,
						Summary = item.Summary,
						Location = item.Location,
						Description = item.Description,
						IsAllDay = item.Start.Date != null,
						StartTime = ToLocalTime(item.Start),
						EndTime = ToLocalTime(item.End)
					}));
					pageToken = page.NextPageToken;
				}
				while (pageToken != null);

				result.Add(new GoogleCalendarEvents { Id = calendar.Id, Title = calendar.SummaryOverride ?? calendar.Summary, Color = calendar.BackgroundColor.ToRgb(), CalendarEvents = events.ToArray() });
			}
			return result.ToArray();
		}

		private static async Task<IList<CalendarListEntry>> GetCalendars(CalendarService service)
		{
			return (await service.CalendarList.List().ExecuteAsync()).Items;
		}

		private async Task<CalendarService> CreateService(string profileKey)
		{
			var token = await tokenStore.GetAsync<TokenResponse>(profileKey)
				?? throw new InvalidOperationException("The Google account of this timeline is not authorized.");
			var flow = new GoogleAuthorizationCodeFlow(new GoogleAuthorizationCodeFlow.Initializer { ClientSecrets = clientSecrets, Scopes = scopes, DataStore = tokenStore });
			return new CalendarService(new BaseClientService.Initializer
			{
				HttpClientInitializer = new UserCredential(flow, profileKey, token),
				BaseUri = Environment.GetEnvironmentVariable(AddressSetting) ?? "https://www.googleapis.com/calendar/v3/"
			});
		}

		// A time as this machine's clock shows it; an all-day date at its midnight.
		private static DateTimeOffset ToLocalTime(EventDateTime time)
		{
			return time.Date != null
				? new DateTimeOffset(DateTime.ParseExact(time.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture))
				: DateTimeOffset.Parse(time.DateTimeRaw, CultureInfo.InvariantCulture).ToLocalTime();
		}
	}
}
