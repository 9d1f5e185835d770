/*
 * Wraps the Microsoft Graph calendar endpoints in three public reads. Every call builds an
 * authorized GET through CreateRequest and goes through Send, which throws on a non-success status
 * and parses the JSON body. List endpoints go through GetPages, which yields each page's Value
 * items and then follows the page's next link. Item reads first fetch the mailbox time zone and
 * pass it on every page request, so the service returns item times in that zone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar
{
    /// <summary>
    /// Reads calendars, their items and the mailbox time zone from the calendar REST service with a
    /// Bearer token. A refused request throws HttpRequestException.
    /// </summary>
    public class DataAccessApi
    {
        /// <summary>The service's base address; the environment variable points it elsewhere.</summary>
        public static string BaseAddress => Environment.GetEnvironmentVariable("EXCHANGE_CALENDAR_REST_URL") ?? "https://graph.microsoft.com";

        /// <summary>
        /// Web defaults: property names are matched case-insensitively, written in camelCase, and
        /// numbers may arrive as quoted strings.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        private readonly HttpClient _httpClient = new HttpClient();

        public async Task<Office365CalendarData[]> GetCalendars(string accessToken)
        {
            // Every page is read before the array is returned, so a failure on any page means no
            // calendars are returned.
            return await GetPages<Office365CalendarData>(accessToken, $"{BaseAddress}/v1.0/me/calendars", null).ToArrayAsync().ConfigureAwait(false);
        }

        /// <summary>The items overlapping from..to (local times), their times given in the mailbox's zone.</summary>
        public async IAsyncEnumerable<Office365Event> GetCalendarItemsForCalendar(string accessToken, string calendarId, DateTime from, DateTime to)
        {
            // One extra request per call, made before any page is fetched, to learn the zone in
            // which the items' times will be given.
            var timeZone = await GetCalendarTimeZoneSetting(accessToken).ConfigureAwait(false);
            // The id is escaped so that any reserved character in it cannot change the path or the
            // query.
            var url = $"{BaseAddress}/v1.0/me/calendars/{Uri.EscapeDataString(calendarId)}/calendarView" +
                      $"?startDateTime={FormatLocal(from)}&endDateTime={FormatLocal(to)}";
            await foreach (var item in GetPages<Office365Event>(accessToken, url, timeZone.TimeZone).ConfigureAwait(false))
            {
                yield return item;
            }
        }

        public async Task<Office365TimeZone> GetCalendarTimeZoneSetting(string accessToken)
        {
            using var request = CreateRequest(accessToken, $"{BaseAddress}/v1.0/me/mailboxSettings/timeZone", null);
            return await Send<Office365TimeZone>(request).ConfigureAwait(false);
        }

        /// <summary>
        /// A time of any kind is labelled local, because SpecifyKind relabels without converting,
        /// and is then written with the local offset. For example, 09:00 in a zone at UTC+02:00
        /// gives ...T09:00:00+02:00, escaped so that '+' is not read as a space in the query.
        /// </summary>
        private static string FormatLocal(DateTime time) =>
            Uri.EscapeDataString(new DateTimeOffset(DateTime.SpecifyKind(time, DateTimeKind.Local)).ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture));

        /// <summary>Follows the next-page links until the last page.</summary>
        private async IAsyncEnumerable<T> GetPages<T>(string accessToken, string url, string timeZone)
        {
            // Pages are fetched only as the caller consumes items, so stopping early sends no
            // further requests.
            while (url != null)
            {
                using var request = CreateRequest(accessToken, url, timeZone);
                var page = await Send<Office365Page<T>>(request).ConfigureAwait(false);
                // A page with no Value array counts as empty.
                foreach (var item in page.Value ?? Array.Empty<T>())
                {
                    yield return item;
                }

                // The next link is a complete URL and is requested as it is; the time zone header
                // goes with every page.
                url = page.NextLink;
            }
        }

        private static HttpRequestMessage CreateRequest(string accessToken, string url, string timeZone)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            // Only item reads pass a time zone; the calendar list and mailbox setting requests go
            // out without the Prefer header.
            if (timeZone != null)
            {
                // TryAddWithoutValidation skips header parsing for the quoted value. With this
                // preference, the service returns event start and end in the mailbox's zone, which
                // CalendarItemService.GetTimes then converts to local time.
                request.Headers.TryAddWithoutValidation("Prefer", $"outlook.timezone=\"{timeZone}\"");
            }

            return request;
        }

        private async Task<T> Send<T>(HttpRequestMessage request)
        {
            // The response is disposed when Send returns, after its content has been read.
            using var response = await _httpClient.SendAsync(request).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<T>(JsonOptions).ConfigureAwait(false);
        }
    }
}
