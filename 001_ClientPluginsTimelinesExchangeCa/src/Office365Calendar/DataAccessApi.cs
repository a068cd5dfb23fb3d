/*
 * Reads calendars, calendar views and the mailbox time zone from a REST API with a bearer token,
 * following each paged response's next link until none is left. GetCalendars gathers every page
 * into one array, while the calendar view streams items as each page arrives. Both go through
 * GetAllPages, which sends every request through Get on one shared HttpClient and reads the JSON
 * with web defaults (camelCase, case-insensitive names).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar
{
    /// <summary>
    /// Calendars, their items and the mailbox time zone from Microsoft Graph's REST API, with a bearer token.
    /// The API's address is the setting OFFICE365_GRAPH_ADDRESS (an environment variable), Graph's by default.
    /// </summary>
    public class DataAccessApi
    {
        public const string AddressSetting = "OFFICE365_GRAPH_ADDRESS";

        /// <summary>
        /// One client serves every instance so that connections are reused, and each request
        /// carries its own authorization header instead of changing the client's defaults.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient();
        private static readonly JsonSerializerOptions jsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);

        /// <summary>
        /// Read once per instance, and the address must end in a slash, because without it a
        /// relative path such as me/calendars replaces the last segment instead of being added
        /// after it.
        /// </summary>
        private readonly Uri baseAddress = new Uri(Environment.GetEnvironmentVariable(AddressSetting) ?? "https://graph.microsoft.com/v1.0/");

        public async Task<Office365CalendarData[]> GetCalendars(string accessToken)
        {
            return await GetAllPages<Office365CalendarData>(accessToken, "me/calendars").ToArrayAsync().ConfigureAwait(false);
        }

        /// <summary>The calendar's view between the two times: each occurrence in it, from every page.</summary>
        public IAsyncEnumerable<Office365CalendarItem> GetCalendarItemsForCalendar(string accessToken, string calendarId, DateTime from, DateTime to)
        {
            // The id is escaped because it goes inside the path, and from and to are written in
            // the sortable s format, yyyy-MM-ddTHH:mm:ss, with no zone offset.
            return GetAllPages<Office365CalendarItem>(accessToken,
                $"me/calendars/{Uri.EscapeDataString(calendarId)}/calendarView?startDateTime={from:s}&endDateTime={to:s}");
        }

        public Task<Office365TimeZone> GetCalendarTimeZoneSetting(string accessToken)
        {
            // Only the timeZone field of the mailbox settings is kept, because Office365TimeZone
            // has no other property.
            return Get<Office365TimeZone>(accessToken, new Uri(baseAddress, "me/mailboxSettings"));
        }

        private async IAsyncEnumerable<T> GetAllPages<T>(string accessToken, string path)
        {
            for (var address = new Uri(baseAddress, path); address != null;)
            {
                var page = await Get<Page<T>>(accessToken, address).ConfigureAwait(false);
                foreach (var item in page.Value)
                    yield return item;
                // The next link is an absolute address, so it replaces the base address, and a
                // page without one ends the loop.
                address = page.NextLink == null ? null : new Uri(page.NextLink);
            }
        }

        private static async Task<T> Get<T>(string accessToken, Uri address)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, address);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var response = await httpClient.SendAsync(request).ConfigureAwait(false);
            // A status other than success throws HttpRequestException, which reaches the caller
            // and ends the enumeration.
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<T>(jsonOptions).ConfigureAwait(false);
        }

        private class Page<T>
        {
            public T[] Value { get; set; }

            [JsonPropertyName("@odata.nextLink")]
            public string NextLink { get; set; }
        }
    }
}
