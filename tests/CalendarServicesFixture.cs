/*
 * Starts the calendar web app in process on loopback, next to the host, and points the three
 * calendar plug-ins at it through environment variables. Port 0 lets the system choose free ports.
 * After StartAsync, Urls holds the bound addresses, so they can only be read then.
 */
using CalendarServices;

namespace Tests;

/// <summary>The host, with the calendar services stand-in started in process on loopback.</summary>
public class CalendarServicesFixture : HostFixture
{
    private readonly WebApplication _services;

    public CalendarServicesFixture()
    {
        _services = CalendarServicesApp.Build(Path.Combine(AppContext.BaseDirectory, "calendar-services.json"), ["--urls", "http://127.0.0.1:0;https://127.0.0.1:0"]);
        _services.StartAsync().GetAwaiter().GetResult();
        var url = _services.Urls.First(u => u.StartsWith("http:"));
        // Only the EWS address uses the https binding. Graph and Google get the http one.
        Environment.SetEnvironmentVariable("EXCHANGE_EWS_URL", _services.Urls.First(u => u.StartsWith("https:")) + "/EWS/Exchange.asmx");
        Environment.SetEnvironmentVariable("OFFICE365_GRAPH_URL", url + "/graph");
        Environment.SetEnvironmentVariable("GOOGLE_CALENDAR_URL", url + "/google/calendar/v3");
        Directory.CreateDirectory(Path.Combine(DataDir, "timelines"));
    }

    public void WriteTimeline(string name, string json) => File.WriteAllText(Path.Combine(DataDir, "timelines", name + ".json"), json);

    public override void Dispose()
    {
        // The services stop before the base Dispose deletes DATA.
        _services.StopAsync().GetAwaiter().GetResult();
        base.Dispose();
    }
}
