/*
 * Registers InventorRetriever as the one shared IDocumentRetreiver implementation when the host
 * builds its dependency injection services.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.AutoDeskInventor
{
    public class AutoDeskInventorPluginServiceConfigurator : ManicTime.IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton<IDocumentRetreiver, InventorRetriever>();
        }
    }
}
