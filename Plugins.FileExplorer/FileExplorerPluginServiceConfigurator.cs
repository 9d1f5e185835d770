/*
 * Registers FileExplorerRetriever with the dependency injection container as the implementation of
 * IDocumentRetreiver.
 */
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.FileExplorer
{
	public class FileExplorerPluginServiceConfigurator : IServiceConfigurator
	{
		public void ConfigureServices(IServiceCollection services)
		{
			// As a singleton, one shared instance serves every request for IDocumentRetreiver.
			services.AddSingleton<IDocumentRetreiver, FileExplorerRetriever>();
		}
	}
}
