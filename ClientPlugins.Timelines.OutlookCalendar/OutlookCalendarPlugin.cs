/*
 * Wires the calendar source into the host at construction: it registers a timeline type and a
 * source type, plus factories and services keyed by their identifiers. All the work happens in the
 * constructor, so creating the instance is what makes these registrations.
 */
using System;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    /// Marker type exposing the plugin's name resource key and the identifiers for the source and
    /// timeline types.
    /// </summary>
    [Plugin]
    public class OutlookCalendarPlugin
    {
        /// <summary>
        /// Resource key for the display name; it is looked up through the translator, not shown
        /// directly.
        /// </summary>
        internal const string OutlookCalendarPluginName = "ManicTime.Plugin.OutlookCalendar.Name";

        /// <summary>
        /// Source and timeline identifiers hold the same string, so every registration below shares
        /// one key.
        /// </summary>
        public const string SourceTypeName = "ManicTime/OutlookCalendar";
        public const string TimelineTypeName = "ManicTime/OutlookCalendar";

        public OutlookCalendarPlugin(
            ITranslator translator,
            ITimelineTypeRegistry timelineTypeRegistry,
            ISourceTypeRegistry sourceTypeRegistry,
            PluginContext pluginContext,
            OutlookCalendarDayViewLoader loader,
            Func<AddOutlookCalendarSourceTimelineViewModel> createAddOutlookCalendarSourceTimelineViewModel,
            OutlookCalendarActivityFetcher outlookCalendarActivityFetcher)
        {
            // Passed as a delegate, so the name is looked up each time it is requested rather than
            // fixed here.
            string GetTranslation() => translator.GetTranslation(OutlookCalendarPluginName);

            var timelineType = new TimelineType(pluginContext.Spec, TimelineTypeName, GetTranslation).WithAllowMultipleInstances();
            timelineTypeRegistry.RegisterTimeline(timelineType);
            // Each factory call builds a new timeline whose display name comes from its timeline
            // type's default name.
            timelineTypeRegistry.RegisterTimelineFactory(
                TimelineTypeName,
                () => new OutlookCalendarTimeline(timelineType, TimelineTypeName, TimelineTypeName, t => t.TimelineType.GetDefaultDisplayName()));
            timelineTypeRegistry.RegisterTimelineEntityFactory(TimelineTypeName, () => new SingleGroupActivity());

            sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName, GetTranslation, 0));
            // The add-timeline view model, day view loader and activity fetcher are all registered
            // under the source identifier.
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, createAddOutlookCalendarSourceTimelineViewModel);
            sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, loader);
            sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, outlookCalendarActivityFetcher);
        }
    }
}
