/*
 * Wraps one Outlook calendar folder and its checked state for data binding. Each setter raises
 * PropertyChanged with the property's name only when the value actually changes.
 */
using System.ComponentModel;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public class OutlookCalendarModelItem : INotifyPropertyChanged
    {
        private bool _isChecked;
        private OutlookCalendarFolder _outlookCalendarFolder;

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                if (_isChecked == value) return;
                _isChecked = value;
                OnPropertyChanged(nameof(IsChecked));
            }
        }

        public OutlookCalendarFolder OutlookCalendarFolder
        {
            get => _outlookCalendarFolder;
            set
            {
                // This uses the folder type's == operator, so assigning the same object again
                // raises no notification.
                if (_outlookCalendarFolder == value)
                {
                    return;
                }
                _outlookCalendarFolder = value;
                OnPropertyChanged(nameof(OutlookCalendarFolder));
            }
        }

        /// <summary>
        /// The empty handler means the event always has at least one subscriber until that handler
        /// is removed.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged = (s,e) => { };

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
