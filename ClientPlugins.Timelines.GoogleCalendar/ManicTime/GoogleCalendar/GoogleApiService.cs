using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;

namespace ManicTime.GoogleCalendar
{
    /// <summary>
    /// The calendar service calls: the calendar list, the colour definitions and the events of
    /// chosen calendars. Lists that come in pages are read to their last page.
    /// </summary>
    public static class GoogleApiService
    {
        public static async Task<CalendarList> GetCalendarListAsync(CalendarService service)
        {
            var request = service.CalendarList.List();
            var entries = new List<CalendarListEntry>();
            CalendarList page;
            do
            {
                page = await request.ExecuteAsync().ConfigureAwait(false);
                entries.AddRange(page.Items ?? []);
                request.PageToken = page.NextPageToken;
            } while (page.NextPageToken != null);

            return new CalendarList { Items = entries };
        }

        /// <summary>
        /// The calendar colours by colour id.
        /// </summary>
        public static async Task<IDictionary<string, ColorDefinition>> GetColorsAsync(CalendarService service)
        {
            return (await service.Colors.Get().ExecuteAsync().ConfigureAwait(false)).Calendar;
        }

        /// <summary>
        /// One group per chosen calendar still in the user's calendar list, in the list's order,
        /// with the events that overlap from..to; recurring events come as their single instances.
        /// </summary>
        public static async Task<CalendarEventGroup[]> GetCalendarEventsAsync(CalendarService service, DateTime from, DateTime to, string[] calendarIds, IDictionary<string, ColorDefinition> colors)
        {
            var calendarList = await GetCalendarListAsync(service).ConfigureAwait(false);
            var groups = new List<CalendarEventGroup>();
            foreach (var calendar in calendarList.Items.Where(a => calendarIds.Contains(a.Id)))
            {
                var request = service.Events.List(calendar.Id);
                request.TimeMinDateTimeOffset = from;
                request.TimeMaxDateTimeOffset = to;
                request.SingleEvents = true;
                var events = new List<CalendarEvent>();
                Events page;
                do
                {
                    page = await request.ExecuteAsync().ConfigureAwait(false);
                    events.AddRange((page.Items ?? []).Select(ToCalendarEvent));
                    request.PageToken = page.NextPageToken;
                } while (page.NextPageToken != null);

                groups.Add(new CalendarEventGroup
                {
                    Id = calendar.Id,
                    Title = calendar.Summary,
                    // The calendar's own colour supersedes the one its colour id names.
                    Color = ColorHelper.ToArgb(calendar.BackgroundColor ?? colors[calendar.ColorId].Background),
                    CalendarEvents = events.ToArray()
                });
            }

            return groups.ToArray();
        }

        private static CalendarEvent ToCalendarEvent(Event calendarEvent)
        {
            return new CalendarEvent
            {
                Id = calendarEvent.Id,
                Summary = calendarEvent.Summary,
                Location = calendarEvent.Location,
                Description = calendarEvent.Description,
                IsAllDay = calendarEvent.Start.Date != null,
                StartTime = ToLocalTime(calendarEvent.Start),
                EndTime = ToLocalTime(calendarEvent.End)
            };
        }

        private static DateTimeOffset ToLocalTime(EventDateTime time)
        {
            return time.DateTimeDateTimeOffset?.ToLocalTime() ?? new DateTimeOffset(DateTime.Parse(time.Date, CultureInfo.InvariantCulture));
        }
    }
}
