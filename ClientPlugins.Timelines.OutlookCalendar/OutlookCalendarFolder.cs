/*
 * Holds a name and an id for an Outlook calendar folder as plain settable values with no checks.
 */
namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarFolder
    {
        private string _name;
        private string _id;


        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }


        public string Id
        {
            get { return _id; }
            set { _id = value; }
        }
    }
}
