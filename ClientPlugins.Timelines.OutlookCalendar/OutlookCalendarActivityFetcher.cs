/*
 * Supplies Outlook calendar activities for a timeline one day at a time, newest day first. For
 * each day it asks OutlookCalendarImporter for the events between that day's start and end,
 * shifted by the configured day start. It passes factories that create groups and activities bound
 * to the timeline, then yields that day's events ordered by end time, latest first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;


namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GlobalAppSettings _globalAppSettings;


        public OutlookCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _globalAppSettings = globalAppSettings;
        }


        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
        {
            // Read once when enumeration starts, so every day in one pass uses the same shift.
            DayStartShift dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();
            // Counts down so results come newest first; with startDate 10 and endDate 12 the days
            // are 12, 11, 10. If startDate exceeds endDate nothing is yielded.
            for (int date = endDate; date >= startDate; date--)
            {
                var outlookCalendarTimeline = (OutlookCalendarTimeline)timeline;
                var activities = OutlookCalendarImporter.GetEvents(
                    outlookCalendarTimeline.OutlookCalendars,
                    outlookCalendarTimeline.UseCategories, 
                    () => _timelineEntityFactory.Create<Group>(outlookCalendarTimeline), 
                    () => _timelineEntityFactory.Create<Activity>(outlookCalendarTimeline), 
                    date.AsStartDateTime(dayStartShift),
                    date.AsEndDateTime(dayStartShift),
                    dayStartShift);
                foreach (var activity in activities.OrderByDescending(a => a.EndTime))
                {
                    yield return activity;
                }
            }
        }
    }
}
