/*
 * Fetches Google calendars and their events for a timeline key. Every call first gets the key's
 * credential and an access token from it. The credential comes from the token files in the content
 * folder, or from browser consent when none is stored. Lists are read through GetAllPages, which
 * follows nextPageToken to the last page. GetCalendarEvents also reads the calendar list to name
 * and colour each requested calendar, and turns each event's start and end into DateTimeOffset
 * values through Time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Util.Store;
using ManicTime.GoogleCalendar;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    /// <summary>
    /// Reads the Google Calendar v3 REST API with the credential of a timeline key; the tokens are kept in
    /// the plug-in's content folder, one user per key.
    /// </summary>
    public class GoogleCalendarService
    {
        // The Client ID and secret identify the application to Google's authorization server.
        private const string ClientId = "<your-client-id>";
        private const string ClientSecret = "<your-client-secret>";
        /// <summary>
        /// Read-only calendar access is the only scope requested.
        /// </summary>
        private static readonly string[] Scopes = { "https://www.googleapis.com/auth/calendar.readonly" };
        /// <summary>
        /// Shared by all instances. The bearer header is set per request, so one client serves
        /// every key.
        /// </summary>
        private static readonly HttpClient HttpClient = new();

        private readonly string contentDir;

        public GoogleCalendarService(string contentDir)
        {
            this.contentDir = contentDir;
        }

        /// <summary>The Calendar API's address; GOOGLE_CALENDAR_URL points it elsewhere.</summary>
        private static string BaseUrl => (Environment.GetEnvironmentVariable("GOOGLE_CALENDAR_URL") ?? "https://www.googleapis.com/calendar/v3").TrimEnd('/');

        /// <summary>The stored credential of the key, or Google's consent in a browser when there is none.</summary>
        public Task<UserCredential> GetCredentialsAsync(string key, CancellationToken cancellationToken) =>
            GoogleWebAuthorizationBroker.AuthorizeAsync(
                new ClientSecrets { ClientId = ClientId, ClientSecret = ClientSecret },
                Scopes, key, cancellationToken, new FileDataStore(contentDir, true));

        public async Task<GoogleCalendarListItem[]> GetCalendarList(string key)
        {
            // Only each entry's id and summary are kept; the other fields are dropped.
            var calendars = await GetAllPages(await GetAccessToken(key).ConfigureAwait(false), $"{BaseUrl}/users/me/calendarList").ConfigureAwait(false);
            return calendars.Select(c => new GoogleCalendarListItem { Id = (string)c["id"], Name = (string)c["summary"] }).ToArray();
        }

        public async Task<GoogleCalendarEventGroup[]> GetCalendarEvents(string key, DateTime from, DateTime to, string[] calendarIds)
        {
            var accessToken = await GetAccessToken(key).ConfigureAwait(false);
            // The calendar list is fetched once per call and searched for each requested id.
            var calendars = await GetAllPages(accessToken, $"{BaseUrl}/users/me/calendarList").ConfigureAwait(false);
            var groups = new List<GoogleCalendarEventGroup>();
            // Groups follow the order of calendarIds. A null array gives an empty result, and a
            // repeated id gives a repeated group.
            foreach (var calendarId in calendarIds ?? [])
            {
                var calendar = calendars.FirstOrDefault(c => (string)c["id"] == calendarId);
                // singleEvents=true makes Google expand recurring events into their separate
                // occurrences, so each occurrence becomes its own event.
                var events = await GetAllPages(accessToken,
                    $"{BaseUrl}/calendars/{Uri.EscapeDataString(calendarId)}/events?singleEvents=true&timeMin={Format(from)}&timeMax={Format(to)}").ConfigureAwait(false);
                // An id that is not in the calendar list still gets a group, titled with its id
                // and coloured grey (158, 158, 158).
                groups.Add(new GoogleCalendarEventGroup
                {
                    Id = calendarId,
                    Title = (string)calendar?["summary"] ?? calendarId,
                    Color = calendar?["backgroundColor"] is { } color ? ColorHelper.ToRgb((string)color) : ColorHelper.RgbValuesToColor(158, 158, 158),
                    CalendarEvents = events.Select(e => new GoogleCalendarEvent
                    {
                        Id = (string)e["id"],
                        Summary = (string)e["summary"],
                        Location = (string)e["location"],
                        Description = (string)e["description"],
                        IsAllDay = e["start"]?["date"] != null,
                        StartTime = Time(e["start"]),
                        EndTime = Time(e["end"])
                    }).ToList()
                });
            }
            return groups.ToArray();
        }

        /// <summary>
        /// Treats the time as local whatever its Kind and adds this machine's offset. For example,
        /// 09:00 on a UTC+2 machine becomes T09:00:00+02:00. Escaping keeps the '+' from being read
        /// as a space in the query.
        /// </summary>
        private static string Format(DateTime time) =>
            Uri.EscapeDataString(new DateTimeOffset(DateTime.SpecifyKind(time, DateTimeKind.Local)).ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture));

        /// <summary>{date} (all day) at midnight of that date, or {dateTime} on this machine's clock.</summary>
        private static DateTimeOffset Time(JToken time) =>
            time?["date"] is { } date
                ? new DateTimeOffset(DateTime.ParseExact((string)date, "yyyy-MM-dd", CultureInfo.InvariantCulture), TimeSpan.Zero)
                : DateTimeOffset.Parse((string)time?["dateTime"], CultureInfo.InvariantCulture).ToLocalTime();

        private async Task<string> GetAccessToken(string key)
        {
            // Passing CancellationToken.None means the caller cannot cancel a consent flow started
            // here.
            var credential = await GetCredentialsAsync(key, CancellationToken.None).ConfigureAwait(false);
            return await credential.GetAccessTokenForRequestAsync().ConfigureAwait(false);
        }

        private static async Task<List<JToken>> GetAllPages(string accessToken, string url)
        {
            var items = new List<JToken>();
            string pageToken = null;
            do
            {
                // The first request uses the URL as given. Later ones add pageToken with '&' when
                // the URL already has a query, otherwise with '?'.
                using var request = new HttpRequestMessage(HttpMethod.Get, pageToken == null ? url : $"{url}{(url.Contains('?') ? '&' : '?')}pageToken={Uri.EscapeDataString(pageToken)}");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                using var response = await HttpClient.SendAsync(request).ConfigureAwait(false);
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // A failed page aborts the whole read and discards the pages already gathered.
                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException($"Google Calendar answered {(int)response.StatusCode}: {body}");
                // Times stay text, with their offsets.
                var page = JObject.Load(new JsonTextReader(new StringReader(body)) { DateParseHandling = DateParseHandling.None });
                // A page without items adds nothing. The do-while means at least one request is
                // always sent.
                items.AddRange(page["items"] ?? new JArray());
                pageToken = (string)page["nextPageToken"];
            } while (pageToken != null);
            return items;
        }
    }
}
