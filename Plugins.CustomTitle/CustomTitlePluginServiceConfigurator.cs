/*
 * Registers the plugin's retrievers as singletons, built eagerly from the plugin context's
 * assembly and content directories. One jump-list retriever instance is passed into the title
 * retriever and also registered itself. As a result, CustomTitlePlugin receives the same object
 * that the title retriever uses.
 */
using System.Diagnostics.CodeAnalysis;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using JetBrains.Annotations;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.CustomTitle
{
    [UsedImplicitly]
    [SuppressMessage("Major Bug", "S2292:Trivial properties should be auto-implemented", Justification = "PluginContext is contract of Timeline")]
    public class CustomTitlePluginServiceConfigurator(PluginContext pluginContext) : IServiceConfigurator
    {
        private readonly PluginContext _pluginContext = pluginContext;

        public void ConfigureServices(IServiceCollection services)
        {
            var jumpListRecentFileRetriever = new JumpListRecentFileRetriever();
            services.AddSingleton(jumpListRecentFileRetriever);

            var customTitleRetreiver = new CustomTitleRetreiver(_pluginContext.AssemblyDir, _pluginContext.ContentDir, jumpListRecentFileRetriever);
            services.AddSingleton(customTitleRetreiver);
            // The same instance is registered under the interface, so resolving either type yields
            // one shared object.
            services.AddSingleton<IDocumentRetreiver>(customTitleRetreiver);
        }
    }
}
