/*
 * Registers the Exchange calendar plugin's types with the dependency-injection container; the
 * wizard view model is transient, so each resolve gets a new one, while every other type is a
 * singleton, so Office365Authentication's cached token bytes carry over between calls.
 */
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton<Office365Authentication>();
            services.AddTransient<ClientPlugins.Timelines.ExchangeCalendar.Wizard.AddExchangeCalendarSourceTimelineViewModel>();
            services.AddSingleton<Office365CalendarService>();
            services.AddSingleton<ManicTime.Office365Calendar.DataAccessApi>();
            services.AddSingleton<ExchangeCalendarActivityFetcher>();
            services.AddSingleton<ExchangeCalendarDayViewLoader>();
            services.AddSingleton<Office365Credentials>();
        }

    }
}
