/*
 * Registers IllustratorRetriever as the single shared IDocumentRetreiver in the ManicTime service
 * collection, so the tracker resolves one instance for Illustrator document detection.
 */
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using System.Diagnostics.CodeAnalysis;

namespace Plugins.Illustrator;

[SuppressMessage("Performance", "CA1812: Avoid uninstantiated internal classes", Justification = "Instantiated by ManicTime.")]
public class IllustratorPluginServiceConfigurator : IServiceConfigurator
{
	public void ConfigureServices(IServiceCollection services)
	{
		_ = services.AddSingleton<IDocumentRetreiver, IllustratorRetriever>();
	}
}
