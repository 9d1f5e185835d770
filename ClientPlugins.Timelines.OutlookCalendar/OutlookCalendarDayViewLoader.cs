/*
 * Loads Outlook calendar events for the day view on a background work item and reports each
 * timeline separately through the completion callback. Each timeline's events for the whole
 * requested range come from OutlookCalendarImporter, with no folders attached. A failure for one
 * timeline is logged and reported with a null result and the exception, and the loop moves on to
 * the next timeline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly GlobalAppSettings _globalAppSettings;


        public OutlookCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _globalAppSettings = globalAppSettings;
        }


        /// <summary>
        /// Returns immediately. onLoadComplete runs on the worker thread, once per timeline on the
        /// normal path, each time with a one-entry dictionary.
        /// </summary>
        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            ThreadHelper.QueueUserWorkItem(delegate
            {
                try
                {
                    foreach (var timeline in timelinesWithTimestamps.Keys)
                    {
                        try
                        {
                            // Throws InvalidCastException for a timeline of another type, which
                            // the catch below turns into a null result for that timeline.
                            var outlookCalendarTimeline = (OutlookCalendarTimeline)timeline;
                            // The day start shift is read from a fresh settings snapshot for each
                            // timeline. If onLoadComplete itself throws here, the catch below
                            // calls it again for the same timeline with the exception.
                            onLoadComplete(
                                new[] { timeline }.ToDictionary(
                                    t => t,
                                    t => new DayViewLoadResult(
                                        OutlookCalendarImporter.GetEvents(
                                            outlookCalendarTimeline.OutlookCalendars,
                                            outlookCalendarTimeline.UseCategories, 
                                            () => _timelineEntityFactory.Create<Group>(outlookCalendarTimeline),
                                            () => _timelineEntityFactory.Create<Activity>(outlookCalendarTimeline),
                                            fromLocalTime, 
                                            toLocalTime, 
                                            _globalAppSettings.GetSnapshot().GetDayStartShift()),
                                        Array.Empty<Folder>(),
                                        null)),
                                null);
                        }
                        catch (Exception exception)
                        {
                            ApplicationLog.WriteError(exception);
                            onLoadComplete(new[] { timeline }.ToDictionary(t => t, t => (DayViewLoadResult)null), exception);
                        }
                    }
                }
                catch (Exception exception)
                {
                    // Reached only for errors outside the per-timeline handling; it reports every
                    // timeline with a null result, including any already reported.
                    ApplicationLog.WriteError(exception);
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(t => t, t => (DayViewLoadResult)null), exception);
                }
            });
        }
    }
}
