namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public partial class ExchangeCalendarPlugin
    {
        /// <summary>
        /// The one name of the timeline type and the source type; saved timelines carry it.
        /// </summary>
        public const string LegacyName = ExchangeCalendarLoaderPluginConstants.TimelineTypeName;
    }
}
