/*
 * Registers the plugin's authentication, credentials, data access, activity fetching, day view and
 * calendar services as one shared instance each for the container.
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
            services.AddSingleton<Office365Authentication>();
            services.AddSingleton<ExchangeCalendarActivityFetcher>();
            services.AddSingleton<Office365Credentials>();
            services.AddSingleton<DataAccessApi>();
            services.AddSingleton<ExchangeCalendarDayViewLoader>();
            services.AddSingleton<Office365CalendarService>();
            // The add-calendar wizard view model is transient, so each request gets a fresh
            // instance with no state left from an earlier wizard run.
            services.AddTransient<AddExchangeCalendarSourceTimelineViewModel>();
        }
    }
}
