// Stand-in for Microsoft Graph's calendar endpoints (see Program.cs). Data: {"accessToken", "timeZone",
// "pageSize", "calendars": [{"id", "name", "hexColor", "isDefaultCalendar", "events": [Graph events]}]}.
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace StandIn;

/// <summary>
/// Answers the calendar list, a calendar's stored events that overlap the range, and mailbox
/// settings, pages by the data's pageSize (10 if absent) through $skip links, and, unlike Graph,
/// ignores $top, $select and the Prefer time-zone header.
/// </summary>
public static class GraphStandIn
{
    public static void Map(WebApplication app, JsonNode data)
    {
        var graph = StandInServices.MapBearerGroup(app, "/graph", data);
        var calendars = data["calendars"].AsArray();
        graph.MapGet("/me/calendars", (HttpRequest request) => Page(StandInServices.WithoutEvents(calendars), request, data));

        graph.MapGet("/me/calendars/{id}/calendarView", (string id, string startDateTime, string endDateTime, HttpRequest request) =>
        {
            var calendar = calendars.FirstOrDefault(c => (string)c["id"] == id);
            if (calendar == null)
                return Results.NotFound();
            var from = ParseUtc(startDateTime);
            var to = ParseUtc(endDateTime);
            return Page(calendar["events"].AsArray().Where(e => ToUtc(e["start"]) < to && ToUtc(e["end"]) > from), request, data);
        });

        graph.MapGet("/me/mailboxSettings", () => Results.Json(new { timeZone = (string)data["timeZone"] }));
    }

    private static IResult Page(System.Collections.Generic.IEnumerable<JsonNode> items, HttpRequest request, JsonNode data)
    {
        var pageSize = (int?)data["pageSize"] ?? 10;
        var skip = int.TryParse(request.Query["$skip"], out var s) ? s : 0;
        var all = items.ToArray();
        var page = new JsonObject { ["value"] = new JsonArray(all.Skip(skip).Take(pageSize).Select(item => item.DeepClone()).ToArray()) };
        if (skip + pageSize < all.Length)
        {
            var query = QueryString.Create(request.Query.Where(q => q.Key != "$skip").Append(new("$skip", (skip + pageSize).ToString())));
            page["@odata.nextLink"] = $"{request.Scheme}://{request.Host}{request.PathBase}{request.Path}{query}";
        }
        return Results.Json(page);
    }

    private static DateTime ParseUtc(string time) =>
        DateTime.Parse(time, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);

    private static DateTime ToUtc(JsonNode dateTimeTimeZone) =>
        TimeZoneInfo.ConvertTimeToUtc(DateTime.Parse((string)dateTimeTimeZone["dateTime"], CultureInfo.InvariantCulture),
            TimeZoneInfo.FindSystemTimeZoneById((string)dateTimeTimeZone["timeZone"] ?? "UTC"));
}
