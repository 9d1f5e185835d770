/*
 * Pairs an automatic jump list destination with a date and time, both set once by the constructor
 * and read-only afterwards.
 */
namespace Plugins.CustomTitle;

public class AutomaticDestinationWithTimestamp
{
    public JumpList.Automatic.AutomaticDestination AutomaticDestination { get; }
    public System.DateTime Timestamp { get; }

    public AutomaticDestinationWithTimestamp(JumpList.Automatic.AutomaticDestination automaticDestination, System.DateTime timestamp)
    {
        AutomaticDestination = automaticDestination;
        Timestamp = timestamp;
    }
}
