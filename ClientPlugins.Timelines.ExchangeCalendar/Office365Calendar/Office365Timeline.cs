using Finkit.ManicTime.Shared.Helpers;

namespace ManicTime.Office365Calendar
{
    public static class Office365DefaultCalendarColor
    {
        /// <summary>ARGB of the blue used for calendars that have no colour of their own.</summary>
        public static int Get() => ColorHelper.ToArgb("#87b6fd");
    }
}

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>Names the wizard uses for the timeline it saves.</summary>
    public static class Office365Timeline
    {
        /// <summary>The timeline and source type the plug-in registers.</summary>
        public const string Id = ExchangeCalendarPlugin.LegacyName;

        /// <summary>Property keys under which older versions kept the token and its cache.</summary>
        public const string Office365ApiToken = "Office365ApiToken";
        public const string Office365TokenCacheKey = "Office365TokenCache";
    }

    /// <summary>One calendar in the wizard's list.</summary>
    public class Office365CalendarViewModelItem
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public bool IsChecked { get; set; }
        public System.Drawing.Color CalendarColor { get; set; }
    }
}
