/*
 * Code-behind for the add-timeline wizard page; its constructor only builds the controls declared
 * in the XAML.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    /// <summary>
    /// Interaction logic for AddExchangeCalendarSourceTimelineView.xaml
    /// </summary>
    public partial class AddExchangeCalendarSourceTimelineView
    {
        public AddExchangeCalendarSourceTimelineView()
        {
            InitializeComponent();
        }
    }
}
