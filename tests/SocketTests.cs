/*
 * Sends JSON browser messages to the plugin host's WebSocket server, then checks the document and
 * status the host reports for different processes. Each test connects to the shared host, sends
 * its messages, and closes, relying on the close handshake so that every message has been handled
 * before any assertion runs. A message names a browser by ProcessName or a single process by
 * ProcessId, and the lookups show how these are matched to the process name and id being tracked.
 */
using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Xunit;

namespace Tests;

public class SocketTests
{
    private static async Task SendAsync(params string[] messages)
    {
        // Reading TestHost.Instance first makes sure the host, and with it the server on the fixed
        // port, is loaded before the client connects.
        _ = TestHost.Instance;
        using var client = new ClientWebSocket();
        await client.ConnectAsync(new Uri("ws://127.0.0.1:60308/"), CancellationToken.None);
        foreach (var message in messages)
            await client.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None);
        // The server answers the close after it has handled every message before it.
        await client.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
    }

    /// <summary>
    /// Every lookup uses the same window title "A", so only the process name and id vary between
    /// cases.
    /// </summary>
    private static DocumentInfo Document(string process, int id) =>
        TestHost.Instance.GetDocument(new ApplicationInfo { ProcessName = process, ProcessId = id, WindowTitle = "A" });

    [Fact]
    public async Task BrowserTabIsTheDocumentOfItsBrowser()
    {
        // A single Chromium message serves both chrome and msedge, so several process names map to
        // one browser family.
        await SendAsync("{\"ProcessName\":\"Chromium\",\"Url\":\"https://example.org/a?b=1\",\"Title\":\"A\"}");

        foreach (var process in new[] { "chrome", "msedge" })
        {
            var document = Document(process, 9);
            // The full URL becomes the document name, the URL's host becomes the group name, and
            // the message's Title becomes the title.
            Assert.Equal(("Url", "example.org", "https://example.org/a?b=1", "A"),
                (document.DocumentType, document.DocumentGroupName, document.DocumentName, document.Title));
        }
    }

    [Fact]
    public async Task PrivateTabMakesTheBrowserInactive()
    {
        // waterfox is treated as Firefox here, so the Firefox messages' IsPrivate flag decides its
        // status.
        var status = new ActiveProcess { ProcessName = "waterfox", ProcessId = 17 };

        await SendAsync("{\"ProcessName\":\"Firefox\",\"IsPrivate\":true,\"Url\":\"https://example.org/\"}");
        Assert.Equal(ApplicationStatus.Inactive, TestHost.Instance.GetStatus(status));

        // A later non-private message turns the status back to Active, so the latest message for a
        // family is the one that counts.
        await SendAsync("{\"ProcessName\":\"Firefox\",\"IsPrivate\":false,\"Url\":\"https://example.org/\"}");
        Assert.Equal(ApplicationStatus.Active, TestHost.Instance.GetStatus(status));

        // A process that no message covers gets null rather than Active.
        Assert.Null(TestHost.Instance.GetStatus(new ActiveProcess { ProcessName = "notepad", ProcessId = 18 }));
    }

    [Fact]
    public async Task BrowserMessageRules()
    {
        // All messages go in order over one connection, so every lookup below sees all of them.
        await SendAsync(
            "{\"ProcessName\":\"Chromium\",\"Url\":\"https://by-name.example/\"}",
            "{\"ProcessName\":\"Otherbrowser\",\"Url\":\"https://other.example/\"}",
            "{\"ProcessId\":4242,\"DocumentType\":\"File\",\"Document\":\"/tmp/report.docx\"}",
            "{\"ProcessId\":4243,\"DocumentType\":\"Mail\",\"Document\":\"inbox\",\"DocumentName\":\"Inbox\",\"DocumentGroup\":\"Mail\"}",
            "{\"ProcessName\":\"Oddbrowser\",\"Url\":\"not a url\"}");

        // By id before by name; a mapped name finds its family, another name itself.
        var byId = Document("vivaldi", 4242);
        // For the File type, the group name is the file's name and the document name is its full
        // path.
        Assert.Equal(("File", "report.docx", "/tmp/report.docx"), (byId.DocumentType, byId.DocumentGroupName, byId.DocumentName));
        // Id 1 matches no message by id, so vivaldi falls back to the Chromium message by name.
        Assert.Equal("by-name.example", Document("vivaldi", 1).DocumentGroupName);
        // Otherbrowser is not mapped to a family, so it matches only its own name, and the match
        // ignores letter case.
        Assert.Equal("other.example", Document("OtherBrowser", 1).DocumentGroupName);

        // A given type, name and group pass through.
        var given = Document("anything", 4243);
        Assert.Equal(("Mail", "Mail", "Inbox"), (given.DocumentType, given.DocumentGroupName, given.DocumentName));

        // An unparsable URL and an unknown process give no document.
        Assert.Null(Document("oddbrowser", 1));
        Assert.Null(Document("notepad", 2));
    }
}
