/*
 * Checks that the shared host registers the Outlook Calendar source with its loader and fetcher
 * and builds its timeline type. Also checks that a load which cannot create the mail program's
 * object prints that error while the host goes on to list.
 */
using ClientPlugins.Timelines.OutlookCalendar;
using Xunit;

namespace Tests;

[Collection("host")]
public class OutlookCalendarTests
{
    private readonly HostFixture host;

    public OutlookCalendarTests(HostFixture host)
    {
        this.host = host;
        host.Host.Timelines.Clear();
    }

    [Fact]
    public void HostRegistersTheOutlookCalendarSourceAndMakesItsTimeline()
    {
        var printed = host.Run("list", "timeline ManicTime/OutlookCalendar");

        Assert.Contains("source type: ManicTime/OutlookCalendar", printed);
        Assert.Contains("day-view loader: ManicTime/OutlookCalendar OutlookCalendarDayViewLoader", printed);
        Assert.Contains("activity fetcher: ManicTime/OutlookCalendar OutlookCalendarActivityFetcher", printed);
        Assert.IsType<OutlookCalendarTimeline>(host.Host.Timelines.Last());
    }

    [Fact]
    public void LoadReportsTheErrorMetOnTheWayToTheMailProgramAndTheHostGoesOn()
    {
        // No mail program runs here and its ProgID names no type, so creating it fails.
        var printed = host.Run("timeline ManicTime/OutlookCalendar OutlookCalendars=[{\"Name\":\"Work\",\"Color\":255}]", "load 2024-05-02", "list");

        // The expected text is the argument-null message for parameter 'type', raised because the
        // ProgID lookup gives no type.
        Assert.Contains("timeline \"ManicTime.Plugin.OutlookCalendar.Name\":" + Environment.NewLine + "  error: Value cannot be null. (Parameter 'type')", printed);
        Assert.Contains("source type: ManicTime/OutlookCalendar", printed.Split("error:").Last());
    }
}
