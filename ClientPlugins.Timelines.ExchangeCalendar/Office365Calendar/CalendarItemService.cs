/*
 * Carries calendar data with its items, and an item's clipped times. GetTimes converts an event's
 * ends from the mailbox zone to local time and drops or clamps it against the requested range.
 */
using System;
using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar
{
    public class CalendarWithItems
    {
        public CalendarWithItems(Office365CalendarData calendarData, Office365Event[] items)
        {
            CalendarData = calendarData;
            Items = items;
        }

        public Office365CalendarData CalendarData { get; }
        public Office365Event[] Items { get; }
    }

    public class CalendarItemTimes
    {
        public CalendarItemTimes(DateTime startTime, DateTime endTime)
        {
            StartTime = startTime;
            EndTime = endTime;
        }

        public DateTime StartTime { get; }
        public DateTime EndTime { get; }
    }

    public static class CalendarItemService
    {
        /// <summary>
        /// The item's times moved from the mailbox's zone to local clock time and clipped to
        /// from..to; null when the item does not overlap that range.
        /// </summary>
        public static CalendarItemTimes GetTimes(Office365Event evt, TimeZoneInfo mailboxTimeZone, DateTime from, DateTime to)
        {
            var start = ToLocal(evt.Start.DateTime, mailboxTimeZone);
            var end = ToLocal(evt.End.DateTime, mailboxTimeZone);
            // The range is half-open. With from 09:00 and to 17:00, an item 08:00–10:00 becomes
            // 09:00–10:00, an item 16:00–18:00 becomes 16:00–17:00, and an item ending exactly at
            // 09:00 gives null.
            if (end <= from || start >= to)
            {
                return null;
            }

            return new CalendarItemTimes(start < from ? from : start, end > to ? to : end);
        }

        /// <summary>
        /// Kind is cleared before converting, because ConvertTime throws when a Utc or Local kind
        /// disagrees with the source zone; it is cleared again on the result.
        /// </summary>
        private static DateTime ToLocal(DateTime time, TimeZoneInfo timeZone) =>
            DateTime.SpecifyKind(TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(time, DateTimeKind.Unspecified), timeZone, TimeZoneInfo.Local), DateTimeKind.Unspecified);
    }
}
