namespace ClientPlugins.Timelines.ExchangeCalendar;

/// <summary>
/// The source type and timeline type share the same identifier string.
/// </summary>
public class ExchangeCalendarConstants
{
    public const string SourceTypeName = "ManicTime/ExchangeCalendar";
    public const string TimelineTypeName = "ManicTime/ExchangeCalendar";

    /// <summary>The one name that the timeline, its entities, the source type, the loader and the fetcher are registered under.</summary>
    public const string TypeName = TimelineTypeName;

    /// <summary>The timelines' colour, as the wizard's default colour.</summary>
    public const string ColorCode = "#40759E";

    public const int SourceTypeOrderNumber = 10;

    /// <summary>The legacy path's timeline properties: the Exchange username and the protected password.</summary>
    public const string ExchangeUsernamePropertyName = "exchangeusername";
    public const string ExchangePasswordPropertyName = "exchangepassword";
}
