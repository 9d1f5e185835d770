/*
 * Registers the calendar plugin with the host when the container constructs it, with every
 * registration keyed by LegacyName. It creates one translatable TimelineType that allows multiple
 * instances. It then registers factories for timelines and for SingleGroupActivity entities, and a
 * source type with help, icon and description. Finally it registers the injected activity fetcher,
 * the add-timeline view model factory and the day view loader under the same key.
 */
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.Office365Calendar;
using Microsoft.Extensions.DependencyInjection;
using System;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    [Plugin]
    public partial class ExchangeCalendarPlugin
    {
        /// <summary>
        /// The same translation key gives the names of both the timeline type and the source type.
        /// </summary>
        private const string NameTranslationKey = "ManicTime.Plugin.ExchangeCalendar.Name";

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
            const string caption =
                "Exchange, Office 365 etc... (with support for legacy Exchange Web Service authentication)";

            // The display name is read through a lambda, so each call returns the translator's
            // current text.
            var timelineType = new TimelineType(pluginContext.Spec, LegacyName,
                    () => translator.GetTranslation(NameTranslationKey))
                .WithAllowMultipleInstances();

            timelineTypeRegistry.RegisterTimeline(timelineType);

            // Every new timeline shares this TimelineType, and its default display name comes from
            // the type's translated name.
            timelineTypeRegistry.RegisterTimelineFactory(LegacyName,
                () => new ExchangeCalendarTimeline(timelineType, typeName: LegacyName, caption,
                    timeline => timeline.TimelineType.GetDefaultDisplayName.Invoke()));

            timelineTypeRegistry
                .RegisterTimelineEntityFactory(LegacyName, () => new SingleGroupActivity());

            // The cast gives the source type a fixed numeric id from SourceTypeStableIds.
            sourceTypeRegistry
                .RegisterSourceType(new SourceType(LegacyName, () => translator.GetTranslation(NameTranslationKey), (int)SourceTypeStableIds.ExchangeTimelineSourceStableId)
                    .WithHelpTopic(WebTopics.HelpAddExchangeTimeline)
                    .WithIcon32Path(@"..\ClientPlugins\Timelines\ExchangeCalendar\Resources\Images\exchange_icon_32.png")
                    .WithGetDescription(() => translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.Name.Description")));

            sourceTypeRegistry.RegisterActivityFetcher(LegacyName, exchangeCalendarActivityFetcher);
            // A factory is registered here rather than an instance, so the wizard view model is
            // created on demand.
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(LegacyName, createAddExchangeCalendarSourceTimelineViewModel);
            sourceTypeRegistry.RegisterDayViewLoader(LegacyName, loader);
        }
    }
}
