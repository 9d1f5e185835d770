/*
 * Checks that the shared host registers the Google Calendar source with its loader and fetcher and
 * builds its timeline type. Also checks that a load which cannot read the stored calendar
 * selection prints an error while the host keeps answering later commands.
 */
using ClientPlugins.Timelines.GoogleCalendar;
using Xunit;

namespace Tests;

[Collection("host")]
public class GoogleCalendarTests
{
    private readonly HostFixture host;

    public GoogleCalendarTests(HostFixture host)
    {
        this.host = host;
        host.Host.Timelines.Clear();
    }

    [Fact]
    public void HostRegistersTheGoogleCalendarSourceAndMakesItsTimeline()
    {
        var printed = host.Run("list", "timeline ManicTime/GoogleCalendar");

        Assert.Contains("source type: ManicTime/GoogleCalendar", printed);
        Assert.Contains("day-view loader: ManicTime/GoogleCalendar GoogleCalendarDayViewLoader", printed);
        Assert.Contains("activity fetcher: ManicTime/GoogleCalendar GoogleCalendarActivityFetcher", printed);
        Assert.IsType<GoogleCalendarTimeline>(host.Host.Timelines.Last());
    }

    [Fact]
    public void LoadReportsTheUnreadableCalendarSelectionAndTheHostGoesOn()
    {
        // The calendar selection is kept under a hidden key, and the hidden strings ship no table.
        var printed = host.Run("timeline ManicTime/GoogleCalendar TimelineKey=k1", "load 2024-05-02", "list");

        Assert.Contains("timeline \"ManicTime.Plugin.GoogleCalendar.Name\":" + Environment.NewLine + "  error:", printed);
        // Only the output after the error is searched, so a match proves that list ran after the
        // failed load.
        Assert.Contains("source type: ManicTime/GoogleCalendar", printed.Split("error:").Last());
    }
}
