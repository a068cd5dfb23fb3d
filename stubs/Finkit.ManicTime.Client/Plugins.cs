// Stand-in for the host program's SDK: plug-in loading contract.
using System;
using Microsoft.Extensions.DependencyInjection;

namespace ManicTime
{
    /// <summary>Registers a part's services in the host's container.</summary>
    public interface IServiceConfigurator
    {
        void ConfigureServices(IServiceCollection services);
    }
}

namespace Finkit.ManicTime.Shared.Plugins
{
    /// <summary>Marks a class that the host creates once the container is built.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    /// <summary>Where a part lives: its assembly folder and a content folder of its own.</summary>
    public class PluginContext
    {
        public PluginContext(string spec, string assemblyDir, string contentDir)
        {
            Spec = spec;
            AssemblyDir = assemblyDir;
            ContentDir = contentDir;
        }

        public string Spec { get; }

        public string AssemblyDir { get; }

        public string ContentDir { get; }
    }
}
