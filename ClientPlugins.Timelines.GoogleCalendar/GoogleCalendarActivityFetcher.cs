/*
 * Lists a timeline's calendar events over a range of day numbers by asking the importer for one
 * day at a time and yielding each day's events, latest end time first. The timeline is cast to
 * GoogleCalendarTimeline, and factory delegates bound to it let the importer build groups and
 * activities for that timeline. Day boundaries are moved by the day-start shift. Because this is
 * an iterator, the importer is called only as the caller enumerates.
 */
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Plugins;

using System;
using System.Collections.Generic;
using System.Linq;

using ManicTime.GoogleCalendar;

using Finkit.ManicTime.Common;

namespace ClientPlugins.Timelines.GoogleCalendar
{
	public class GoogleCalendarActivityFetcher : IActivityFetcher
	{
		private readonly ITimelineEntityFactory timelineEntityFactory;
		private readonly GoogleCalendarImporter googleCalendarImporter;
		private readonly GlobalAppSettings globalAppSettings;

		public GoogleCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter, GlobalAppSettings globalAppSettings)
		{
			this.timelineEntityFactory = timelineEntityFactory;
			this.googleCalendarImporter = googleCalendarImporter;
			this.globalAppSettings = globalAppSettings;
		}

		public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
		{
			GoogleCalendarTimeline googleCalendarTimeline = (GoogleCalendarTimeline)timeline;

            Func<Group> createGroup = () => timelineEntityFactory.Create<Group>(googleCalendarTimeline);
			Func<Activity> createActivity = () => timelineEntityFactory.Create<Activity>(googleCalendarTimeline);

            // The shift is read once, so every day in this enumeration uses the same boundaries.
            var dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();
            
            // endDate is exclusive: startDate 10 and endDate 12 fetch days 10 and 11, and endDate
            // at or below startDate yields nothing.
            for (int startDateIterator = startDate; startDateIterator < endDate; startDateIterator++)
            {
				var events = googleCalendarImporter.GetEvents(googleCalendarTimeline.TimelineKey, createGroup, createActivity, googleCalendarTimeline.CalendarsToShow, startDateIterator.AsStartDateTime(dayStartShift), startDateIterator.AsEndDateTime(dayStartShift));

                // Sorting applies within one day only; the days themselves still come in ascending
                // order.
                foreach (var item in events.OrderByDescending(a => a.EndTime))
				{
                    yield return item;
                }
            }
		}
    }
}
