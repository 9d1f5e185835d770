/*
 * Serves the day view for Exchange calendar timelines. BeginLoad returns at once after queuing one
 * work item through ThreadHelper, and that work item asks ExchangeCalendarEvents for each
 * timeline's items in the given local range. Results go back through onLoadComplete, which is
 * called once per timeline with a single-entry dictionary, so a caller must count the calls to
 * know when every timeline has answered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// Loads one range of calendar items per timeline on a worker thread and reports each
    /// timeline separately through onLoadComplete.
    /// </summary>
    public class ExchangeCalendarDayViewLoader : IDayViewLoader
    {
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly ExchangeCalendarEvents _events;

        public ExchangeCalendarDayViewLoader(GlobalAppSettings globalAppSettings, ExchangeCalendarEvents events)
        {
            _globalAppSettings = globalAppSettings;
            _events = events;
        }

        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            ThreadHelper.QueueUserWorkItem(delegate
            {
                try
                {
                    foreach (var timeline in timelinesWithTimestamps.Keys)
                    {
                        // A failing timeline reports its own error; the others still load.
                        try
                        {
                            // The day-start shift comes from a fresh settings snapshot for every
                            // timeline. The explicit cast throws for a timeline of another type,
                            // and the catch below reports that as this timeline's error.
                            var activities = _events.Get((ExchangeCalendarTimeline)timeline, fromLocalTime, toLocalTime,
                                _globalAppSettings.GetSnapshot().GetDayStartShift());
                            // A successful result carries the activities, an empty folder list and
                            // null as its third argument, and a null exception is passed alongside
                            // it.
                            onLoadComplete(new[] { timeline }.ToDictionary(t => t, t => new DayViewLoadResult(activities, Array.Empty<Folder>(), null)), null);
                        }
                        catch (Exception exception)
                        {
                            ApplicationLog.WriteError(exception);
                            // A failed timeline still gets a callback, with a null result and the
                            // exception, so a caller waiting for every timeline is not left one
                            // short.
                            onLoadComplete(new[] { timeline }.ToDictionary(t => t, t => (DayViewLoadResult)null), exception);
                        }
                    }
                }
                catch (Exception exception)
                {
                    // Reached only for failures outside the per-timeline try, such as while
                    // enumerating the keys. Every timeline is then reported with a null result,
                    // including any already reported above.
                    ApplicationLog.WriteError(exception);
                    onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(t => t, t => (DayViewLoadResult)null), exception);
                }
            });
        }
    }
}
