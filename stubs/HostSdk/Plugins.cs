// Host SDK stand-in: the plug-in contract of the host (configurators, plug-in attribute and context).
using Microsoft.Extensions.DependencyInjection;

namespace ManicTime
{
    /// <summary>The host calls every configurator of a plug-in assembly before it builds its container.</summary>
    public interface IServiceConfigurator
    {
        void ConfigureServices(IServiceCollection services);
    }
}

namespace Finkit.ManicTime.Shared.Plugins
{
    /// <summary>Marks a class the host creates from its container once all configurators ran.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    public record PluginSpec(string Name);

    /// <summary>Where a plug-in's assembly lies and where it may keep its own content.</summary>
    public class PluginContext
    {
        public PluginContext(PluginSpec spec, string assemblyDir, string contentDir)
        {
            Spec = spec;
            AssemblyDir = assemblyDir;
            ContentDir = contentDir;
        }

        public PluginSpec Spec { get; }
        public string AssemblyDir { get; }
        public string ContentDir { get; }
    }
}
