/*
 * Turns Google Calendar events for one timeline and time range into plugin activities grouped by
 * calendar. GetEvents blocks on the service's asynchronous fetch and makes one group per returned
 * calendar with the supplied factory. It then maps that calendar's events to activities that point
 * at the group. Timed events are clipped to the requested range, while all-day events are kept
 * only when they span it and are then stretched over it.
 */
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using ManicTime.GoogleCalendar;
using System;
using System.Linq;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarImporter
    {
        private readonly GoogleCalendarService googleCalendarService;
        private readonly GlobalAppSettings globalAppSettings;

        public GoogleCalendarImporter(GoogleCalendarService googleCalendarService,
            GlobalAppSettings globalAppSettings)
        {
            this.googleCalendarService = googleCalendarService;
            this.globalAppSettings = globalAppSettings;
        }

        public Activity[] GetEvents(string timelineKey,
            Func<Group> createGroup,
            Func<Activity> createActivity,
            string[] calendarIds,
            DateTime from,
            DateTime to)
        {
            // Result waits synchronously, so the calling thread blocks until every calendar is
            // loaded, and a faulted fetch surfaces here as an exception.
            return googleCalendarService.GetCalendarEvents(timelineKey, from, to, calendarIds).Result
                .SelectMany(calendarEventGroup =>
                {
                    var group = createGroup();
                    group.SourceId = calendarEventGroup.Id;
                    group.DisplayName = calendarEventGroup.Title;
                    group.DisplayKey = group.DisplayName;
                    group.Color = calendarEventGroup.Color;
                    // A fresh settings snapshot is read for each calendar group, and its shift is
                    // used only to align the all-day filter boundaries.
                    var dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();

                    return calendarEventGroup.CalendarEvents
                        .Where(x =>
                        {
                            // An all-day event passes only if it starts no later than the shifted
                            // start date of from and ends at or after the shifted start date of
                            // to, so it must cover the whole range; timed events always pass.
                            if (x.IsAllDay)
                            {
                                if (DateTimeHelper.FromUnshiftedDateTime(x.StartTime.DateTime) > from.AsStartDate(dayStartShift))
                                {
                                    return false;
                                }

                                return DateTimeHelper.FromUnshiftedDateTime(x.EndTime.DateTime) >= to.AsStartDate(dayStartShift);
                            }
                            return true;
                        })
                        .Select(x =>
                        {
                            var activity = createActivity();
                            // Prefixing the calendar id ties the activity id to its calendar.
                            activity.SourceId = $"{group.SourceId}{x.Id}";
                            // A location, when present, is appended in parentheses, so summary
                            // Standup with location Room 4 gives Standup (Room 4).
                            activity.DisplayName = $"{x.Summary}{(string.IsNullOrEmpty(x.Location) ? "" : $" ({x.Location})")}";
                            activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(x.Description);
                            activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(x.Description);
                            activity.Group = group;

                            if (x.IsAllDay)
                            {
                                // An all-day event fills the whole requested range and is marked
                                // inactive.
                                activity.StartTime = from;
                                activity.EndTime = to;
                                activity.IsActive = false;
                            }
                            else
                            {
                                // Timed events are clipped to the range, so an event from 08:00 to
                                // 10:00 with from 09:00 and to 17:00 yields 09:00 to 10:00.
                                activity.StartTime = from > x.StartTime.DateTime ? from : x.StartTime.DateTime;
                                activity.EndTime = to < x.EndTime.DateTime ? to : x.EndTime.DateTime;
                            }

                            return activity;
                        });
                })
                .ToArray();
        }
    }
}
