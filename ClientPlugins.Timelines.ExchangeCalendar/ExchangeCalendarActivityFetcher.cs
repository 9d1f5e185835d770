/*
 * Turns a range of day numbers into activities for one Exchange calendar timeline by asking
 * ExchangeCalendarEvents for one day's items at a time. Enumeration is lazy, so a day's items are
 * requested only when the caller's iteration reaches that day.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// Lists a timeline's calendar items as activities, one day at a time, newest day first.
    /// </summary>
    public class ExchangeCalendarActivityFetcher : IActivityFetcher
    {
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly ExchangeCalendarEvents _events;

        public ExchangeCalendarActivityFetcher(GlobalAppSettings globalAppSettings, ExchangeCalendarEvents events)
        {
            _globalAppSettings = globalAppSettings;
            _events = events;
        }

        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
        {
            // Read once per enumeration, so every day in one pass uses the same shift even if the
            // setting changes while the caller is still iterating.
            TimeSpan dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();
            // Counts down from endDate to startDate inclusive; when startDate is greater than
            // endDate, the loop never runs and nothing is yielded.
            for (int date = endDate; date >= startDate; date--)
            {
                // The explicit cast throws InvalidCastException for a timeline of any other type.
                // Because this is an iterator, the exception comes on the first MoveNext, not when
                // Enumerate is called.
                var activities = _events.Get((ExchangeCalendarTimeline)timeline,
                    date.AsStartDateTime(dayStartShift), date.AsEndDateTime(dayStartShift), dayStartShift);
                // Within a day, latest end first, matching the newest-first order across days.
                foreach (var activity in activities.OrderByDescending(a => a.EndTime))
                {
                    yield return activity;
                }
            }
        }
    }
}
