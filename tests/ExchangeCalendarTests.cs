/*
 * Runs the calendar service program as a child process on two free loopback ports and points the
 * plug-in at it through environment variables. It then builds calendar timelines in the shared
 * host and checks the activity lines that get printed. The fixture starts once for the class and
 * kills the process at the end. Each test first clears the host's timelines, so the timeline its
 * command builds is the only one.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace Tests;

/// <summary>
/// The calendar stand-in (stubs/Services) serving Data/exchange-calendar.json on free loopback
/// ports, with the plug-in's address settings pointed at it.
/// </summary>
public sealed class ExchangeServicesFixture : IDisposable
{
    private readonly Process process;

    public ExchangeServicesFixture()
    {
        int http = FreePort(), https = FreePort();
        process = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList =
            {
                Path.Combine(AppContext.BaseDirectory, "Services.dll"),
                "--data", Path.Combine(AppContext.BaseDirectory, "Data", "exchange-calendar.json"),
                "--urls", $"http://localhost:{http};https://localhost:{https}"
            },
            RedirectStandardOutput = true
        });
        // Reads the redirected output asynchronously so the child never blocks on a full pipe.
        process.BeginOutputReadLine();
        Environment.SetEnvironmentVariable("EXCHANGE_CALENDAR_REST_URL", $"http://localhost:{http}");
        Environment.SetEnvironmentVariable("EXCHANGE_EWS_URL", $"https://localhost:{https}/EWS/Exchange.asmx");
        // Waits until the HTTPS port accepts a connection, up to 300 tries 100 ms apart (about 30
        // seconds), and fails early if the process has already exited.
        for (var tries = 0; !Listening(https); tries++)
        {
            Assert.True(tries < 300 && !process.HasExited, "the calendar stand-in did not start");
            Thread.Sleep(100);
        }
    }

    private static int FreePort()
    {
        // Port 0 lets the system pick a free port, and the listener is stopped at once so the
        // service can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static bool Listening(int port)
    {
        try
        {
            using var client = new TcpClient("localhost", port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    public void Dispose()
    {
        process.Kill();
        process.WaitForExit();
    }
}

/// <summary>Times are the machine's clock times; the data's mailbox zone is UTC+9 and the clock's UTC.</summary>
[Collection("host")]
public class ExchangeCalendarTests : IClassFixture<ExchangeServicesFixture>
{
    private const string Token = "AccessToken=token-1 ValidUntilUtc=2099-01-01T00:00:00Z SerializedTokenCache=[1,2]";
    private const string Work = " SelectedCalendars=[\"cal-work\"]";
    private readonly HostFixture host;

    public ExchangeCalendarTests(HostFixture host, ExchangeServicesFixture services)
    {
        this.host = host;
        host.Host.Timelines.Clear();
    }

    [Fact]
    public void DayViewShowsTheSelectedCalendarsItemInLocalTimeWithItsGroup()
    {
        Assert.Contains("2026-03-10 09:00 - 2026-03-10 10:00 Sync [Room 4] (Red, Blue) [Work]", Load(Token + Work, "2026-03-10"));
    }

    [Fact]
    public void FetchListsTheItemsOfTwoDaysNewestFirst()
    {
        // Items are listed newest first. "Late review" crosses midnight and shows as two pieces:
        // 22:30 to 00:00 on the 10th, and 00:00 to 00:30 on the 11th. The all-day Conference is
        // marked inactive.
        Assert.Equal(new[]
        {
            "2026-03-11 10:00 - 2026-03-11 11:00 Planning (Green) [Work]",
            "2026-03-11 00:00 - 2026-03-11 00:30 Late review [Work]",
            "2026-03-10 00:00 - 2026-03-11 00:00 Conference [Hall] [Work] (inactive)",
            "2026-03-10 22:30 - 2026-03-11 00:00 Late review [Work]",
            "2026-03-10 09:00 - 2026-03-10 10:00 Sync [Room 4] (Red, Blue) [Work]"
        }, Activities(Run(Token + Work, "fetch 2026-03-10 2026-03-11")));
    }

    [Fact]
    public void LegacyDayViewReadsTheDayOverExchangeWebServicesInOneGroup()
    {
        // Over EWS every item lands in the single group [Calendar], and the expected lines run in
        // start order.
        Assert.Equal(new[]
        {
            "2026-03-10 00:00 - 2026-03-11 00:00 Holiday [Calendar] (inactive)",
            "2026-03-10 09:15 - 2026-03-10 09:30 Standup [Calendar]",
            "2026-03-10 15:00 - 2026-03-10 16:00 Dentist [Clinic] (Personal) [Calendar]",
            "2026-03-10 23:00 - 2026-03-11 00:00 Night shift [Calendar]"
        }, Load(Legacy("secret-1"), "2026-03-10"));
    }

    [Theory]
    [InlineData(" SelectedCalendars=[\"cal-main\",\"cal-work\"]", "Main,Work", "Conference,Dentist,Holiday,Late review,Night shift,Standup,Sync")]
    [InlineData("", "Calendar", "Dentist,Holiday,Night shift,Standup")]
    public void SelectedCalendarsGetAGroupEachAndNoneSelectedGivesTheDefaultCalendarInOneGroup(string selected, string groups, string subjects)
    {
        var activities = Load(Token + selected, "2026-03-10");

        // The group is the text after the last " [" once " (inactive)" is removed, so "… Sync
        // [Room 4] (Red, Blue) [Work]" gives "Work".
        Assert.Equal(groups, string.Join(",", activities.Select(a => a.Replace(" (inactive)", "").Split(" [").Last().TrimEnd(']')).Distinct().Order()));
        // The two times and their separators take 36 characters ("2026-03-10 09:00 - 2026-03-10
        // 10:00 "). The subject runs from there to the first [ or (, for example "Sync".
        Assert.Equal(subjects, string.Join(",", activities.Select(a => a[36..a.IndexOfAny(['[', '('], 36)].Trim()).Order()));
    }

    [Theory]
    [InlineData("Conference", "2026-03-10 00:00 - 2026-03-11 00:00 Conference [Hall] [Work] (inactive)")]
    [InlineData("Late review", "2026-03-10 22:30 - 2026-03-11 00:00 Late review [Work]")]
    [InlineData("Planning", null)]
    public void ItemsAreFittedToTheDay(string subject, string? expected)
    {
        // Conference keeps the whole day, Late review is cut at midnight, and Planning, which
        // falls on the 11th, is absent.
        Assert.Equal(expected, Load(Token + Work, "2026-03-10").SingleOrDefault(a => a[36..].StartsWith(subject)));
    }

    [Theory]
    [InlineData("AccessToken=token-2 ValidUntilUtc=2099-01-01T00:00:00Z SerializedTokenCache=[1]", "401 (Unauthorized)")]
    [InlineData("username=ann@example.com password=d3Jvbmc=" /* "wrong", protected */, "unauthorized with client authentication scheme 'Basic'")]
    public void RefusedCredentialsAreReportedThroughTheLoaderAndTheHostGoesOn(string credentials, string error)
    {
        // The trailing list shows that the loader is still registered after the failed load.
        var printed = Run(credentials + Work, "load 2026-03-10", "list");

        Assert.Contains("  error: ", printed);
        Assert.Contains(error, printed);
        Assert.Contains("day-view loader: ManicTime/ExchangeCalendar", printed);
    }

    /// <summary>
    /// The password is given as Base64 of its UTF-8 bytes, the same form as in the refused legacy
    /// case.
    /// </summary>
    private static string Legacy(string password) =>
        "username=ann@example.com password=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(password));

    private string Run(string properties, params string[] commands) =>
        host.Run(commands.Prepend("timeline ManicTime/ExchangeCalendar " + properties).ToArray());

    private string[] Load(string properties, string day) => Activities(Run(properties, "load " + day));

    /// <summary>
    /// Activity lines are those indented two spaces and starting with a year. Error lines start
    /// with "  error:" and so fall out.
    /// </summary>
    private static string[] Activities(string printed) =>
        printed.Split(Environment.NewLine).Where(l => l.StartsWith("  2")).Select(l => l.Trim()).ToArray();
}
