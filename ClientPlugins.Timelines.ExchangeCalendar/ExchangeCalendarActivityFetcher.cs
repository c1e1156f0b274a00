/*
 * Streams a calendar timeline's events for search, one day at a time. If the timeline holds a
 * token, it first points the shared Office 365 credentials at it. It reads the day-start shift
 * once, then asks ExchangeCalendarImporter for each day's events between that day's shifted start
 * and end. Days come out in ascending order, and within a day the latest end comes first, so the
 * sequence as a whole is not sorted by time.
 */
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.ManicTimeGrammar;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// Supplies a timeline's calendar items to search, one day at a time over the requested days.
    /// </summary>
    public class ExchangeCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly Office365CalendarService office365CalendarService;
        private readonly Office365Credentials office365Credentials;
        private readonly GlobalAppSettings globalAppSettings;

        public ExchangeCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, Office365CalendarService office365CalendarService,
            Office365Credentials office365Credentials, GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.office365CalendarService = office365CalendarService;
            this.office365Credentials = office365Credentials;
            this.globalAppSettings = globalAppSettings;
        }

        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
        {
            // Enumerate is an iterator, so this cast and everything after it run only when the
            // caller starts enumerating, not when Enumerate is called. The cast throws when the
            // timeline is of another type.
            var exchangeCalendarTimeline = (ExchangeCalendarTimeline)timeline;
            if (exchangeCalendarTimeline.AccessToken != null)
                office365Credentials.SetGlobalCredentialsFromTimelineOptions(exchangeCalendarTimeline);

            // The shift is read once per enumeration, so a shift changed in the settings while
            // enumerating does not affect later days.
            var dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();

            // The end date is exclusive, as in the Google fetcher.
            for (var day = startDate; day < endDate; day++)
            {
                var activities = ExchangeCalendarImporter.GetEvents(
                    exchangeCalendarTimeline,
                    () => timelineEntityFactory.Create<Group>(exchangeCalendarTimeline),
                    () => timelineEntityFactory.Create<Activity>(exchangeCalendarTimeline),
                    day.AsStartDateTime(dayStartShift),
                    day.AsEndDateTime(dayStartShift),
                    office365CalendarService,
                    PasswordProtection.Unprotect,
                    dayStartShift);

                // Sorting needs the whole day's list, so each day is fetched in full before its
                // first event is yielded.
                foreach (var activity in activities.OrderByDescending(a => a.EndTime))
                    yield return activity;
            }
        }
    }
}
