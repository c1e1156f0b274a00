/*
 * Lists calendar events for a timeline as activities, newest first, by asking the importer for one
 * day at a time. Days run from endDate back to startDate, and each day's events are sorted by end
 * time descending, so the whole sequence runs backward in time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly GlobalAppSettings globalAppSettings;

        public OutlookCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.globalAppSettings = globalAppSettings;
        }

        /// <summary>
        /// Being an iterator, nothing here runs until the caller enumerates, so the cast and
        /// settings read happen on the first MoveNext. If startDate is greater than endDate, the
        /// loop never runs and the sequence is empty.
        /// </summary>
        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
        {
            var tl = (OutlookCalendarTimeline) timeline;
            // Read once per enumeration, so every day in one pass uses the same shift.
            var dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();
            for (int day = endDate; day >= startDate; day--)
            {
                // Each day's bounds come from the integer day and the shift. The factory lambdas
                // let the importer create groups and activities tied to this timeline.
                var activities = OutlookCalendarImporter.GetEvents(
                    tl.OutlookCalendars,
                    tl.UseCategories,
                    () => timelineEntityFactory.Create<Group>(tl), 
                    () => timelineEntityFactory.Create<Activity>(tl),
                    day.AsStartDateTime(dayStartShift),
                    day.AsEndDateTime(dayStartShift),
                    dayStartShift);
                // Sorting within each day, together with the backward day loop, puts later-ending
                // events first.
                foreach (var activity in activities.OrderByDescending(a=>a.EndTime))
                {
                    yield return activity;
                }
            }
        }
    }
}
