// Stand-in for Exchange Web Services (part of the calendar services stand-in): FindItem with a calendar
// view over HTTPS only, with Basic authentication, answering the calendar items inside the view's range.
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace CalendarServices;

public static class Ews
{
    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    private static readonly XNamespace Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
    private static readonly XNamespace Types = "http://schemas.microsoft.com/exchange/services/2006/types";

    public static void Map(WebApplication app, Func<JsonNode> data)
    {
        app.MapPost("/EWS/Exchange.asmx", async (HttpRequest request, HttpResponse response) =>
        {
            if (!request.IsHttps)
                return Results.StatusCode(403);

            var ews = data();
            var expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{(string?)ews["username"]}:{(string?)ews["password"]}"));
            if (request.Headers.Authorization.ToString() != expected)
            {
                response.Headers.WWWAuthenticate = "Basic realm=\"EWS\"";
                return Results.StatusCode(401);
            }

            var envelope = await XDocument.LoadAsync(request.Body, LoadOptions.None, request.HttpContext.RequestAborted);
            var view = envelope.Descendants(Messages + "CalendarView").FirstOrDefault();
            return Results.Content(new XDocument(new XElement(Soap + "Envelope", new XElement(Soap + "Body",
                new XElement(Messages + "FindItemResponse",
                    new XAttribute(XNamespace.Xmlns + "m", Messages), new XAttribute(XNamespace.Xmlns + "t", Types),
                    new XElement(Messages + "ResponseMessages", view == null ? Error() : Success(view, ews)))))).ToString(), "text/xml; charset=utf-8");
        });
    }

    /// <summary>
    /// This stub answers any FindItem without a CalendarView element with this error, while
    /// Exchange Web Services also serves other views, such as IndexedPageItemView.
    /// </summary>
    private static XElement Error() =>
        new(Messages + "FindItemResponseMessage", new XAttribute("ResponseClass", "Error"),
            new XElement(Messages + "MessageText", "Only a calendar view is served."),
            new XElement(Messages + "ResponseCode", "ErrorInvalidRequest"));

    private static XElement Success(XElement view, JsonNode ews)
    {
        var from = CalendarServicesApp.ParseTime((string?)view.Attribute("StartDate"));
        var to = CalendarServicesApp.ParseTime((string?)view.Attribute("EndDate"));
        var items = (ews["items"]?.AsArray() ?? [])
            .Where(i => CalendarServicesApp.ParseTime((string?)i!["start"]) < to && CalendarServicesApp.ParseTime((string?)i!["end"]) > from)
            .OrderBy(i => CalendarServicesApp.ParseTime((string?)i!["start"]))
            .Take((int?)view.Attribute("MaxEntriesReturned") ?? int.MaxValue)
            .Select(i => new XElement(Types + "CalendarItem",
                new XElement(Types + "ItemId", new XAttribute("Id", (string?)i!["id"] ?? "")),
                new XElement(Types + "Subject", (string?)i["subject"]),
                i["categories"] is JsonArray categories ? new XElement(Types + "Categories", categories.Select(c => new XElement(Types + "String", (string?)c))) : null,
                new XElement(Types + "Start", CalendarServicesApp.ParseTime((string?)i["start"]).ToString("yyyy-MM-ddTHH:mm:ssZ")),
                new XElement(Types + "End", CalendarServicesApp.ParseTime((string?)i["end"]).ToString("yyyy-MM-ddTHH:mm:ssZ")),
                new XElement(Types + "IsAllDayEvent", (bool?)i["isAllDayEvent"] == true ? "true" : "false"),
                i["location"] != null ? new XElement(Types + "Location", (string?)i["location"]) : null))
            .ToArray();
        return new XElement(Messages + "FindItemResponseMessage", new XAttribute("ResponseClass", "Success"),
            new XElement(Messages + "ResponseCode", "NoError"),
            new XElement(Messages + "RootFolder", new XAttribute("TotalItemsInView", items.Length), new XAttribute("IncludesLastItemInRange", "true"),
                new XElement(Types + "Items", items)));
    }
}
