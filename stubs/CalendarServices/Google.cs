// Stand-in for the Google Calendar v3 REST API (part of the calendar services stand-in): the calendar
// list (no backgroundColor for a calendar without one in the data) and a calendar's single events between
// timeMin and timeMax, paged with pageToken.
using System.Text.Json.Nodes;

namespace CalendarServices;

public static class Google
{
    public static void Map(WebApplication app, Func<JsonNode> data)
    {
        var google = app.MapGroup("/google/calendar/v3").AddEndpointFilter(async (context, next) =>
            CalendarServicesApp.BearerToken(context.HttpContext.Request) == (string?)data()["accessToken"]
                ? await next(context)
                : Results.Json(Error(401, "Invalid Credentials"), statusCode: 401));

        google.MapGet("/users/me/calendarList", (string? pageToken) =>
            PageResult(CalendarServicesApp.Calendars(data()).Select(c =>
            {
                var entry = new JsonObject { ["id"] = (string?)c["id"], ["summary"] = (string?)c["summary"] };
                if (c["backgroundColor"] != null)
                    entry["backgroundColor"] = (string?)c["backgroundColor"];
                return (JsonNode)entry;
            }), pageToken, data()));

        google.MapGet("/calendars/{calendarId}/events", (string calendarId, string timeMin, string timeMax, string? pageToken) =>
        {
            var calendar = CalendarServicesApp.Calendars(data()).FirstOrDefault(c => (string?)c["id"] == calendarId);
            if (calendar == null)
                return Results.Json(Error(404, "Not Found"), statusCode: 404);

            return PageResult(CalendarServicesApp.Events(calendar, CalendarServicesApp.ParseTime(timeMin), CalendarServicesApp.ParseTime(timeMax), Time), pageToken, data());
        });
    }

    private static IResult PageResult(IEnumerable<JsonNode> items, string? pageToken, JsonNode data)
    {
        var (page, next) = CalendarServicesApp.Page(items, int.Parse(pageToken ?? "0"), (int?)data["pageSize"] ?? 10);
        var result = new JsonObject { ["items"] = new JsonArray(page) };
        if (next != null)
            result["nextPageToken"] = next.ToString();
        return Results.Json(result);
    }

    /// <summary>An event time: {dateTime} with an offset, or {date} for an all-day event (taken as UTC midnight).</summary>
    private static DateTime Time(JsonNode? time) => CalendarServicesApp.ParseTime((string?)time?["dateTime"] ?? (string?)time?["date"]);

    private static JsonObject Error(int code, string message) => new() { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } };
}
