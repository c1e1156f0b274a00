using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ManicTime.Office365Calendar.Models
{
    /// <summary>A Graph calendar.</summary>
    public class Office365CalendarData
    {
        public string Id { get; set; }
        public string Name { get; set; }

        private string _color;

        /// <summary>"#RRGGBB", or null when the calendar has no colour of its own (Graph sends "").</summary>
        [JsonProperty("hexColor")]
        public string Color
        {
            get => _color;
            set => _color = string.IsNullOrEmpty(value) ? null : value;
        }

        [JsonProperty("isDefaultCalendar")]
        public bool IsDefault { get; set; }
    }

    /// <summary>A Graph event, as the calendar view returns it.</summary>
    public class CalendarItem
    {
        public string Id { get; set; }
        public string Subject { get; set; }
        public bool IsAllDay { get; set; }
        public DateTimeTimeZone Start { get; set; }
        public DateTimeTimeZone End { get; set; }
        public Location Location { get; set; }
        public List<string> Categories { get; set; }
    }

    /// <summary>A time without offset and the time zone it is in.</summary>
    public class DateTimeTimeZone
    {
        public DateTime DateTime { get; set; }
        public string TimeZone { get; set; }
    }

    public class Location
    {
        public string DisplayName { get; set; }
    }

    /// <summary>The mailbox's time zone setting.</summary>
    public class Office365TimeZone
    {
        public string TimeZone { get; set; }
    }

    public class CalendarWithItems
    {
        public CalendarWithItems(Office365CalendarData calendarData, CalendarItem[] items)
        {
            CalendarData = calendarData;
            Items = items;
        }

        public Office365CalendarData CalendarData { get; }
        public CalendarItem[] Items { get; }
    }

    public class CalendarItemTimes
    {
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
    }
}
