namespace ManicTime.GoogleCalendar
{
    /// <summary>
    /// The events of one calendar, with the calendar's title, colour (ARGB) and id.
    /// </summary>
    public class CalendarEventGroup
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public int Color { get; set; }
        public CalendarEvent[] CalendarEvents { get; set; }
    }

    /// <summary>
    /// One event; its times are in local time, an all-day event's at midnight of its dates.
    /// </summary>
    public class CalendarEvent
    {
        public string Id { get; set; }
        public string Summary { get; set; }
        public string Location { get; set; }
        public string Description { get; set; }
        public bool IsAllDay { get; set; }
        public DateTimeOffset StartTime { get; set; }
        public DateTimeOffset EndTime { get; set; }
    }
}
