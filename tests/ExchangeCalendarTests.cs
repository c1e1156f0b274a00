/*
 * Tests the calendar timeline plug-in against the fixture's web app. With a token it reads the
 * selected calendars through Graph, and with a user name and a protected password it reads through
 * EWS. Each test writes a timeline file under its own name, runs a day view or a search over it,
 * and compares the exact lines: time range, subject, group, colour, and whether the item is
 * active. Errors come out as an "error:" line.
 */
using ClientPlugins.Timelines.ExchangeCalendar;
using Xunit;

namespace Tests;

public class ExchangeCalendarTests(CalendarServicesFixture host) : IClassFixture<CalendarServicesFixture>
{
    private static string Timeline(string properties) => """{"TypeName": "ManicTime/ExchangeCalendar", "Properties": {""" + properties + "}}";

    /// <summary>
    /// The Graph credentials: an access token the server accepts, a validity far in the future and
    /// a token cache.
    /// </summary>
    private const string Token = "\"accesstoken\": \"graph-token\", \"validuntilutc\": \"2099-01-01T00:00:00Z\", \"serializedtokencache\": [1, 2]";

    [Fact]
    public void PluginRegistersEverythingUnderOneTypeName()
    {
        // The timeline type, source type, view-model factory, day-view loader and activity fetcher
        // are all keyed by the one TypeName.
        Assert.True(host.Host.Timelines.TimelineTypes.ContainsKey(ExchangeCalendarConstants.TypeName));
        Assert.True(host.Host.Sources.SourceTypes.ContainsKey(ExchangeCalendarConstants.TypeName));
        Assert.True(host.Host.Sources.AddTimelineViewModelFactories.ContainsKey(ExchangeCalendarConstants.TypeName));
        Assert.IsType<ExchangeCalendarDayViewLoader>(host.Host.Sources.DayViewLoaders[ExchangeCalendarConstants.TypeName]);
        Assert.IsType<ExchangeCalendarActivityFetcher>(host.Host.Sources.ActivityFetchers[ExchangeCalendarConstants.TypeName]);
    }

    [Fact]
    public void DayViewGroupsTheSelectedCalendarsItems()
    {
        host.WriteTimeline("selected", Timeline(Token + ", \"selectedcalendars\": [\"work\", \"home\"]"));

        // Items come grouped by calendar, in the selected order. The all-day item is inactive and
        // fills the day. "Late" stops at the range's end, although the search shows it running
        // past midnight.
        Assert.Equal("""
            activity 2026-12-14 00:00 - 2026-12-15 00:00 | Offsite | Work #FF8000 | inactive
            activity 2026-12-14 09:00 - 2026-12-14 10:00 | Sync @ Room 1 [A, B] | Work #FF8000 | active
            activity 2026-12-14 23:00 - 2026-12-15 00:00 | Late | Work #FF8000 | active
            activity 2026-12-14 16:00 - 2026-12-14 17:00 | Dentist | Home #9E9E9E | active

            """, host.Run("dayview selected 2026-12-14 2026-12-15"));
    }

    [Fact]
    public void SearchGoesDayByDayAndAllDayItemsShowOnTheirFirstDayOnly()
    {
        host.WriteTimeline("search", Timeline(Token + ", \"selectedcalendars\": [\"work\"]"));

        // The range starts the day after the all-day item, which is absent, while the part of
        // "Late" after midnight shows on the next day.
        Assert.Equal("""
            activity 2026-12-15 00:00 - 2026-12-15 01:00 | Late | Work #FF8000 | active
            activity 2026-12-16 13:00 - 2026-12-16 14:00 | Review | Work #FF8000 | active

            """, host.Run("search search 2026-12-15 2026-12-17"));
    }

    [Fact]
    public void WithoutSelectedCalendarsTheDefaultCalendarGoesIntoTheDefaultGroup()
    {
        host.WriteTimeline("default", Timeline(Token));

        // With no selected calendars the group is "Calendar", in grey.
        Assert.Contains("activity 2026-12-14 09:00 - 2026-12-14 10:00 | Sync @ Room 1 [A, B] | Calendar #9E9E9E | active", host.Run("dayview default 2026-12-14 2026-12-15"));
    }

    [Fact]
    public void MissingCredentialsAndAWrongTokenAreReportedThroughTheCallback()
    {
        host.WriteTimeline("none", Timeline("\"selectedcalendars\": [\"work\"]"));
        // Only the token differs from a working timeline, so the 401 comes from the token.
        host.WriteTimeline("wrong", Timeline(Token.Replace("graph-token", "stale") + ", \"selectedcalendars\": [\"work\"]"));

        // No credentials at all give the plug-in's own text, not a server answer.
        Assert.Equal($"error: {ExchangeCalendarTexts.LoginInfoOutdated}\n", host.Run("dayview none 2026-12-14 2026-12-15"));
        Assert.StartsWith("error: Microsoft Graph answered 401", host.Run("dayview wrong 2026-12-14 2026-12-15"));
    }

    /// <summary>
    /// The password is written in its protected form and no token is given; with these the timeline
    /// is read through EWS.
    /// </summary>
    private static string Legacy(string password) =>
        Timeline($"\"exchangeusername\": \"user@example.com\", \"exchangepassword\": \"{Finkit.ManicTime.Shared.Helpers.PasswordProtection.Protect(password)}\"");

    [Fact]
    public void LegacyDayViewReadsTheCalendarThroughEws()
    {
        host.WriteTimeline("legacy", Legacy("secret"));

        Assert.Equal("""
            activity 2026-12-14 00:00 - 2026-12-15 00:00 | Conference | Calendar #9E9E9E | inactive
            activity 2026-12-14 09:00 - 2026-12-14 10:30 | Planning @ Room 3 [A, B] | Calendar #9E9E9E | active
            activity 2026-12-14 23:00 - 2026-12-15 00:00 | Late call | Calendar #9E9E9E | active

            """, host.Run("dayview legacy 2026-12-14 2026-12-15"));
    }

    [Fact]
    public void LegacySearchLeavesOutItemsOfTheWiderFetchAndAWrongPasswordIsReported()
    {
        host.WriteTimeline("legacy-search", Legacy("secret"));
        host.WriteTimeline("legacy-wrong", Legacy("wrong"));

        // Only items in the requested days appear, even though the fetch covers a wider span.
        Assert.Equal("""
            activity 2026-12-15 00:00 - 2026-12-15 01:00 | Late call | Calendar #9E9E9E | active
            activity 2026-12-16 13:00 - 2026-12-16 14:00 | Review @ Room 4 | Calendar #9E9E9E | active

            """, host.Run("search legacy-search 2026-12-15 2026-12-17"));
        // A wrong password gives the HTTP client's unauthorized message.
        Assert.StartsWith("error: The HTTP request is unauthorized", host.Run("dayview legacy-wrong 2026-12-14 2026-12-15"));
    }
}
