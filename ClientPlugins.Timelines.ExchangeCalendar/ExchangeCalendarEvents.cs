using System;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Security;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// What the day-view loader and the fetcher hand the importer for one timeline and range.
    /// </summary>
    public class ExchangeCalendarEvents
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly Office365CalendarService _office365CalendarService;
        private readonly Office365Credentials _credentials;

        public ExchangeCalendarEvents(ITimelineEntityFactory timelineEntityFactory,
            Office365CalendarService office365CalendarService, Office365Credentials credentials)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _office365CalendarService = office365CalendarService;
            _credentials = credentials;
        }

        public Activity[] Get(ExchangeCalendarTimeline timeline, DateTime from, DateTime to, TimeSpan dayStartShift)
        {
            // The shared credentials take the timeline's token, its expiry and cache, so a token
            // that is still valid is used as it is instead of asking for a sign-in.
            if (timeline.AccessToken != null)
            {
                _credentials.SetGlobalCredentialsFromTimelineOptions(timeline);
            }

            return ExchangeCalendarImporter.GetEvents(
                timeline,
                () => _timelineEntityFactory.Create<Group>(timeline),
                () => _timelineEntityFactory.Create<Activity>(timeline),
                from,
                to,
                _office365CalendarService,
                PasswordProtector.Unprotect,
                dayStartShift);
        }
    }
}
