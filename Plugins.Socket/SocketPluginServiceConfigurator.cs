/*
 * Registers the socket document retriever and status provider as singletons. The retriever is
 * constructed here, during registration, so its server and caches exist before any service is
 * resolved.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.Socket
{
    public class SocketPluginServiceConfigurator : global::ManicTime.IServiceConfigurator
    {
        public void ConfigureServices(Microsoft.Extensions.DependencyInjection.IServiceCollection services)
        {
            services.AddSingleton<IDocumentRetreiver>(new SocketDocumentRetreiver());

            services.AddSingleton<IApplicationStatusProvider, SocketStatusProvider>();
        }
    }
}
