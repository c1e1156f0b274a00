/*
 * Loads calendar events for the day view off the calling thread. One queued work item walks the
 * requested timelines in turn. For each timeline that has a token, it sets the shared Office 365
 * credentials from it, then fetches its events for the given local time range through
 * ExchangeCalendarImporter. The completion callback runs once per timeline with a one-entry
 * dictionary, so results arrive piecemeal and on the worker thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// Loads calendar items for the day view on a worker thread, reporting each timeline separately.
    /// </summary>
    public class ExchangeCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly Office365CalendarService office365CalendarService;
        private readonly Office365Credentials office365Credentials;
        private readonly GlobalAppSettings globalAppSettings;

        public ExchangeCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, Office365CalendarService office365CalendarService,
            Office365Credentials office365Credentials, GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.office365CalendarService = office365CalendarService;
            this.office365Credentials = office365Credentials;
            this.globalAppSettings = globalAppSettings;
        }

        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            ThreadHelper.QueueUserWorkItem(() =>
            {
                foreach (var timeline in timelinesWithTimestamps.Keys)
                {
                    // The try is per timeline. A failure is logged and reported for that timeline
                    // alone, and the loop goes on to the next one.
                    try
                    {
                        var exchangeCalendarTimeline = (ExchangeCalendarTimeline)timeline;
                        // The shared credentials are the ones the calendar service checks.
                        if (exchangeCalendarTimeline.AccessToken != null)
                            office365Credentials.SetGlobalCredentialsFromTimelineOptions(exchangeCalendarTimeline);

                        // The two lambdas let the importer create as many groups and activities as
                        // it needs, each bound to this timeline. The day-start shift is read
                        // afresh for every timeline.
                        var activities = ExchangeCalendarImporter.GetEvents(
                            exchangeCalendarTimeline,
                            () => timelineEntityFactory.Create<Group>(exchangeCalendarTimeline),
                            () => timelineEntityFactory.Create<Activity>(exchangeCalendarTimeline),
                            fromLocalTime,
                            toLocalTime,
                            office365CalendarService,
                            PasswordProtection.Unprotect,
                            globalAppSettings.GetSnapshot().GetDayStartShift());

                        // Success reports the events with an empty folder array and a null
                        // exception.
                        onLoadComplete(new[] { timeline }.ToDictionary(a => a, a => new DayViewLoadResult(activities, new Folder[0], null)), null);
                    }
                    catch (Exception ex)
                    {
                        ApplicationLog.WriteError(ex);
                        // Failure reports a null result for this timeline together with the
                        // exception, so the caller can tell which timeline failed.
                        onLoadComplete(new[] { timeline }.ToDictionary(a => a, a => (DayViewLoadResult)null), ex);
                    }
                }
            });
        }
    }
}
