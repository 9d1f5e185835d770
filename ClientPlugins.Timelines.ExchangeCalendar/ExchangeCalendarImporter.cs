/*
 * Turns calendar items into timeline activities for a from..to range, drawing on one of two
 * sources. GetEvents picks the source: stored username and password select the legacy Exchange Web
 * Services path, and an access token selects the Office 365 path, which also loads the user's time
 * zone. Each path builds its groups with getNewGroup and one activity per kept item. All-day items
 * are kept only when they start at the shifted range start, and then span the whole range as
 * inactive activities. Timed items are kept only when they overlap the range.
 */
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using Exchange365WS;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using Finkit.ManicTime.Shared.TimeProviders;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShifting;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public static class ExchangeCalendarImporter
    {
        /// <summary>
        /// Fetches and converts the items for one timeline. Both credential checks come before the
        /// token check, so stored credentials win over a token.
        /// </summary>
        public static Activity[] GetEvents(
            ExchangeCalendarTimeline timeline,
            Func<Group> getNewGroup,
            Func<Activity> getNewActivity,
            DateTime from,
            DateTime to,
            Office365CalendarService office365CalenderService,
            Func<string, string> decryptPassword,
            TimeSpan dayStartShift)
        {
            // A password with no username falls through to the token check instead of throwing.
            if (timeline.Properties.TryGetValue("password", out object passwordObj))
            {
                if (timeline.Properties.TryGetValue("username", out object username))
                {
                    var password = decryptPassword((string)passwordObj);
                    // The query reaches one day past to; timed items beyond to are dropped later
                    // by the overlap check.
                    var items = ExchangeCalendarService.GetCalendarItems(
                        (string)username,
                        password,
                        from,
                        to.AddDays(1));

                    return GetActivitiesLegacyEWS(getNewActivity, getNewGroup, items.ToArray(), from, to, dayStartShift);
                }
            }

            if (timeline.AccessToken != null)
            {
                // Blocks the calling thread until the async calendar sequence is fully collected
                // into an array.
                var calendars = office365CalenderService.GetSelectedCalendarsWithItems(from, to.AddDays(1), timeline).ToArrayAsync().Result;
                var timeZone = office365CalenderService.GetTimezoneSetting(timeline).Result;
                // When no calendars are selected, every item goes into one fixed "Calendar" group
                // rather than one group per calendar.
                return GetActivitiesFromOffice365(getNewActivity, getNewGroup, calendars, from, to, dayStartShift, timeZone, timeline.SelectedCalendars.IsNullOrEmpty());
            }

            // Reached when there is neither a username and password pair nor an access token.
            throw new Exception("Username / Password not found / Token not supported");
        }

        private static Activity[] GetActivitiesFromOffice365(Func<Activity> getNewActivity, Func<Group> getNewGroup, CalendarWithItems[] calendarContainers, DateTime from, DateTime to, TimeSpan dayStartShift, Office365TimeZone timeZone, bool singleGroup)
        {
            // The mailbox time zone id must be a known system id, or FindSystemTimeZoneById throws
            // and no activities are returned.
            var timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(timeZone.TimeZone);
            var activities = new List<Activity>();

            foreach (var container in calendarContainers)
            {
                // A fresh group is created for each calendar container, even in single-group mode,
                // where all of them share SourceId "Calendar".
                var group = singleGroup ? getNewGroup().ToCalendarLegacyGroup() : getNewGroup().ToCalendarGroup(container.CalendarData.Name, container.CalendarData.Color);
                var items = container.Items;

                for (int i = 0; i < items.Length; i += 1)
                {
                    var evt = items[i];

                    if (evt.IsAllDay)
                    {
                        // An all-day item survives only if its start equals from after
                        // GetShiftedTime with the day-start shift; an exact match is required.
                        if (from.GetShiftedTime(dayStartShift) != evt.Start.DateTime)
                        {
                            continue;
                        }
                    }

                    // The range bounds are shifted the same way. For all-day items the result is
                    // computed but not used, since their times come from from..to.
                    var eventTime = CalendarItemService.GetTimes(evt, timeZoneInfo, from.GetShiftedTime(dayStartShift), to.GetShiftedTime(dayStartShift));

                    if (!evt.IsAllDay)
                    {
                        // A null result drops a timed item; all-day items skip this check.
                        if (eventTime == null)
                        {
                            continue;
                        }
                    }

                    var activity = getNewActivity();
                    activity.SourceId = evt.Id;
                    // Builds "Subject [Location] (Cat1, Cat2)", leaving out each bracket when its
                    // part is empty, e.g. "Standup [Room 2] (Work)".
                    activity.DisplayName = $"{evt.Subject}{(string.IsNullOrEmpty(evt.Location?.DisplayName) ? "" : $" [{evt.Location.DisplayName}]")}{(evt.Categories != null && evt.Categories.Count > 0 ? $" ({string.Join(", ", evt.Categories)})" : "")}";
                    string subject = evt.Subject;

                    if (evt.IsAllDay)
                    {
                        // The all-day item covers the whole requested range and is marked
                        // inactive.
                        activity.StartTime = from;
                        activity.EndTime = to;
                        activity.IsActive = false;
                    }
                    else
                    {
                        activity.StartTime = eventTime.StartTime;
                        activity.EndTime = eventTime.EndTime;
                    }

                    activity.Group = group;
                    // The details and tooltip texts are derived from the full display name plus
                    // the bare subject.
                    activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(subject);
                    activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(subject);
                    activities.Add(activity);
                }
            }
            return activities.ToArray();
        }

        /// <summary>
        /// Fills in the fixed single "Calendar" group with a default blue colour, the same values
        /// the legacy EWS path uses.
        /// </summary>
        private static Group ToCalendarLegacyGroup(this Group group)
        {
            group.SourceId = "Calendar";
            group.DisplayName = "Calendar";
            group.Color = ColorHelper.RgbValuesToColor(0x87, 0xb6, 0xfd);
            group.DisplayKey = group.DisplayName;
            return group;
        }

        private static Group ToCalendarGroup(this Group group, string calendarName, string calendarColor)
        {
            group.DisplayName = calendarName;
            group.DisplayKey = group.DisplayName;
            // A calendar with no colour gets the same default blue as the single group.
            group.Color = calendarColor != null ? ColorHelper.ToRgb(calendarColor) : ColorHelper.RgbValuesToColor(0x87, 0xb6, 0xfd);
            // SourceId is the calendar name, so two calendars with the same name end up with equal
            // SourceIds.
            group.SourceId = calendarName;
            return group;
        }

        /// <summary>
        /// Converts legacy EWS items; everything goes into one "Calendar" group, and item times are
        /// converted with ToClockLocalTime.
        /// </summary>
        private static Activity[] GetActivitiesLegacyEWS(Func<Activity> getNewActivity, Func<Group> getNewGroup, CalendarItemType[] calendarItemTypes, DateTime from, DateTime to, TimeSpan dayStartShift)
        {
            var group = getNewGroup();
            group.SourceId = "Calendar";
            group.DisplayName = "Calendar";
            group.Color = ColorHelper.RgbValuesToColor(0x87, 0xb6, 0xfd);
            group.DisplayKey = group.DisplayName;

            var activities = new List<Activity>();

            for (int i = 0; i < calendarItemTypes.Length; i += 1)
            {
                CalendarItemType eventType = calendarItemTypes[i];

                if (eventType.IsAllDayEvent)
                {
                    if (from.GetShiftedTime(dayStartShift) != eventType.Start.ToClockLocalTime())
                    {
                        continue;
                    }
                }
                else if (eventType.End.ToClockLocalTime() <= from || eventType.Start.ToClockLocalTime() >= to)
                {
                    // As on the Office 365 path, timed items outside from..to are skipped.
                    continue;
                }
                
                var activity = getNewActivity();
                activity.SourceId = eventType.ItemId.Id;
                activity.DisplayName = $"{eventType.Subject}{(string.IsNullOrEmpty(eventType.Location) ? "" : $" [{eventType.Location}]")}{(eventType.Categories == null || eventType.Categories.Length == 0 ? "" : $" ({string.Join(", ", eventType.Categories)})")}";
                var subject = eventType.Subject;

                if (eventType.IsAllDayEvent)
                {
                    activity.StartTime = from;
                    activity.EndTime = to;
                    activity.IsActive = false;
                }
                else
                {
                    // Timed items are clamped to from..to.
                    activity.StartTime = (from > eventType.Start.ToClockLocalTime()) ? from : eventType.Start.ToClockLocalTime();
                    // Example: for a 9:00–17:00 range, an 8:00–10:00 item becomes 9:00–10:00.
                    activity.EndTime = (to < eventType.End.ToClockLocalTime()) ? to : eventType.End.ToClockLocalTime();
                }

                activity.Group = group;
                activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(subject);
                activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(subject);
                activities.Add(activity);
            }

            return activities.ToArray();
        }
    }
}
