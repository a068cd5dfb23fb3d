/*
 * Registers WhatsAppRetriever in the dependency injection container as a singleton, so one
 * instance serves every IDocumentRetreiver request.
 */
using Microsoft.Extensions.DependencyInjection;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace ManicTime.Client.Plugins.WhatsApp
{
	public class WhatsAppPluginServiceConfigurator : IServiceConfigurator
	{
		public void ConfigureServices(IServiceCollection services)
		{
			services.AddSingleton<IDocumentRetreiver, WhatsAppRetriever>();
		}
	}
}
