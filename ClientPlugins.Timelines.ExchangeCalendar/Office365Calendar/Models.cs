using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ManicTime.Office365Calendar.Models
{
    /// <summary>A calendar as the calendar REST service lists it.</summary>
    public class Office365CalendarData
    {
        public string Id { get; set; }
        public string Name { get; set; }

        /// <summary>"#rrggbb", or empty when the calendar uses the automatic colour.</summary>
        [JsonPropertyName("hexColor")]
        public string Color { get; set; }

        [JsonPropertyName("isDefaultCalendar")]
        public bool IsDefault { get; set; }
    }

    /// <summary>One calendar item; its times are clock times in the zone the request asked for.</summary>
    public class Office365Event
    {
        public string Id { get; set; }
        public string Subject { get; set; }
        public Office365Location Location { get; set; }
        public List<object> Categories { get; set; }
        public Office365DateTimeTimeZone Start { get; set; }
        public Office365DateTimeTimeZone End { get; set; }
        public bool IsAllDay { get; set; }
    }

    public class Office365Location
    {
        public string DisplayName { get; set; }
    }

    public class Office365DateTimeTimeZone
    {
        public DateTime DateTime { get; set; }
        public string TimeZone { get; set; }
    }

    /// <summary>The mailbox's time zone (a Windows zone id).</summary>
    public class Office365TimeZone
    {
        [JsonPropertyName("value")]
        public string TimeZone { get; set; }
    }

    /// <summary>One page of a collection; NextLink is the address of the next page, null on the last.</summary>
    public class Office365Page<T>
    {
        public T[] Value { get; set; }

        [JsonPropertyName("@odata.nextLink")]
        public string NextLink { get; set; }
    }
}
