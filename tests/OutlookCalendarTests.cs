/*
 * Tests the Outlook calendar plug-in: its registration, the COM error that its day view and search
 * report here, and how its group list maps category names onto groups with one replaceable
 * default.
 */
using ClientPlugins.Timelines.OutlookCalendar;
using Finkit.ManicTime.Plugins.Groups;
using Xunit;

namespace Tests;

public class OutlookCalendarTests(HostFixture host) : IClassFixture<HostFixture>
{
    [Fact]
    public void PluginRegistersItsTypeAndTheDayViewReachesTheImporter()
    {
        Assert.True(host.Host.Timelines.TimelineTypes.ContainsKey(OutlookCalendarPlugin.TimelineTypeName));
        Assert.True(host.Host.Sources.AddTimelineViewModelFactories.ContainsKey(OutlookCalendarPlugin.SourceTypeName));
        Directory.CreateDirectory(Path.Combine(host.DataDir, "timelines"));
        File.WriteAllText(Path.Combine(host.DataDir, "timelines", "outlook.json"),
            """{"TypeName": "ManicTime/OutlookCalendar", "Properties": {"OutlookCalendars": [{"Name": "Calendar", "Color": 1}]}}""");

        // Day view and search give the same error, so both reach the importer.
        Assert.Equal("error: COM (Outlook.Application) is available on Windows only.\n", host.Run("dayview outlook 2026-12-14 2026-12-15"));
        Assert.Equal("error: COM (Outlook.Application) is available on Windows only.\n", host.Run("search outlook 2026-12-14 2026-12-14"));
    }

    [Fact]
    public void GroupsFallBackToTheOneDefaultGroup()
    {
        var groups = new OutlookGroups();
        // With no default group, an unknown name throws.
        Assert.Throws<Exception>(() => groups.GetGroup("Work"));

        var work = new Group { DisplayName = "Work" };
        groups.Add(work);
        groups.SetDefaultGroup(new Group { DisplayName = "First calendar" });
        var calendar = new Group { DisplayName = "Second calendar" };
        // The second SetDefaultGroup replaces the first, so Count is 2: Work and one default.
        groups.SetDefaultGroup(calendar);

        Assert.Equal(2, groups.Count);
        // "Work; Travel" finds Work, but lower-case "work" and an empty name both fall to the
        // default.
        Assert.Same(work, groups.GetGroup("Work; Travel"));
        Assert.Same(calendar, groups.GetGroup("work"));
        Assert.Same(calendar, groups.GetGroup(""));
        // The mapping gives no colour for 26.
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(26));
    }
}
