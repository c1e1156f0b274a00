/*
 * Registers the Exchange calendar timeline with the client when the plugin object is constructed,
 * so all of its work happens in the constructor. It registers a timeline type that allows multiple
 * instances, factories for the timelines and their entities, and a source type shown when adding a
 * source. It also registers the add-timeline wizard view model factory, the day view loader and
 * the activity fetcher. Every registration is keyed by ExchangeCalendarConstants.TypeName.
 */
using System;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    [Plugin]
    // ReSharper disable once UnusedType.Global
    public class ExchangeCalendarPlugin
    {
        /// <summary>
        /// Translation key looked up to get the timeline type's display name.
        /// </summary>
        private const string TimelineNameTranslationKey = "ManicTime.Plugin.ExchangeCalendar.Name";

        /// <summary>The type name the wizard creates timelines of.</summary>
        public const string TimelineName = ExchangeCalendarConstants.TypeName;

        public ExchangeCalendarPlugin(
            ITranslator translator,
            ITimelineTypeRegistry timelineTypeRegistry,
            ISourceTypeRegistry sourceTypeRegistry,
            PluginContext pluginContext,
            ExchangeCalendarDayViewLoader loader,
            Func<AddExchangeCalendarSourceTimelineViewModel> createAddExchangeCalendarSourceTimelineViewModel,
            ExchangeCalendarActivityFetcher exchangeCalendarActivityFetcher
        )
        {
            // These are passed on as delegates, so each lookup runs when the registry asks for the
            // text, not once during construction.
            string GetTimelineTranslation() => translator.GetTranslation(TimelineNameTranslationKey);
            string GetSourceTypeTranslation() => translator.GetTranslation(ExchangeCalendarTexts.NameForAddSource);
            string GetSourceDescriptionTranslation() => translator.GetTranslation(ExchangeCalendarTexts.DescriptionForAddSource);

            var timelineType = new TimelineType(pluginContext.Spec, ExchangeCalendarConstants.TypeName, GetTimelineTranslation).WithAllowMultipleInstances();
            timelineTypeRegistry.RegisterTimeline(timelineType);

            // Each timeline the factory creates gets the registered type, the type name, the
            // plugin's colour code, and a display name taken from the type's default name.
            timelineTypeRegistry.RegisterTimelineFactory(
                ExchangeCalendarConstants.TypeName,
                () => new ExchangeCalendarTimeline(
                    timelineType,
                    ExchangeCalendarConstants.TypeName,
                    ExchangeCalendarConstants.ColorCode,
                    t => t.TimelineType.GetDefaultDisplayName()
                )
            );
            // Entities are SingleGroupActivity, matching the importer's assignment of exactly one
            // Group to each activity.
            timelineTypeRegistry.RegisterTimelineEntityFactory(ExchangeCalendarConstants.TypeName, () => new SingleGroupActivity());

            // The source type carries an order number for placement in the list, a help topic, an
            // icon path and a translated description.
            sourceTypeRegistry.RegisterSourceType(
                new SourceType(ExchangeCalendarConstants.TypeName, GetSourceTypeTranslation, ExchangeCalendarConstants.SourceTypeOrderNumber)
                    .WithHelpTopic(WebTopics.HelpAddExchangeTimeline)
                    .WithIcon32Path("Icon32.png")
                    .WithGetDescription(GetSourceDescriptionTranslation)
            );
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(ExchangeCalendarConstants.TypeName, createAddExchangeCalendarSourceTimelineViewModel);

            // The loader and fetcher are registered under the same key as the timeline type, which
            // ties them to timelines of this type.
            sourceTypeRegistry.RegisterDayViewLoader(ExchangeCalendarConstants.TypeName, loader);
            sourceTypeRegistry.RegisterActivityFetcher(ExchangeCalendarConstants.TypeName, exchangeCalendarActivityFetcher);
        }
    }
}
