/*
 * Registers an Outlook calendar timeline type and a matching source type with the host's
 * registries, and sets up the services those registrations need. The plugin constructor builds one
 * timeline type, registers it with factories for timelines and their entities, then registers the
 * source type along with its activity fetcher, add-timeline view model factory and day view
 * loader, all under the same string key. The service configurator registers the loader, fetcher
 * and view model that the constructor receives.
 */
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;




namespace ClientPlugins.Timelines.OutlookCalendar
{
    [Plugin]
    public class OutlookCalendarPlugin
    {
        /// <summary>
        /// Used for the display name of both the timeline type and the source type; it is passed
        /// inside lambdas, so the translation is looked up each time a name is needed.
        /// </summary>
        private const string NameResourceKey = "ManicTime.Plugin.OutlookCalendar.Name";

        /// <summary>
        /// The source type and the timeline type share the same string, so changing one without the
        /// other breaks the pairing.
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
            // WithAllowMultipleInstances lets more than one timeline of this type exist at once.
            var timelineType = new TimelineType(pluginContext.Spec, TimelineTypeName,
                    () => translator.GetTranslation(NameResourceKey))
                .WithAllowMultipleInstances();
            timelineTypeRegistry.RegisterTimeline(timelineType);
            // The factory captures the single timelineType built above, so every timeline it
            // creates shares it; the display name comes from calling that type's
            // GetDefaultDisplayName delegate.
            timelineTypeRegistry.RegisterTimelineFactory(TimelineTypeName,
                () => new OutlookCalendarTimeline(timelineType, TimelineTypeName, TimelineTypeName,
                    timeline => timeline.TimelineType.GetDefaultDisplayName.Invoke()));
            // Each entity of this timeline type is created as a SingleGroupActivity.
            timelineTypeRegistry.RegisterTimelineEntityFactory(TimelineTypeName, () => new SingleGroupActivity());

            sourceTypeRegistry
                .RegisterSourceType(new SourceType(SourceTypeName, () => translator.GetTranslation(NameResourceKey), (int)SourceTypeStableIds.OutlookCalendarTimelineSourceStableId)
                    .WithHelpTopic(WebTopics.HelpAddOutlookTimeline));
            sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, outlookCalendarActivityFetcher);
            // A factory is registered rather than an instance, so a view model can be created each
            // time one is needed.
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, createAddOutlookCalendarSourceTimelineViewModel);
            sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, loader);
        }
    }
    /// <summary>
    /// Supplies the loader, fetcher and view model that the plugin constructor takes as parameters.
    /// </summary>
    public class OutlookCalendarPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(Microsoft.Extensions.DependencyInjection.IServiceCollection services)
        {
            // Both are registered as singletons, so one loader and one fetcher instance is shared
            // for the whole container lifetime.
            services.AddSingleton<OutlookCalendarDayViewLoader>();
            services.AddSingleton<OutlookCalendarActivityFetcher>();
            // Transient, so each add-timeline wizard gets a fresh view model.
            services.AddTransient<AddOutlookCalendarSourceTimelineViewModel>();
        }
    }
}
