/*
 * Loads Google Calendar events for the day view on a background work item and reports them through
 * onLoadComplete one timeline at a time. The callback therefore runs on the worker thread, once
 * per timeline on the normal path, so a caller can show each calendar as soon as it is ready. A
 * failure while reading one timeline is reported for that timeline alone, with a null result and
 * the exception, and the loop goes on to the next one.
 */
namespace ClientPlugins.Timelines.GoogleCalendar
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using Finkit.ManicTime.Client.Views.DayView;
  using Finkit.ManicTime.Plugins;
  using Finkit.ManicTime.Plugins.Activities;
  using Finkit.ManicTime.Plugins.Folders;
  using Finkit.ManicTime.Plugins.Groups;
  using Finkit.ManicTime.Plugins.Timelines;
  using Finkit.ManicTime.Shared.Helpers;

  public class GoogleCalendarDayViewLoader : IDayViewLoader
  {
    private readonly ITimelineEntityFactory timelineEntityFactory;

    private readonly GoogleCalendarImporter googleCalendarImporter;

    public GoogleCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter)
    {
      this.timelineEntityFactory = timelineEntityFactory;
      this.googleCalendarImporter = googleCalendarImporter;
    }

    public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
    {
      ThreadHelper.QueueUserWorkItem(() =>
        {
          try
          {
            // Only the keys are read; every timeline must be a GoogleCalendarTimeline or the cast
            // below throws and is reported as that timeline's error.
            foreach (var timeline in timelinesWithTimestamps.Keys)
            {
              try
              {
                // The one-entry dictionary carries this timeline's events, an empty folder array
                // and null for the last result argument, with no exception.
                onLoadComplete(new[] { timeline }.ToDictionary(a => a, a => new DayViewLoadResult(this.googleCalendarImporter.GetEvents(((GoogleCalendarTimeline)a).TimelineKey, () => this.timelineEntityFactory.Create<Group>(timeline), () => this.timelineEntityFactory.Create<Activity>(timeline), ((GoogleCalendarTimeline)a).CalendarsToShow, fromLocalTime, toLocalTime), new Folder[0], null)), null);
              }
              catch (Exception ex)
              {
                onLoadComplete(new[] { timeline }.ToDictionary(a => a, a => (DayViewLoadResult)null), ex);
              }
            }
          }
          catch (Exception ex)
          {
            // Reached only if something outside the per-timeline handler throws; every timeline is
            // then reported with a null result and the same exception.
            onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult)null), ex);
          }
        });
    }
  }
}
