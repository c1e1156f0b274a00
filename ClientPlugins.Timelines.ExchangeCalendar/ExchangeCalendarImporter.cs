/*
 * Converts calendar events that overlap a from..to window into timeline Activity objects, fetching
 * them one of two ways. The public GetEvents uses the legacy Exchange service when the timeline
 * stores both a username and a protected password, and otherwise uses the Office 365 service when
 * an access token is present; with neither, it throws. Both fetches ask for one extra day on each
 * side of the window, and the mapping methods then drop items that fall outside it. All-day items
 * are kept only when their start equals the shifted start of from, and they become inactive
 * activities spanning the whole window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Exchange365WS;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using Finkit.ManicTime.Shared.TimeProviders;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using ManicTime.Office365Calendar.Models;
using Office365CalendarItemService = ManicTime.Office365Calendar.CalendarItemService;
using CalendarItem = ManicTime.Office365Calendar.Models.CalendarItem;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public static class ExchangeCalendarImporter
    {
        /// <summary>
        /// Both stored properties must be present for the legacy path; a password without a
        /// username falls through to the token check. The Office 365 calls are awaited by blocking
        /// on Result, so this method holds the calling thread until the fetch and the time zone
        /// lookup finish.
        /// </summary>
        public static Activity[] GetEvents(
            ExchangeCalendarTimeline timeline,
            Func<Group> getNewGroup,
            Func<Activity> getNewActivity,
            DateTime from,
            DateTime to,
            Office365CalendarService office365CalendarService,
            Func<string, string> decryptPassword,
            TimeSpan dayStartShift
        )
        {
            if (timeline.Properties.TryGetValue(ExchangeCalendarConstants.ExchangePasswordPropertyName, out var protectedPassword))
            {
                if (timeline.Properties.TryGetValue(ExchangeCalendarConstants.ExchangeUsernamePropertyName, out var username))
                {
                    // The stored password is passed through decryptPassword before use, and the
                    // fetch range is widened to from-1 day .. to+1 day; GetEventsLegacy trims the
                    // results back to from..to.
                    var items = ExchangeCalendarService.GetCalendarItems((string)username, decryptPassword((string)protectedPassword), from.AddDays(-1), to.AddDays(+1));
                    return GetEventsLegacy(getNewActivity, getNewGroup, items.ToArray(), from, to, dayStartShift);
                }
            }

            if (timeline.AccessToken != null)
            {
                var items = office365CalendarService.GetSelectedCalendarsWithItems(from.AddDays(-1), to.AddDays(+1), timeline).ToArrayAsync().Result;
                var timezoneSetting = office365CalendarService.GetTimezoneSetting(timeline).Result;
                // When no calendars are selected, containsAllCalendars is true and every
                // calendar's items get the grey default group instead of a group named and
                // coloured after their calendar.
                return 
                    GetEvents(getNewActivity, getNewGroup, items, from, to, dayStartShift, timezoneSetting, timeline.SelectedCalendars.IsNullOrEmpty());
            }

            throw new Exception(ExchangeCalendarTexts.LoginInfoOutdated);
        }

        /// <summary>
        /// The time zone id from Office 365 must match a system time zone; otherwise
        /// FindSystemTimeZoneById throws and no activities are returned. A new group is made for
        /// every calendar, including calendars with no items.
        /// </summary>
        private static Activity[] GetEvents(Func<Activity> getNewActivity, Func<Group> getNewGroup, CalendarWithItems[] items, DateTime from, DateTime to, TimeSpan dayStartShift, Office365TimeZone timeZone, bool containsAllCalendars)
        {
            var timezoneInfo = TimeZoneInfo.FindSystemTimeZoneById(timeZone.TimeZone);
            var newActivities = new List<Activity>();
            for (var i = 0; i < items.Length; ++i)
            {
                var calendarWithItems = items[i];
                var groupForCalendarItems = containsAllCalendars ? getNewGroup().SetDefaults() : getNewGroup().SetDefaults(calendarWithItems.CalendarData.Name, calendarWithItems.CalendarData.Color);
                var calendarItems = calendarWithItems.Items;
                for (var j = 0; j < calendarItems.Length; ++j)
                {
                    var item = calendarItems[j];
                    if (item.IsAllDay)
                    {
                        // The match must be exact, so all-day items for other days, which the
                        // widened fetch can return, are skipped here.
                        if (from.GetShiftedTime(dayStartShift) != item.Start.DateTime)
                        {
                            continue;
                        }
                    }
                
                    // The window passed in is the day-shifted from..to. A null result means the
                    // item falls outside that window; all-day items tolerate null because their
                    // times come from from and to instead.
                    var calendarItemTimes = Office365CalendarItemService.GetTimes(item, timezoneInfo, from.GetShiftedTime(dayStartShift), to.GetShiftedTime(dayStartShift));
                    if (!item.IsAllDay && calendarItemTimes == null)
                    {
                        continue;
                    }
                    
                    var newActivity = getNewActivity();
                    newActivity.SourceId = item.Id;
                    
                    // The name is built as subject, then " @ location", then " [categories]", each
                    // part only when present; for example "Standup", "Room 1" and categories Red
                    // and Blue give "Standup @ Room 1 [Red, Blue]".
                    newActivity.DisplayName = item.Subject + (string.IsNullOrEmpty(item.Location?.DisplayName) ? "" : $" @ {item.Location.DisplayName}") +
                                              (item.Categories != null && item.Categories.Count > 0 ? " [" + string.Join(", ", item.Categories) + "]" : "");
                    var activityText = item.Subject;
                    newActivity.TooltipDescription = newActivity.DisplayName.GetPluginTooltipDescription(activityText);
                    newActivity.DetailsDescription = newActivity.DisplayName.GetPluginDetailsDescription(activityText);

                    newActivity.Group = groupForCalendarItems;

                    if (item.IsAllDay)
                    {
                        // All-day items cover the unshifted from..to window and are marked
                        // inactive.
                        newActivity.StartTime = from;
                        newActivity.EndTime = to;
                        newActivity.IsActive = false;
                    }
                    else
                    {
                        newActivity.StartTime = calendarItemTimes.StartTime;
                        newActivity.EndTime = calendarItemTimes.EndTime;
                    }

                    newActivities.Add(newActivity);
                }
            }

            return newActivities.ToArray();
        }

        /// <summary>
        /// Builds the shared grey group (RGB 158,158,158) whose name and source id are both
        /// WhiteBackgroundText, with DisplayKey copied from DisplayName.
        /// </summary>
        private static Group SetDefaults(this Group group)
        {
            group.DisplayName = ExchangeCalendarClient.WhiteBackgroundText;
            group.DisplayKey = group.DisplayName;
            group.Color = ColorHelper.RgbValuesToColor(158, 158, 158);
            group.SourceId = ExchangeCalendarClient.WhiteBackgroundText;
            return group;
        }

        /// <summary>
        /// The calendar name serves as display name, display key and source id. Only a null colour
        /// falls back to grey; any other string, including an empty one, goes to ToRgb.
        /// </summary>
        private static Group SetDefaults(this Group group, string name, string color)
        {
            group.DisplayName = name;
            group.DisplayKey = group.DisplayName;
            group.Color = color is { } c ? ColorHelper.ToRgb(c) : ColorHelper.RgbValuesToColor(158, 158, 158);
            group.SourceId = name;
            return group;
        }

        /// <summary>
        /// All legacy items share one grey group with the same values as the parameterless
        /// SetDefaults. Item times are compared and stored after ToClockLocalTime conversion.
        /// </summary>
        private static Activity[] GetEventsLegacy(Func<Activity> getNewActivity, Func<Group> getNewGroup, CalendarItemType[] items, DateTime from, DateTime to, TimeSpan dayStartShift)
        {
            var newActivities = new List<Activity>();
            var group = getNewGroup();
            group.DisplayName = ExchangeCalendarClient.WhiteBackgroundText;
            group.DisplayKey = group.DisplayName;
            group.SourceId = ExchangeCalendarClient.WhiteBackgroundText;
            group.Color = ColorHelper.RgbValuesToColor(158, 158, 158);
            for (var i = 0; i < items.Length; ++i)
            {
                var item = items[i];
                if (item.IsAllDayEvent)
                {
                    // Same rule as the Office 365 path: an all-day item survives only when its
                    // local start equals the shifted start of from.
                    if (from.GetShiftedTime(dayStartShift) != item.Start.ToClockLocalTime())
                    {
                        continue;
                    }
                }
                
                // Items of the wider fetch that lie outside from..to are left out, as GetTimes leaves them
                // out on the Office 365 path.
                if (!item.IsAllDayEvent && (item.End.ToClockLocalTime() <= from || item.Start.ToClockLocalTime() >= to))
                {
                    continue;
                }

                var newActivity = getNewActivity();
                newActivity.SourceId = item.ItemId.Id;
                
                // Same name format as the Office 365 path, except that Location here is a plain
                // string.
                newActivity.DisplayName = item.Subject + (string.IsNullOrEmpty(item.Location) ? "" : " @ " + item.Location);
                newActivity.DisplayName += item.Categories == null || item.Categories.Length == 0 ? "" : " [" + string.Join(", ", item.Categories) + "]";
                
                var activityText = item.Subject;
                newActivity.TooltipDescription = newActivity.DisplayName.GetPluginTooltipDescription(activityText);
                newActivity.DetailsDescription = newActivity.DisplayName.GetPluginDetailsDescription(activityText);
                
                newActivity.Group = group;

                if (item.IsAllDayEvent)
                {
                    newActivity.StartTime = from;
                    newActivity.EndTime = to;
                    newActivity.IsActive = false;
                }
                else
                {
                    // Times are clipped to the window: with from 9:00 and to 17:00, an item
                    // running 8:30–9:30 becomes 9:00–9:30, and one running 16:00–18:00 becomes
                    // 16:00–17:00.
                    newActivity.StartTime = from > item.Start.ToClockLocalTime() ? from : item.Start.ToClockLocalTime();
                    newActivity.EndTime = to < item.End.ToClockLocalTime() ? to : item.End.ToClockLocalTime();
                }

                newActivities.Add(newActivity);
            }
            return newActivities.ToArray();
        }
    }
}
