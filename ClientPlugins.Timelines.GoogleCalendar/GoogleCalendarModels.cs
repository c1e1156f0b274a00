using System;
using System.Collections.Generic;

namespace ManicTime.GoogleCalendar
{
    /// <summary>One calendar and its events in the requested range.</summary>
    public class GoogleCalendarEventGroup
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public int Color { get; set; }
        public List<GoogleCalendarEvent> CalendarEvents { get; set; } = new();
    }

    public class GoogleCalendarEvent
    {
        public string Id { get; set; }
        public string Summary { get; set; }
        public string Location { get; set; }
        public string Description { get; set; }
        public bool IsAllDay { get; set; }

        /// <summary>Timed events on this machine's clock; all-day events at midnight of their (end-exclusive) dates.</summary>
        public DateTimeOffset StartTime { get; set; }
        public DateTimeOffset EndTime { get; set; }
    }
}
