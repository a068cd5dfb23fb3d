/*
 * Registers the plugin's services: one JumpListRecentFileRetriever is created and shared as a
 * singleton, and one CustomTitleRetreiver is built from the plugin's assembly and content
 * directories around it.
 */
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
namespace Plugins.CustomTitle;

/// <summary>
/// Service configurator for Custom title plugin
/// </summary>
public class CustomTitlePluginServiceConfigurator: IServiceConfigurator
{
    private readonly PluginContext pluginContext;
    public CustomTitlePluginServiceConfigurator(PluginContext pluginContext)
    {
        this.pluginContext = pluginContext;
    }

    public void ConfigureServices(IServiceCollection services)
    {
        JumpListRecentFileRetriever jumpListRecentFileRetriever = new();
        services.AddSingleton<JumpListRecentFileRetriever>(jumpListRecentFileRetriever);
        var retreiver = new CustomTitleRetreiver(pluginContext.AssemblyDir, pluginContext.ContentDir, jumpListRecentFileRetriever);
        services.AddSingleton<CustomTitleRetreiver>(retreiver);
        // The same retriever instance is registered under its own type and under
        // IDocumentRetreiver, so both resolve to one object.
        services.AddSingleton<IDocumentRetreiver>(retreiver);
    }
}
