/*
 * Fetches Office 365 calendars, calendar items and the time zone setting through the data API,
 * using the access token held in a shared credentials object. Each public method first runs
 * CheckCredentials, either directly or through GetCalendars. CheckCredentials renews the token
 * when it is near expiry. If a timeline was passed, it also copies the renewed credentials onto
 * that timeline and saves it. GetSelectedCalendarsWithItems then streams each chosen calendar
 * together with its items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Main.Logic;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;

// ReSharper disable RedundantCast

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365CalendarService
    {
        private readonly Office365Authentication _authentication;
        /// <summary>
        /// AccessToken is read from this object after CheckCredentials returns, so a renewed token
        /// must be visible through this same instance.
        /// </summary>
        private readonly Office365Credentials _globCredentials;
        private readonly TimelinesMessageClient _timelinesMessageClient;
        private readonly DataAccessApi _dataAccessApi;

        public Office365CalendarService(Office365Credentials globCredentials, Office365Authentication authentication,
            TimelinesMessageClient timelinesMessageClient, DataAccessApi dataAccessApi)
        {
            _globCredentials = globCredentials;
            _authentication = authentication;
            _timelinesMessageClient = timelinesMessageClient;
            _dataAccessApi = dataAccessApi;
        }

        public async IAsyncEnumerable<CalendarWithItems> GetSelectedCalendarsWithItems(DateTime from, DateTime to,
            ExchangeCalendarTimeline? timeline = null)
        {
            await CheckCredentials(timeline).ConfigureAwait(false);
            var calendars = await _dataAccessApi.GetCalendars(_globCredentials.AccessToken).ConfigureAwait(false);

            string[]? selectedCalendars = timeline?.SelectedCalendars;
            // A null or empty selection falls back to calendars flagged IsDefault. Otherwise only
            // calendars whose Id is in the selection are kept, in the API's order. Selected ids
            // that match no calendar are dropped.
            var filteredCalendars = EnumerableHelper.IsNullOrEmpty(selectedCalendars)
                ? calendars.Where(c => c.IsDefault).ToList()
                : calendars.Where(c => selectedCalendars.Contains(c.Id)).ToList();

            foreach (var calendar in filteredCalendars)
            {
                // Items are fetched one calendar at a time, and all of a calendar's items are
                // loaded before it is yielded.
                var items = await _dataAccessApi.GetCalendarItemsForCalendar(_globCredentials.AccessToken, calendar.Id, from, to)
                    .ToArrayAsync();
                
                yield return new CalendarWithItems(calendar, items);
            }
        }

        public async Task<Office365CalendarData[]> GetCalendars(ExchangeCalendarTimeline? timeline = null)
        {
            await CheckCredentials(timeline).ConfigureAwait(false);
            return await _dataAccessApi.GetCalendars(_globCredentials.AccessToken).ConfigureAwait(false);
        }

        public async Task<Office365CalendarViewModelItem[]> GetCalendarViewModelItems()
        {
            var calendars = await GetCalendars().ConfigureAwait(false);
            // Every item starts unchecked. When a calendar has no color, it gets the default
            // calendar color.
            return calendars.Select(a => new Office365CalendarViewModelItem()
            {
                Id = a.Id,
                Name = a.Name,
                IsChecked = false,
                CalendarColor = ClientColorHelper.FromArgb(a.Color.IsNullOrEmpty()
                    ? Office365DefaultCalendarColor.Get()
                    : ColorHelper.ToArgb(a.Color)),
            }).ToArray();
        }
        
        public async Task<Office365TimeZone> GetTimezoneSetting(ExchangeCalendarTimeline? timeline = null)
        {
            await CheckCredentials(timeline).ConfigureAwait(false);
            return await _dataAccessApi.GetCalendarTimeZoneSetting(_globCredentials.AccessToken).ConfigureAwait(false);
        }

        private async Task CheckCredentials(ExchangeCalendarTimeline? timeline = null, CancellationToken cancellationToken = default)
        {
 
            // Renews when fewer than five minutes remain. For example, with ExpiresOn at 12:03 UTC
            // and the time now 12:00, 12:05 is later, so the token is renewed. With ExpiresOn at
            // 12:10, nothing happens.
            if (_globCredentials.ExpiresOn < DateTime.UtcNow.Add(TimeSpan.FromMinutes(5)))
            {
                // Without a serialized token cache, a silent refresh is not attempted and full
                // authentication runs instead.
                if (_globCredentials.SerializedTokenCache == null)
                {
                    await _authentication.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    await _authentication.RefreshTokenSilentlyAsync(shouldAuthenticate: false, cancellationToken).ConfigureAwait(false);
                }

                // The timeline is rewritten and saved only when a renewal actually happened.
                if (timeline != null)
                {
                    UpdateTimelinesCredentials(timeline);
                }
            }
        }

        private void UpdateTimelinesCredentials(ExchangeCalendarTimeline timeline)
        {
            timeline.AccessToken = _globCredentials.AccessToken;
            timeline.ValidUntilUtc = _globCredentials.ExpiresOn.FormatIso8601();
            // Each cache byte is widened to an int, so a byte 200 becomes 200.
            timeline.SerializedTokenCache = _globCredentials.SerializedTokenCache!.Select(a => (int)a).ToArray();
            timeline.SerializedTokenCacheFormat = _globCredentials.SerializedTokenCacheFormat;
            // Blocks until the save finishes. The returned Timestamp is then copied back so the
            // in-memory timeline matches the saved one.
            var result = _timelinesMessageClient.SaveTimeline(timeline, CancellationToken.None).Result;
            timeline.Timestamp = result.Timestamp;
        }
    }
}
