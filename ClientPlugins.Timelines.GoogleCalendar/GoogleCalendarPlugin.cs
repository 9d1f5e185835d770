/*
 * Registers the Google Calendar integration with the host when the plugin is constructed, and does
 * nothing after that. The constructor builds one timeline type and registers a factory for
 * timelines and one for their entities. It then registers a source type with a fixed stable id and
 * a help topic. Finally it attaches the activity fetcher, the add-timeline view model factory and
 * the day view loader, all keyed by the source type name.
 */
using System;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    [Plugin]
    public class GoogleCalendarPlugin
    {
        /// <summary>
        /// Source and timeline type use the same identifier string. Timelines registered under
        /// these names are matched by it.
        /// </summary>
        public const string SourceTypeName = "ManicTime/GoogleCalendar";
        public const string TimelineTypeName = "ManicTime/GoogleCalendar";
        /// <summary>
        /// This one key names both the timeline type and the source type, and it is translated each
        /// time either display-name lambda runs.
        /// </summary>
        private const string TimelineTypeDisplayNameKey = "ManicTime.Plugin.GoogleCalendar.Name";

        public GoogleCalendarPlugin(
            ITranslator translator,
            ITimelineTypeRegistry timelineTypeRegistry,
            ISourceTypeRegistry sourceTypeRegistry,
            PluginContext pluginContext,
            GoogleCalendarDayViewLoader loader,
            Func<AddGoogleCalendarTimelineViewModel> createAddGoogleCalendarTimelineViewModel,
            GoogleCalendarActivityFetcher googleCalendarActivityFetcher)
        {
            // Multiple instances are allowed, so a user can add a timeline per Google account.
            var timelineType = new TimelineType(pluginContext.Spec, TimelineTypeName,
                    () => translator.GetTranslation(TimelineTypeDisplayNameKey))
                .WithAllowMultipleInstances();

            timelineTypeRegistry.RegisterTimeline(timelineType);
            // Each created timeline takes its display name from the timeline type's default, which
            // is the translated name above.
            timelineTypeRegistry.RegisterTimelineFactory(TimelineTypeName,
                () => new GoogleCalendarTimeline(timelineType, TimelineTypeName, TimelineTypeName,
                    timeline => timeline.TimelineType.GetDefaultDisplayName.Invoke()));
            // Entities on this timeline are created as SingleGroupActivity instances.
            timelineTypeRegistry.RegisterTimelineEntityFactory(TimelineTypeName, () => new SingleGroupActivity());

            sourceTypeRegistry
                .RegisterSourceType(new SourceType(SourceTypeName, () => translator.GetTranslation(TimelineTypeDisplayNameKey), (int)SourceTypeStableIds.GoogleCalendarTimelineSourceStableId)
                    .WithHelpTopic(WebTopics.HelpAddGoogleTimeline));

            // The fetcher, view model factory and loader use the same name string as the source
            // type registered above.
            sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, googleCalendarActivityFetcher);
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, createAddGoogleCalendarTimelineViewModel);
            sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, loader);
        }
    }
}
