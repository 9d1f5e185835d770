/*
 * Turns calendar events fetched from the calendar service into timeline activities. GetEvents
 * waits for the service, makes one group per returned calendar carrying its title, color and id,
 * and keeps only the events that overlap the requested range. Each kept event becomes an activity
 * in that group, with its times clipped to from..to. All-day events instead span the whole range
 * and are marked inactive.
 */
using System;
using System.Linq;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarImporter
    {
        /// <summary>
        /// Shared singleton that supplies the events; GetEvents waits synchronously for its result.
        /// </summary>
        readonly GoogleCalendarService googleCalendarService;
        /// <summary>
        /// Read on each call to get the current day start shift, so settings changes apply without
        /// recreating the importer.
        /// </summary>
        readonly GlobalAppSettings globalAppSettings;

        public GoogleCalendarImporter(GoogleCalendarService googleCalendarService, GlobalAppSettings globalAppSettings)
        {
            this.googleCalendarService = googleCalendarService;
            this.globalAppSettings = globalAppSettings;
        }

        /// <summary>
        /// Returns one activity per event in the selected calendars, grouped by calendar.
        /// This blocks on the service call through .Result until every calendar has been fetched.
        /// </summary>
        public Activity[] GetEvents(
            string timelineKey,
            Func<Finkit.ManicTime.Plugins.Groups.Group> createGroup,
            Func<Activity> createActivity,
            string[] calendarIds,
            DateTime from,
            DateTime to)
        {
            return googleCalendarService
                .GetCalendarEvents(timelineKey, from, to, calendarIds)
                .Result
                .SelectMany(eventGroup => {
                    // The shift is read once per calendar and used only in the overlap filter
                    // below.
                    var dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();
                    var group = createGroup();
                    // Display key and display name both take the calendar title.
                    group.DisplayKey = group.DisplayName = eventGroup.Title;
                    group.Color = eventGroup.Color;
                    group.SourceId = eventGroup.Id;

                    // An event is kept if it overlaps the shifted days from..to: it ends after
                    // the day start of from and starts before the day start of to.
                    return eventGroup.CalendarEvents
                        .Where(a => a.EndTime.DateTime.FromUnshiftedDateTime() > from.AsStartDate(dayStartShift) && a.StartTime.DateTime.FromUnshiftedDateTime() < to.AsStartDate(dayStartShift))
                        .Select(calendarEvent => {
                            var pluginActivity = createActivity();
                            // Prefixing the calendar id keeps ids unique across calendars:
                            // calendar "work" with event "e1" gives "work/e1".
                            pluginActivity.SourceId = group.SourceId + "/" + calendarEvent.Id;
                            // The location line, with its br markup, is appended only when a
                            // location exists; the resulting text also feeds the details and
                            // tooltip helpers below.
                            pluginActivity.DisplayName = calendarEvent.Summary + (!string.IsNullOrEmpty(calendarEvent.Location) ? "<br />Location: " + calendarEvent.Location + "<br />" : "");
                            pluginActivity.DetailsDescription = pluginActivity.DisplayName.GetPluginDetailsDescription(calendarEvent.Description);
                            pluginActivity.TooltipDescription = pluginActivity.DisplayName.GetPluginTooltipDescription(calendarEvent.Description);

                            // All-day events ignore their own dates and cover the full requested
                            // range.
                            if (calendarEvent.IsAllDay)
                            {
                                pluginActivity.StartTime = from;
                                pluginActivity.EndTime = to;
                                pluginActivity.IsActive = false;
                            }
                            else
                            {
                                // Clipping to the range: from 09:00 and an event at 08:00–10:00
                                // give 09:00–10:00. This uses the raw event times, while the
                                // filter above compares shifted times.
                                pluginActivity.StartTime = from > calendarEvent.StartTime.DateTime ? from : calendarEvent.StartTime.DateTime;
                                pluginActivity.EndTime = to < calendarEvent.EndTime.DateTime ? to : calendarEvent.EndTime.DateTime;
                            }

                            pluginActivity.Group = group;

                            return pluginActivity;
                        });
                })
                .ToArray();
        }

    }
}
