using System.Net.WebSockets;
using System.Text;
using Xunit;

namespace Tests;

[Collection("host")]
public class SocketTests
{
    private readonly HostFixture host;

    public SocketTests(HostFixture host) => this.host = host;

    /// <summary>
    /// Sends a browser message and asks the host until it answers; the socket stays open
    /// meanwhile, as a browser keeps it. The library drops a message that arrives before its
    /// session has opened, so the message waits a moment after the handshake.
    /// </summary>
    private async Task<string> SendAndAsk(string message, string command, string expected)
    {
        using var socket = new ClientWebSocket();
        await socket.ConnectAsync(new Uri("ws://127.0.0.1:62224/"), CancellationToken.None);
        await Task.Delay(300);
        await socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None);
        var printed = "";
        for (var i = 0; i < 50 && !printed.Contains(expected); i++, await Task.Delay(100))
            printed = host.Run(command);
        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        return printed;
    }

    [Fact]
    public async Task BrowserMessageBecomesTheProcessDocument()
    {
        var printed = await SendAndAsk("{\"ProcessName\":\"firefox\",\"Url\":\"https://example.org/a\",\"Title\":\"A\"}",
            "document Firefox.exe - A", "SocketDocumentRetreiver");

        Assert.Contains("SocketDocumentRetreiver: group=\"example.org\" name=\"https://example.org/a\" type=\"Url\"", printed);
    }

    [Fact]
    public async Task PrivateWindowIsPrivateForItsProcessIdOnly()
    {
        var printed = await SendAndAsk("{\"ProcessName\":\"chrome\",\"ProcessId\":4242,\"IsPrivate\":true,\"DocumentType\":\"Path\",\"Document\":\"/tmp/notes.txt\"}",
            "status chrome 4242", "Private");

        Assert.Contains("SocketStatusProvider: Private", printed);
        Assert.DoesNotContain("SocketStatusProvider", host.Run("status chrome 4243"));
        Assert.Contains("group=\"notes.txt\" name=\"file:///tmp/notes.txt\" type=\"Path\"", host.Run("document chrome 4242 notes"));
    }
}
