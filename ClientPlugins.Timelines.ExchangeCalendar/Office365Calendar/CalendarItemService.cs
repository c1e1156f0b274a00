using System;
using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar
{
    public static class CalendarItemService
    {
        /// <summary>
        /// The item's start and end in the mailbox time zone, clipped to from..to; null when the item lies
        /// outside that range.
        /// </summary>
        public static CalendarItemTimes GetTimes(CalendarItem item, TimeZoneInfo mailboxTimeZone, DateTime from, DateTime to)
        {
            var start = ToMailboxTime(item.Start, mailboxTimeZone);
            var end = ToMailboxTime(item.End, mailboxTimeZone);
            if (end <= from || start >= to)
                return null;

            return new CalendarItemTimes
            {
                StartTime = start < from ? from : start,
                EndTime = end > to ? to : end
            };
        }

        private static DateTime ToMailboxTime(DateTimeTimeZone time, TimeZoneInfo mailboxTimeZone) =>
            TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(time.DateTime, DateTimeKind.Unspecified),
                TimeZoneInfo.FindSystemTimeZoneById(time.TimeZone ?? "UTC"), mailboxTimeZone);
    }
}
