/*
 * Tests the Google calendar timeline plug-in against the fixture's web app, reading the calendars
 * a timeline lists with the OAuth token the constructor stores. Each test writes a timeline with
 * key K and its calendars to show, then compares the exact lines of a day view or search, or the
 * error a missing calendar gives.
 */
using ClientPlugins.Timelines.GoogleCalendar;
using Xunit;

namespace Tests;

public class GoogleCalendarTests : IClassFixture<CalendarServicesFixture>
{
    private readonly CalendarServicesFixture host;

    public GoogleCalendarTests(CalendarServicesFixture host)
    {
        this.host = host;
        // The token of timeline key K in the plug-in's token store, as the sign-in leaves it.
        var tokenStore = Path.Combine(host.DataDir, "ClientPlugins.Timelines.GoogleCalendar");
        // xUnit builds a new instance for each test, so this runs before every test. IssuedUtc is
        // always recent, and the one-hour token has not expired.
        Directory.CreateDirectory(tokenStore);
        // The file name follows the type-name-and-key form of the Google.Apis file data store, so
        // the timeline's TimelineKey must be K.
        File.WriteAllText(Path.Combine(tokenStore, "Google.Apis.Auth.OAuth2.Responses.TokenResponse-K"),
            $$"""{"access_token": "google-token", "token_type": "Bearer", "expires_in": 3600, "IssuedUtc": "{{DateTime.UtcNow:o}}"}""");
    }

    private void WriteTimeline(string name, string calendars) =>
        host.WriteTimeline(name, """{"TypeName": "ManicTime/GoogleCalendar", "TimelineKey": "K", "Properties": {"calendarstoshow": [""" + calendars + "]}}");

    [Fact]
    public void PluginRegistersEverythingUnderItsTypeName()
    {
        // The timeline type and the source type are registered under two different names.
        Assert.True(host.Host.Timelines.TimelineTypes.ContainsKey(GoogleCalendarPlugin.TimelineTypeName));
        Assert.True(host.Host.Sources.SourceTypes.ContainsKey(GoogleCalendarPlugin.SourceTypeName));
        Assert.True(host.Host.Sources.AddTimelineViewModelFactories.ContainsKey(GoogleCalendarPlugin.SourceTypeName));
        Assert.IsType<GoogleCalendarDayViewLoader>(host.Host.Sources.DayViewLoaders[GoogleCalendarPlugin.SourceTypeName]);
        Assert.IsType<GoogleCalendarActivityFetcher>(host.Host.Sources.ActivityFetchers[GoogleCalendarPlugin.SourceTypeName]);
    }

    [Fact]
    public void DayViewGivesEachShownCalendarsEventsOverEveryPage()
    {
        WriteTimeline("google", "\"primary\", \"team\", \"other\"");

        // Each calendar's events come as a block with that calendar's name and colour. The team
        // calendar adds no line for this day.
        Assert.Equal("""
            activity 2026-12-14 00:00 - 2026-12-15 00:00 | Holiday | Me #9FE1E7 | inactive
            activity 2026-12-14 09:00 - 2026-12-14 09:15 | Standup (Room 2) | Me #9FE1E7 | active
            activity 2026-12-14 22:00 - 2026-12-15 00:00 | Night shift | Me #9FE1E7 | active
            activity 2026-12-14 12:00 - 2026-12-14 13:00 | Hidden | Other #9E9E9E | active

            """, host.Run("dayview google 2026-12-14 2026-12-15"));
    }

    [Fact]
    public void SearchGoesDayByDayAndAllDayEventsShowOnlyWhereTheyCoverTheDay()
    {
        WriteTimeline("google-search", "\"primary\", \"team\"");

        // The all-day Trip appears once for each day it covers. Night shift starts the first day
        // with its part after midnight.
        Assert.Equal("""
            activity 2026-12-15 00:00 - 2026-12-16 00:00 | Trip | Me #9FE1E7 | inactive
            activity 2026-12-15 00:00 - 2026-12-15 02:00 | Night shift | Me #9FE1E7 | active
            activity 2026-12-16 00:00 - 2026-12-17 00:00 | Trip | Me #9FE1E7 | inactive
            activity 2026-12-16 15:00 - 2026-12-16 16:00 | Retro | Team #FF0000 | active

            """, host.Run("search google-search 2026-12-15 2026-12-17"));
    }

    [Fact]
    public void CalendarTheAccountDoesNotHaveIsReported()
    {
        // A calendar the account lacks makes the whole run fail with Google's 404, rather than
        // just leaving out lines.
        WriteTimeline("google-missing", "\"primary\", \"missing\"");

        Assert.StartsWith("error: Google Calendar answered 404", host.Run("dayview google-missing 2026-12-14 2026-12-15"));
    }
}
