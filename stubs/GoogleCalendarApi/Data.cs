// Stand-in for Google.Apis.Calendar.v3's data classes: the JSON fields the Google calendar plug-in reads.
using Newtonsoft.Json;

namespace Google.Apis.Calendar.v3.Data
{
    public class CalendarList
    {
        public virtual IList<CalendarListEntry> Items { get; set; }

        public virtual string NextPageToken { get; set; }
    }

    public class CalendarListEntry
    {
        public virtual string Id { get; set; }

        public virtual string Summary { get; set; }

        public virtual string Description { get; set; }

        /// <summary>The calendar's colour as "#rrggbb"; it supersedes ColorId.</summary>
        public virtual string BackgroundColor { get; set; }

        public virtual string ColorId { get; set; }
    }

    public class Colors
    {
        /// <summary>Calendar colours by colour id.</summary>
        public virtual IDictionary<string, ColorDefinition> Calendar { get; set; }
    }

    public class ColorDefinition
    {
        public virtual string Background { get; set; }
    }

    public class Events
    {
        public virtual IList<Event> Items { get; set; }

        public virtual string NextPageToken { get; set; }
    }

    public class Event
    {
        public virtual string Id { get; set; }

        public virtual string Summary { get; set; }

        public virtual string Location { get; set; }

        public virtual string Description { get; set; }

        public virtual EventDateTime Start { get; set; }

        public virtual EventDateTime End { get; set; }
    }

    public class EventDateTime
    {
        /// <summary>Set ("yyyy-MM-dd") for an all-day event only.</summary>
        public virtual string Date { get; set; }

        [JsonProperty("dateTime")]
        public virtual DateTimeOffset? DateTimeDateTimeOffset { get; set; }
    }
}
