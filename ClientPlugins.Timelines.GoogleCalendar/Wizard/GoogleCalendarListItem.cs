/*
 * Holds one calendar choice for a WPF list, raising PropertyChanged whenever a property actually
 * changes so bound views refresh.
 */
using System.ComponentModel;
using System.Windows.Media;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    public class GoogleCalendarListItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Setters raise the event only when the new value differs, passing a property name taken
        /// from the string table.
        /// </summary>
        public bool IsChecked { get => field; set { if (field != value) { field = value; OnPropertyChanged(ResourceStrings.GetString(9591)); } } }
        public string Id { get => field; set { if (field != value) { field = value; OnPropertyChanged(ResourceStrings.GetString(9917)); } } }
        public string Summary { get => field; set { if (field != value) { field = value; OnPropertyChanged(ResourceStrings.GetString(9878)); } } }
        /// <summary>
        /// Brushes compare by reference, so a new brush of the same color still counts as a change.
        /// </summary>
        public SolidColorBrush BackgroundColor { get => field; set { if (field != value) { field = value; OnPropertyChanged(ResourceStrings.GetString(9870)); } } }
        public string Description { get => field; set { if (field != value) { field = value; OnPropertyChanged(ResourceStrings.GetString(9982)); } } }

        /// <summary>
        /// A no-op handler lets OnPropertyChanged invoke the event without a null check before any
        /// view subscribes.
        /// </summary>
        public GoogleCalendarListItem() =>
            PropertyChanged = static (_, _) => { };

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName) =>
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
    }
}
