/*
 * Registers the plugin's services with the dependency injection container when the host calls
 * ConfigureServices.
 */
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<OutlookCalendarDayViewLoader>();
        services.AddSingleton<OutlookCalendarActivityFetcher>();
        // Transient, so each resolution gets a fresh wizard view model instead of a shared one.
        services.AddTransient<Wizard.AddOutlookCalendarSourceTimelineViewModel>();
    }
}
