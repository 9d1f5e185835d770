/*
 * Defines a timeline whose settings are kept as entries in the base class's Properties dictionary:
 * a group color, the calendars to show and a credential-store key. Getters read through
 * GetPropertyValueOrDefault and setters write straight into Properties. The color and calendar
 * keys come from numbered ResourceStrings lookups.
 */
using System;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using ManicTime.GoogleCalendar;

namespace ClientPlugins.Timelines.GoogleCalendar {
    public class GoogleCalendarTimeline : Finkit.ManicTime.Plugins.Timelines.Timeline {
        public int GroupColor {
            get { return GetPropertyValueOrDefault<int>(ResourceStrings.GetString(9629)); }
            set { Properties[ResourceStrings.GetString(10003)] = value; }
        }
        
        public string[] CalendarsToShow {
            get { return GetPropertyValueOrDefault<string[]>(ResourceStrings.GetString(9918)); }
            set { Properties[ResourceStrings.GetString(9960)] = value; }
        }

        /// <summary>
        /// Names this timeline's entry in the credential store. Kept under its plain property name,
        /// not a looked-up key.
        /// </summary>
        public string TimelineKey {
            get { return GetPropertyValueOrDefault<string>(nameof(TimelineKey)); }
            set { Properties[nameof(TimelineKey)] = value; }
        }

        /// <summary>
        /// Passes all four arguments unchanged to the base Timeline; the class adds no construction
        /// state, since every setting lives in Properties.
        /// </summary>
        public GoogleCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName,
            Func<Finkit.ManicTime.Plugins.Timelines.Timeline, string> getDefaultDisplayName)
            : base(timelineType, typeName, genericTypeName, getDefaultDisplayName) {
        }
    }
}
