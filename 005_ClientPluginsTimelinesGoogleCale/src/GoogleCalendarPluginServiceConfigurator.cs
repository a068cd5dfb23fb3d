/*
 * Registers the Google Calendar plugin's services with dependency injection: one calendar service
 * built from the plugin's content directory, shared fetcher, importer and day-view loader, and a
 * per-request timeline wizard view model.
 */
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarPluginServiceConfigurator : IServiceConfigurator
{
    readonly PluginContext pluginContext;

    public GoogleCalendarPluginServiceConfigurator(PluginContext pluginContext)
    {
        this.pluginContext = pluginContext;
    }

    public void ConfigureServices(IServiceCollection services)
    {
        // Built by hand so it receives the content directory path; the container then shares this
        // one instance.
        var service = new GoogleCalendarService(pluginContext.ContentDir);
        services.AddSingleton(service);
        services.AddSingleton<GoogleCalendarActivityFetcher>();
        services.AddSingleton<GoogleCalendarImporter>();
        services.AddSingleton<GoogleCalendarDayViewLoader>();
        // Transient, so each resolve yields a fresh view model.
        services.AddTransient<AddGoogleCalendarTimelineViewModel>();
    }
}
