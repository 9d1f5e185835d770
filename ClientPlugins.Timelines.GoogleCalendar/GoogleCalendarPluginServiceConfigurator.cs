/*
 * Registers the plugin's services with the dependency container. The calendar service is built up
 * front from the plugin content directory, and the loader, fetcher and importer are singletons
 * whose dependencies the container resolves. The timeline view model is transient, so each request
 * gets a fresh instance.
 */
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarPluginServiceConfigurator : IServiceConfigurator
    {
        private readonly PluginContext pluginContext;

        public GoogleCalendarPluginServiceConfigurator(PluginContext pluginContext)
        {
            this.pluginContext = pluginContext;
        }

        public void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton(new GoogleCalendarService(pluginContext.ContentDir));
            services.AddSingleton<GoogleCalendarDayViewLoader>();
            services.AddSingleton<GoogleCalendarActivityFetcher>();
            services.AddSingleton<GoogleCalendarImporter>();
            services.AddTransient<AddGoogleCalendarTimelineViewModel>();
        }
    }
}
