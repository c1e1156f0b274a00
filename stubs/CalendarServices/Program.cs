// Stand-in for the calendar servers the plug-ins call: Microsoft Graph (Office 365), Google Calendar
// REST and EWS. It reads its calendars and events from the JSON file it is given, checks the
// credentials, filters by the requested time range and pages as the real APIs do.
using System.Globalization;
using System.Text.Json.Nodes;

namespace CalendarServices;

public static class CalendarServicesApp
{
    /// <summary>dotnet run --project stubs/CalendarServices -- DATA_FILE --urls URL[;URL]</summary>
    public static void Main(string[] args) => Build(args[0], args.Skip(1).ToArray()).Run();

    public static WebApplication Build(string dataFile, string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        JsonNode Data() => JsonNode.Parse(File.ReadAllText(dataFile))!;
        Graph.Map(app, () => Data()["graph"]!);
        Google.Map(app, () => Data()["google"]!);
        return app;
    }

    /// <summary>The bearer token of the request, or null.</summary>
    public static string? BearerToken(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ") ? header["Bearer ".Length..] : null;
    }

    /// <summary>A time as the data file writes it (no offset means UTC).</summary>
    public static DateTime ParseTime(string? text) =>
        DateTime.Parse(text!, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);

    /// <summary>One page of items and the offset of the next page, if any.</summary>
    public static (JsonNode[] Page, int? Next) Page(IEnumerable<JsonNode> items, int skip, int pageSize)
    {
        var all = items.ToArray();
        var page = all.Skip(skip).Take(pageSize).Select(i => i.DeepClone()).ToArray();
        return (page, skip + pageSize < all.Length ? skip + pageSize : null);
    }
}
