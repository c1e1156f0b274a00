// Stand-in for Microsoft Graph v1.0 (part of the calendar services stand-in): calendars, a calendar's
// calendar view between two times with @odata.nextLink paging, and the mailbox time zone.
using System.Text.Json.Nodes;

namespace CalendarServices;

public static class Graph
{
    public static void Map(WebApplication app, Func<JsonNode> data)
    {
        var graph = app.MapGroup("/graph").AddEndpointFilter(async (context, next) =>
            CalendarServicesApp.BearerToken(context.HttpContext.Request) == (string?)data()["accessToken"]
                ? await next(context)
                : Results.Json(Error("InvalidAuthenticationToken", "Access token is invalid."), statusCode: 401));

        graph.MapGet("/me/calendars", () => new JsonObject
        {
            ["value"] = new JsonArray(CalendarServicesApp.Calendars(data()).Select(c => (JsonNode)new JsonObject
            {
                ["id"] = (string?)c["id"],
                ["name"] = (string?)c["name"],
                ["hexColor"] = (string?)c["hexColor"] ?? "",
                ["isDefaultCalendar"] = (bool?)c["isDefaultCalendar"] ?? false
            }).ToArray())
        });

        // Only timeZone is returned here, whereas Graph's mailboxSettings also carries language,
        // working hours and automatic replies.
        graph.MapGet("/me/mailboxSettings", () => new JsonObject { ["timeZone"] = (string?)data()["timeZone"] });

        graph.MapGet("/me/calendars/{id}/calendarView", (HttpRequest request, string id, string startDateTime, string endDateTime, int? skip) =>
        {
            var calendar = CalendarServicesApp.Calendars(data()).FirstOrDefault(c => (string?)c["id"] == id);
            if (calendar == null)
                return Results.Json(Error("ErrorItemNotFound", "The specified object was not found in the store."), statusCode: 404);

            var events = CalendarServicesApp.Events(calendar, CalendarServicesApp.ParseTime(startDateTime), CalendarServicesApp.ParseTime(endDateTime), Time);
            var (page, next) = CalendarServicesApp.Page(events, skip ?? 0, (int?)data()["pageSize"] ?? 10);
            var result = new JsonObject { ["value"] = new JsonArray(page) };
            if (next != null)
                result["@odata.nextLink"] = $"{request.Scheme}://{request.Host}{request.PathBase}{request.Path}?startDateTime={startDateTime}&endDateTime={endDateTime}&skip={next}";
            return Results.Json(result);
        });
    }

    /// <summary>An event time ({dateTime, timeZone}); the data file keeps them in UTC.</summary>
    private static DateTime Time(JsonNode? time) => CalendarServicesApp.ParseTime((string?)time?["dateTime"]);

    private static JsonObject Error(string code, string message) => new() { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } };
}
