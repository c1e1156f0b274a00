/*
 * Reads calendars, calendar items and time zone settings from an Office 365 data API, and makes
 * sure credentials are fresh before each request. Each public call first runs
 * EnsureAuthentication, which renews the shared globalCredentials when they expire within ten
 * minutes, and then passes globalCredentials.AccessToken to dataAccessApi. When a timeline is
 * supplied and a renewal happened, the new token state is copied onto that timeline and saved, and
 * the saved timestamp is written back to it. GetSelectedCalendarsWithItems streams calendars one
 * at a time, each with all of its items in the requested range.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Microsoft.Identity.Client;
using Microsoft.Extensions.DependencyInjection;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Client;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Shared.TimeProviders;
using TimeProvider = Finkit.ManicTime.Shared.TimeProviders.TimeProvider;

using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365CalendarService
    {
        private readonly Office365Authentication authentication;
        /// <summary>
        /// Shared by every call: data requests read its AccessToken only after EnsureAuthentication
        /// has run, so each request uses whatever token it holds at that moment.
        /// </summary>
        private readonly Office365Credentials globalCredentials;
        private readonly TimelinesMessageClient timelinesMessageClient;
        private readonly DataAccessApi dataAccessApi;
        private readonly TimeProvider timeProvider;
        #region Init

        public Office365CalendarService(
            Office365Credentials globalCredentials,
            Office365Authentication authentication,
            TimelinesMessageClient timelinesMessageClient,
            DataAccessApi dataAccessApi,
            TimeProvider timeProvider)
        {
            this.globalCredentials = globalCredentials;
            this.authentication = authentication;
            this.timelinesMessageClient = timelinesMessageClient;
            this.dataAccessApi = dataAccessApi;
            this.timeProvider = timeProvider;
        }

        #endregion

        #region Public methods

        public async IAsyncEnumerable<CalendarWithItems> GetSelectedCalendarsWithItems(DateTime from, DateTime to, ExchangeCalendarTimeline? timeline = null)
        {
            await EnsureAuthentication(timeline).ConfigureAwait(false);

            var selectedCalendarsFilter = timeline?.SelectedCalendars;

            var allCalendars = await dataAccessApi.GetCalendars(globalCredentials.AccessToken).ConfigureAwait(false);

            IReadOnlyList<Office365CalendarData> calendars;
            // A timeline with selected ids keeps only calendars whose Id is in that list, and
            // selected ids that match no calendar are dropped. For example, the selection
            // ["a","b"] against calendars a and c yields only a. With no timeline or an empty
            // selection, only calendars flagged IsDefault are kept.
            if (!selectedCalendarsFilter.IsNullOrEmpty())
            {
                calendars = allCalendars.Where(c => selectedCalendarsFilter.Contains(c.Id)).ToList();
            }
            else
            {
                calendars = allCalendars.Where(c => c.IsDefault).ToList();
            }

            foreach (var calendar in calendars)
            {
                // Calendars are handled one after another, and each calendar's items are fully
                // buffered into an array before it is yielded. The consumer therefore never sees a
                // calendar with a partial item list.
                yield return new CalendarWithItems(calendar, await GetCalendarItemsAsync(calendar.Id, from, to).ToArrayAsync());
            }

            async IAsyncEnumerable<CalendarItem> GetCalendarItemsAsync(string calendarId, DateTime startDate, DateTime endDate)
            {
                // The access token is read when enumeration starts, after the outer method's
                // authentication check.
                await foreach (var item in dataAccessApi.GetCalendarItemsForCalendar(globalCredentials.AccessToken, calendarId, startDate, endDate).ConfigureAwait(false))
                {
                    yield return item;
                }
            }
        }

        public async Task<Office365CalendarData[]> GetCalendars(ExchangeCalendarTimeline? timeline = null)
        {
            await EnsureAuthentication(timeline).ConfigureAwait(false);

            return await dataAccessApi.GetCalendars(globalCredentials.AccessToken).ConfigureAwait(false);
        }

        public async Task<Office365CalendarViewModelItem[]> GetCalendarViewModelItems()
        {
            // No timeline is passed here, so a token renewal triggered by this call is not saved
            // to any timeline.
            var calendars = await GetCalendars().ConfigureAwait(false);

            return calendars.Select(a => new Office365CalendarViewModelItem()
            {
                Id = a.Id,
                Name = a.Name,
                IsChecked = false,
                CalendarColor = ClientColorHelper.FromArgb((a.Color.IsNullOrEmpty()) ? 
                                                           Office365DefaultCalendarColor.Get() : 
                                                           ColorHelper.ToArgb(a.Color))
            }).ToArray();
        }

        public async Task<Office365TimeZone> GetTimezoneSetting(ExchangeCalendarTimeline? timeline = null)
        {
            await EnsureAuthentication(timeline).ConfigureAwait(false);

            return await dataAccessApi.GetCalendarTimeZoneSetting(globalCredentials.AccessToken).ConfigureAwait(false);
        }

        #endregion

        #region Private methods

        private async Task EnsureAuthentication(ExchangeCalendarTimeline? timeline, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Renews ten minutes before actual expiry. For example, with a token valid until 12:05
            // and now 11:58, the check compares 12:05 < 12:08 and renews. With a token valid until
            // 12:30, nothing happens, and no timeline is updated.
            if (globalCredentials.ValidUntilUtc < timeProvider.GetUtcDateTimeNow(DateTimeKind.Utc).Add(TimeSpan.FromMinutes(10)))
            {
                // Without a serialized token cache, a full authentication is run. Otherwise, a
                // silent refresh is attempted.
                if (globalCredentials.SerializedTokenCache == null)
                {
                    await authentication.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    await authentication.RefreshTokenSilentlyAsync(false, cancellationToken).ConfigureAwait(false);
                }

                // The timeline is touched only when a renewal actually ran.
                if (timeline != null)
                {
                    UpdateTimeline(timeline);
                }
            }
        }

        private void UpdateTimeline(ExchangeCalendarTimeline timeline)
        {
            timeline.AccessToken = globalCredentials.AccessToken; 
            timeline.ValidUntilUtc = globalCredentials.ValidUntilUtc.FormatIso8601();
            // Each element of the serialized token cache is cast to int for storage on the
            // timeline.
            timeline.SerializedTokenCache = globalCredentials.SerializedTokenCache.Select(a => (int)a).ToArray();
            timeline.SerializedTokenCacheFormat = globalCredentials.SerializedTokenCacheFormat;

            // Blocks on the save via .Result, and it cannot be cancelled. The returned Timestamp
            // is copied back so the in-memory timeline matches the persisted one.
            var persistedTimeline = timelinesMessageClient.SaveTimeline(timeline, CancellationToken.None).Result;
            timeline.Timestamp = persistedTimeline.Timestamp;
        }
        #endregion
    }
}
