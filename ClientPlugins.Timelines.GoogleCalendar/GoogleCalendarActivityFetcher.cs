/*
 * Yields the activities of a Google Calendar timeline for a range of day numbers, newest first, by
 * asking the importer for each day's events separately. Day boundaries come from the global
 * day-start shift, and the importer is given factories that create Group and Activity entities
 * tied to the timeline being read. Since Enumerate is an iterator, nothing runs until the caller
 * starts enumerating.
 */
namespace ClientPlugins.Timelines.GoogleCalendar
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using Finkit.ManicTime.Client.Plugins;
  using Finkit.ManicTime.Common;
  using Finkit.ManicTime.Plugins.Activities;
  using Finkit.ManicTime.Plugins.Groups;
  using Finkit.ManicTime.Plugins.Timelines;
  using Finkit.ManicTime.Shared.AppSettings;
  using Finkit.ManicTime.Shared.DayStartShifting;
  using Finkit.ManicTime.Shared.ManicTimeGrammar;

  public class GoogleCalendarActivityFetcher : IActivityFetcher
  {
    private readonly global::Finkit.ManicTime.Plugins.ITimelineEntityFactory timelineEntityFactory;

    private readonly GoogleCalendarImporter googleCalendarImporter;

    private readonly GlobalAppSettings globalAppSettings;

    public GoogleCalendarActivityFetcher(global::Finkit.ManicTime.Plugins.ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter, GlobalAppSettings globalAppSettings)
    {
      this.timelineEntityFactory = timelineEntityFactory;
      this.googleCalendarImporter = googleCalendarImporter;
      this.globalAppSettings = globalAppSettings;
    }

    public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
    {
        // Read once per enumeration, so every day in the range uses the same shift even if the
        // settings change midway.
        var dayStartShift = this.globalAppSettings.GetSnapshot().GetDayStartShift();
        // Walks from endDate down to startDate inclusive; for startDate 10 and endDate 12 it
        // visits 12, 11, 10, and when startDate is greater than endDate nothing is yielded.
        for (var date = endDate; date >= startDate; --date)
        {
          // Sorting each day by descending end time keeps the whole sequence newest to oldest; a
          // timeline that is not a GoogleCalendarTimeline fails the cast here, during enumeration.
          foreach (var item in this.googleCalendarImporter.GetEvents(((GoogleCalendarTimeline)timeline).TimelineKey, () => this.timelineEntityFactory.Create<Group>(timeline), () => this.timelineEntityFactory.Create<Activity>(timeline), ((GoogleCalendarTimeline)timeline).CalendarsToShow, date.AsStartDateTime(dayStartShift), date.AsEndDateTime(dayStartShift)).OrderByDescending(a => a.EndTime))
          {
            yield return item;
          }
        }
    }
  }
}
