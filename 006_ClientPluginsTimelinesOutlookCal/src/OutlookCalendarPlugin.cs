using Finkit.ManicTime.Shared.Plugins;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    /// Marker type exposing the plugin's name resource key and the identifiers for the source and
    /// timeline types.
    /// </summary>
    [Plugin]
    public class OutlookCalendarPlugin
    {
        private const string OutlookCalendarPluginName = "ManicTime.Plugin.OutlookCalendar.Name";

        public const string SourceTypeName = "ManicTime/OutlookCalendar";
        public const string TimelineTypeName = "ManicTime/OutlookCalendar";
    }
}
