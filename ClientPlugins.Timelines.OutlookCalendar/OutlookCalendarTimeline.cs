/*
 * Describes a timeline that keeps its chosen Outlook calendars and a flag for using categories in
 * the base timeline's Properties store, keyed by property name. Each getter falls back to a
 * default and writes it back on first read.
 */
using System;
using System.Collections.Generic;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendar
    {
        public string Name { get; set; }
        public int Color { get; set; }
        public string OutlookCalendarId { get; set; }
    }

    public class OutlookCalendarTimeline : Timeline
    {
        // OutlookCalendars property

        public List<OutlookCalendar> OutlookCalendars
        {
            // When the lookup yields null, the assignment stores a new empty list and returns it,
            // so later reads and additions share that stored list.
            get => GetPropertyValueOrDefault<List<OutlookCalendar>>(nameof(OutlookCalendars)) ??
                   (OutlookCalendars = new List<OutlookCalendar>());
            set => Properties[nameof(OutlookCalendars)] = value;
        }

        // UseCategories property
        
        public bool UseCategories
        {
            // A null here means unset, so the default true is stored before it is returned.
            get => GetPropertyValueOrDefault<bool?>(nameof(UseCategories)) ??
                   (UseCategories = true);
            set => Properties[nameof(UseCategories)] = value;
        }

        public OutlookCalendarTimeline(
            TimelineType timelineType,
            string typeName,
            string genericTypeName,
            Func<Timeline, string> getDefaultDisplayName)
            : base(timelineType, typeName, genericTypeName,
                  getDefaultDisplayName)
        {
        }
    }
}
