// Stand-in for Google Calendar's calendar list and events (see Program.cs). Data: {"accessToken", "calendars":
// [{"id", "summary", "backgroundColor", "events": [{"id", "summary", "location", "description", "start", "end"}]}]},
// start and end being {"date"} or {"dateTime"} as the calendar's clock shows it, the calendar being in this
// machine's time zone; answers give times with their offset.
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace StandIn;

public static class GoogleStandIn
{
    public static void Map(WebApplication app, JsonNode data)
    {
        var google = StandInServices.MapBearerGroup(app, "/google/calendar/v3", data);
        var calendars = data["calendars"].AsArray();
        google.MapGet("/users/me/calendarList", () => Results.Json(new JsonObject { ["items"] = new JsonArray(StandInServices.WithoutEvents(calendars).ToArray()) }));

        // One item per event: the data holds single events only.
        google.MapGet("/calendars/{id}/events", (string id, string timeMin, string timeMax) =>
        {
            var calendar = calendars.FirstOrDefault(c => (string)c["id"] == id);
            if (calendar == null)
                return Results.NotFound();
            var from = DateTimeOffset.Parse(timeMin, CultureInfo.InvariantCulture);
            var to = DateTimeOffset.Parse(timeMax, CultureInfo.InvariantCulture);
            var items = calendar["events"].AsArray()
                .Where(e => Time(e["start"]) < to && Time(e["end"]) > from)
                .Select(e =>
                {
                    var item = e.DeepClone().AsObject();
                    foreach (var end in new[] { "start", "end" }.Where(end => item[end]["dateTime"] != null))
                        item[end]["dateTime"] = Time(item[end]).ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
                    return (JsonNode)item;
                });
            return Results.Json(new JsonObject { ["items"] = new JsonArray(items.ToArray()) });
        });
    }

    private static DateTimeOffset Time(JsonNode time) =>
        new(DateTime.Parse((string)(time["dateTime"] ?? time["date"]), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal));
}
