// Stand-in for Exchange Web Services' FindItem on the calendar (see Program.cs). Data: {"email", "password",
// "items": [{"id", "subject", "start", "end", "isAllDayEvent", "location", "categories"}]}, times as the
// mailbox's clock shows them, the mailbox being in this machine's time zone; answers give them in UTC.
using System;
using System.Globalization;
using System.Linq;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace StandIn;

public static class EwsStandIn
{
    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    private static readonly XNamespace M = "http://schemas.microsoft.com/exchange/services/2006/messages";
    private static readonly XNamespace T = "http://schemas.microsoft.com/exchange/services/2006/types";

    public static void Map(WebApplication app, JsonNode data)
    {
        app.MapPost("/ews/exchange.asmx", async (HttpContext context) =>
        {
            if (!AuthenticationHeaderValue.TryParse(context.Request.Headers.Authorization, out var authorization) || authorization.Scheme != "Basic")
            {
                context.Response.Headers.WWWAuthenticate = "Basic realm=\"EWS\"";
                return Results.StatusCode(401);
            }
            var request = await XDocument.LoadAsync(context.Request.Body, LoadOptions.None, context.RequestAborted);
            var findItem = request.Descendants(M + "FindItem").Single();
            // Any other folder gets ErrorFolderNotFound in this stub, whereas Exchange Web
            // Services also searches other folders, such as the inbox.
            if ((string)findItem.Descendants(T + "DistinguishedFolderId").Single().Attribute("Id") != "calendar")
                return Respond("Error", "ErrorFolderNotFound", "Only the calendar folder is served.", null);
            // Wrong credentials get a SOAP ErrorAccessDenied answer here, whereas Exchange Web
            // Services refuses them with HTTP 401.
            if (Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Parameter ?? "")) != $"{data["email"]}:{data["password"]}")
                return Respond("Error", "ErrorAccessDenied", "The e-mail address or password is not valid.", null);

            var view = findItem.Element(M + "CalendarView");
            var from = ParseLocal((string)view.Attribute("StartDate"));
            var to = ParseLocal((string)view.Attribute("EndDate"));
            // ItemShape is ignored, so every item gets these same fields, whereas Exchange Web
            // Services returns the ones the shape asks for.
            var items = data["items"].AsArray()
                .Where(item => ParseLocal((string)item["start"]) < to && ParseLocal((string)item["end"]) > from)
                .OrderBy(item => ParseLocal((string)item["start"]))
                .Take((int?)view.Attribute("MaxEntriesReturned") ?? int.MaxValue)
                .Select(item => new XElement(T + "CalendarItem",
                    new XElement(T + "ItemId", new XAttribute("Id", (string)item["id"])),
                    new XElement(T + "Subject", (string)item["subject"]),
                    item["categories"] is JsonArray categories ? new XElement(T + "Categories", categories.Select(c => new XElement(T + "String", (string)c))) : null,
                    new XElement(T + "Start", Utc((string)item["start"])),
                    new XElement(T + "End", Utc((string)item["end"])),
                    new XElement(T + "IsAllDayEvent", (bool?)item["isAllDayEvent"] ?? false),
                    new XElement(T + "Location", (string)item["location"])));
            // This RootFolder has no TotalItemsInView or IncludesLastItemInRange attributes, which
            // Exchange Web Services sets on it.
            return Respond("Success", "NoError", null, new XElement(M + "RootFolder", new XElement(T + "Items", items)));
        });
    }

    private static IResult Respond(string responseClass, string responseCode, string messageText, XElement rootFolder) =>
        Results.Text(new XDocument(new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "s", Soap),
            new XElement(Soap + "Body",
                new XElement(M + "FindItemResponse", new XAttribute(XNamespace.Xmlns + "m", M), new XAttribute(XNamespace.Xmlns + "t", T),
                    new XElement(M + "ResponseMessages",
                        new XElement(M + "FindItemResponseMessage", new XAttribute("ResponseClass", responseClass),
                            messageText == null ? null : new XElement(M + "MessageText", messageText),
                            new XElement(M + "ResponseCode", responseCode),
                            rootFolder)))))).ToString(), "text/xml; charset=utf-8");

    private static DateTime ParseLocal(string time) => DateTime.Parse(time, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);

    private static string Utc(string localTime) => ParseLocal(localTime).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
}
