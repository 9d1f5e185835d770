/*
 * Registers the plugin's services with the dependency injection container so that the plugin
 * constructor's dependencies can be resolved. The loader, the fetcher, the Office 365 calendar
 * services and the credentials are each shared as single instances.
 */
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using ManicTime;
using ManicTime.Office365Calendar;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton<ExchangeCalendarDayViewLoader>();
            services.AddSingleton<ExchangeCalendarActivityFetcher>();
            services.AddSingleton<ExchangeCalendarEvents>();
            services.AddSingleton<Office365CalendarService>();
            services.AddSingleton<Office365Authentication>();
            services.AddSingleton<DataAccessApi>();
            // Transient, so each call of the injected factory returns a new view model.
            services.AddTransient<AddExchangeCalendarSourceTimelineViewModel>();
            services.AddSingleton<Office365Credentials>();
        }
    }
}
