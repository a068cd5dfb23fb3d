using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Common;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarPluginServiceConfigurator : ManicTime.IServiceConfigurator
{
	public void ConfigureServices(Microsoft.Extensions.DependencyInjection.IServiceCollection services)
	{
		services.AddSingleton<OutlookCalendarDayViewLoader>();
		services.AddSingleton<OutlookCalendarActivityFetcher>();
		services.AddTransient<AddOutlookCalendarSourceTimelineViewModel>();
	}
}
