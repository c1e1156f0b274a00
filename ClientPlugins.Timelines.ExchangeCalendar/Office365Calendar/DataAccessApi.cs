/*
 * Reads calendars, calendar views and mailbox settings from Microsoft Graph, with a bearer token
 * passed on each call. Every request goes through Get, which throws on a non-success status and
 * otherwise parses the body as JSON. List calls go through GetAllPages, which follows each page's
 * @odata.nextLink until a page has none.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using ManicTime.Office365Calendar.Models;
using Newtonsoft.Json.Linq;

namespace ManicTime.Office365Calendar
{
    /// <summary>Reads calendars through the Microsoft Graph v1.0 REST API, following every page.</summary>
    public class DataAccessApi
    {
        /// <summary>
        /// One client is shared by all instances and calls, so connections are reused. Headers are
        /// set per request, not on the client.
        /// </summary>
        private static readonly HttpClient HttpClient = new();

        /// <summary>Graph's address; OFFICE365_GRAPH_URL points it elsewhere.</summary>
        private static string BaseUrl => (Environment.GetEnvironmentVariable("OFFICE365_GRAPH_URL") ?? "https://graph.microsoft.com/v1.0").TrimEnd('/');

        public async Task<Office365CalendarData[]> GetCalendars(string accessToken) =>
            await GetAllPages<Office365CalendarData>(accessToken, $"{BaseUrl}/me/calendars").ToArrayAsync().ConfigureAwait(false);

        /// <summary>
        /// Nothing is sent until the result is enumerated, and each further page is requested only
        /// when enumeration reaches it. The calendar id is escaped because it becomes a path
        /// segment.
        /// </summary>
        public IAsyncEnumerable<CalendarItem> GetCalendarItemsForCalendar(string accessToken, string calendarId, DateTime from, DateTime to) =>
            GetAllPages<CalendarItem>(accessToken,
                $"{BaseUrl}/me/calendars/{Uri.EscapeDataString(calendarId)}/calendarView?startDateTime={Format(from)}&endDateTime={Format(to)}");

        public async Task<Office365TimeZone> GetCalendarTimeZoneSetting(string accessToken) =>
            (await Get(accessToken, $"{BaseUrl}/me/mailboxSettings").ConfigureAwait(false)).ToObject<Office365TimeZone>();

        /// <summary>
        /// Writes the time without offset or zone, whatever its Kind, in a culture-independent
        /// form, so 2:05:09 PM ends in T14:05:09.
        /// </summary>
        private static string Format(DateTime time) => time.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);

        private static async IAsyncEnumerable<T> GetAllPages<T>(string accessToken, string url)
        {
            while (url != null)
            {
                var page = await Get(accessToken, url).ConfigureAwait(false);
                // A page without a value array yields nothing rather than failing.
                foreach (var item in page["value"] ?? new JArray())
                    yield return item.ToObject<T>();
                url = (string)page["@odata.nextLink"];
            }
        }

        private static async Task<JObject> Get(string accessToken, string url)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            // Event times come back in UTC.
            request.Headers.Add("Prefer", "outlook.timezone=\"UTC\"");
            using var response = await HttpClient.SendAsync(request).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"Microsoft Graph answered {(int)response.StatusCode}: {body}");
            return JObject.Parse(body);
        }
    }
}
