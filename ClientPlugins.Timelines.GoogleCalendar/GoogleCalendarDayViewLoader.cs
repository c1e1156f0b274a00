/*
 * Loads calendar events for a day view inside a delegate queued through ThreadHelper, querying the
 * importer once per timeline for the whole local time range. Each timeline gets its own
 * onLoadComplete call with a one-entry dictionary, so results arrive one timeline at a time. A
 * failure for one timeline is reported with a null result and its exception, and the loop goes on
 * to the next timeline. The timestamp values in the dictionary are not read.
 */
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;

using System;
using System.Collections.Generic;
using System.Linq;

using ManicTime.GoogleCalendar;

namespace ClientPlugins.Timelines.GoogleCalendar
{
	public class GoogleCalendarDayViewLoader : IDayViewLoader
	{
		private readonly ITimelineEntityFactory timelineEntityFactory;
		private readonly GoogleCalendarImporter googleCalendarImporter;

		public GoogleCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter)
		{
			this.timelineEntityFactory = timelineEntityFactory;
			this.googleCalendarImporter = googleCalendarImporter;
		}

		public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
		{
			ThreadHelper.QueueUserWorkItem(delegate
			{
				try
				{
					foreach (var timeline in timelinesWithTimestamps.Keys)
					{
						// This cast sits outside the inner try, so a non-calendar timeline throws
						// to the outer catch and ends the loop.
						GoogleCalendarTimeline googleCalendarTimeline = (GoogleCalendarTimeline)timeline;

						Func<Group> createGroup = () => timelineEntityFactory.Create<Group>(googleCalendarTimeline);
						Func<Activity> createActivity = () => timelineEntityFactory.Create<Activity>(googleCalendarTimeline);

						try
						{
                            var activities = googleCalendarImporter.GetEvents(googleCalendarTimeline.TimelineKey, createGroup, createActivity, googleCalendarTimeline.CalendarsToShow, fromLocalTime, toLocalTime);

							// Calendar results carry no folders, hence the empty array.
							DayViewLoadResult dayViewLoadResult = new DayViewLoadResult(activities, new Folder[] { }, null);

							onLoadComplete(new[] { timeline }.ToDictionary(a => a, a => dayViewLoadResult), null);
						}
						catch (Exception ex)
						{
							onLoadComplete(new[] { timeline }.ToDictionary(a => a, a => (DayViewLoadResult)null), ex);
						}
					}
				}
				catch (Exception ex)
				{
					// Here every timeline, even one already reported, is sent a null result with
					// the exception.
					onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult)null), ex);
				}
			});
		}
	}
}
