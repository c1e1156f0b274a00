/*
 * Registers BluebeamRevuRetriever as the single shared document retriever for the application
 * tracker.
 */
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.BluebeamRevu
{
    public class BluebeamRevuPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services) => services.AddSingleton<ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking.IDocumentRetreiver, BluebeamRevuRetriever>();
    }
}
