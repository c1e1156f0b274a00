/*
 * Registers a Google Calendar timeline type and source type with the host from within the plugin's
 * constructor, so all wiring happens once the host creates the plugin with its dependencies. The
 * timeline side adds the type, a factory for timeline instances and a factory for single-group
 * activities. The source side adds the type, the add-timeline wizard view model factory, the day
 * view loader and the activity fetcher, each keyed by one of the two name constants.
 */
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Microsoft.Extensions.DependencyInjection;
using System;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    [Plugin]
    public class GoogleCalendarPlugin
    {
        /// <summary>
        /// Both names share one value; changing either alters how existing data is matched to this
        /// plugin.
        /// </summary>
        public const string SourceTypeName = "ManicTime/GoogleCalendar";
        public const string TimelineTypeName = "ManicTime/GoogleCalendar";

        private const string pluginNameTranslationKey = "ManicTime.Plugin.GoogleCalendar.Name";

        public GoogleCalendarPlugin(
            ITranslator translator,
            ITimelineTypeRegistry timelineTypeRegistry,
            ISourceTypeRegistry sourceTypeRegistry,
            PluginContext pluginContext,
            GoogleCalendarDayViewLoader loader,
            Func<AddGoogleCalendarTimelineViewModel> createAddGoogleCalendarTimelineViewModel,
            GoogleCalendarActivityFetcher googleCalendarActivityFetcher)
        {
            // A local function is passed instead of a fixed string, so the name is looked up
            // through the translator each time it is asked for.
            string GetTranslation() => translator.GetTranslation(pluginNameTranslationKey);

            var timelineType = new TimelineType(pluginContext.Spec, TimelineTypeName, GetTranslation).WithAllowMultipleInstances();
            timelineTypeRegistry.RegisterTimeline(timelineType);
            // Each new timeline reuses the timelineType registered above, and its last argument
            // takes the timeline's display name from that type's default.
            timelineTypeRegistry.RegisterTimelineFactory(
                TimelineTypeName,
                () => new GoogleCalendarTimeline(timelineType, TimelineTypeName, TimelineTypeName, t => t.TimelineType.GetDefaultDisplayName()));
            timelineTypeRegistry.RegisterTimelineEntityFactory(TimelineTypeName, () => new SingleGroupActivity());

            sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName, GetTranslation, 0).WithHelpTopic(WebTopics.HelpAddGoogleTimeline));
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, createAddGoogleCalendarTimelineViewModel);
            sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, loader);
            sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, googleCalendarActivityFetcher);
        }
    }
}
