using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;




namespace ClientPlugins.Timelines.OutlookCalendar
{
    [Plugin]
    public class OutlookCalendarPlugin
    {
        private const string NameResourceKey = "ManicTime.Plugin.OutlookCalendar.Name";

        /// <summary>
        /// The source type and the timeline type share the same string, so changing one without the
        /// other breaks the pairing.
        /// </summary>
        public const string SourceTypeName = "ManicTime/OutlookCalendar";

        public const string TimelineTypeName = "ManicTime/OutlookCalendar";
    }
    public class OutlookCalendarPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(Microsoft.Extensions.DependencyInjection.IServiceCollection services)
        {
            // Both are registered as singletons, so one loader and one fetcher instance is shared
            // for the whole container lifetime.
            services.AddSingleton<OutlookCalendarDayViewLoader>();
            services.AddSingleton<OutlookCalendarActivityFetcher>();
        }
    }
}
