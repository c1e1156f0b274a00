/*
 * Loads calendar events for day view timelines on a worker thread and reports each timeline
 * separately through the callback. For every timeline, the importer is asked for events between
 * the given local times, and the events are wrapped in a result with no folders. A failure for one
 * timeline is logged and reported with a null result and the exception, and then the loop moves on
 * to the next timeline. A failure outside that per-timeline handling reports null for every
 * timeline.
 */
using System;
using System.Collections.Generic;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using System.Linq;
using Finkit.ManicTime.Shared.DayStartShifting;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly GlobalAppSettings globalAppSettings;

        public OutlookCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.globalAppSettings = globalAppSettings;
        }

        /// <summary>
        /// Returns at once. onLoadComplete is invoked from the worker thread once for each
        /// timeline, plus once more for all of them if the outer handler fires.
        /// </summary>
        public void BeginLoad(
            Dictionary<Timeline, object> timelinesWithTimestamps,
            DateTime fromLocalTime,
            DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        { 
            ThreadHelper.QueueUserWorkItem(() =>
            {
                try
                {
                    foreach (var timeline in timelinesWithTimestamps.Keys)
                    {
                        try
                        {
                            // A timeline of another type throws here and is reported through the
                            // inner catch, the same way as an importer failure.
                            var tl = (OutlookCalendarTimeline) timeline;

                            // A one-entry dictionary delivers each timeline's result as soon as it
                            // is ready. The day start shift is read again for each timeline.
                            onLoadComplete(new[] { timeline }.ToDictionary(a => a, a => new DayViewLoadResult(OutlookCalendarImporter.GetEvents(
                                tl.OutlookCalendars,
                                tl.UseCategories, () => 
                                    timelineEntityFactory.Create<Group>(tl), 
                                    () => timelineEntityFactory.Create<Activity>(tl), 
                                fromLocalTime,
                                toLocalTime,
                                globalAppSettings.GetSnapshot().GetDayStartShift())
                            , new Folder[0], null)), null);
                        }
                        catch (Exception ex)
                        {
                            ApplicationLog.WriteError(ex);
                            // The exception travels with a null result, so the caller can tell
                            // which timeline failed.
                            onLoadComplete(new[] { timeline }.ToDictionary(a => a, a => (DayViewLoadResult) null), ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                    // Reached if enumerating the keys or a callback inside the inner catch throws.
                    // Every timeline, including ones already reported, then gets a null result.
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult) null), ex);
                }
            });
        }
    }
}
