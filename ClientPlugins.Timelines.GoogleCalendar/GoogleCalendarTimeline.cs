using System;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    /// <summary>A Google calendar timeline; its TimelineKey names its token in the token store.</summary>
    public class GoogleCalendarTimeline : Timeline
    {
        /// <summary>The ids of the calendars shown.</summary>
        public string[] CalendarsToShow
        {
            get { return GetPropertyValueOrDefault<string[]>("calendarstoshow"); }
            set { Properties["calendarstoshow"] = value; }
        }

        public GoogleCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
            : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }

    /// <summary>A calendar of the account, as the wizard lists it.</summary>
    public class GoogleCalendarListItem
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool IsChecked { get; set; }
    }
}
