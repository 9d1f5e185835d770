/*
 * Registers the Visio retriever with the dependency injection container as a single shared
 * IDocumentRetreiver implementation.
 */
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.Visio;

public class VisioPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<IDocumentRetreiver, VisioRetriever>();
    }
}
