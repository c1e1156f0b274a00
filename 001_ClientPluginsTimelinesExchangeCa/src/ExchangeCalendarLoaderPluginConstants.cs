namespace ClientPlugins.Timelines.ExchangeCalendar;

/// <summary>
/// The source type and timeline type share the same identifier string.
/// </summary>
public class ExchangeCalendarLoaderPluginConstants
{
    public const string SourceTypeName = "ManicTime/ExchangeCalendar";
    public const string TimelineTypeName = "ManicTime/ExchangeCalendar";
}
