/*
 * Tests the socket plug-in. A message sent to its WebSocket server is kept, and a later document
 * command for the matching process gives a document line. A status line follows when the message
 * carries IsPrivate. All tests share one host, so each uses its own process ids and names, and
 * earlier messages cannot answer.
 */
using Xunit;

namespace Tests;

public class SocketTests(HostFixture host) : IClassFixture<HostFixture>
{
    [Fact]
    public async Task BrowserMessageByProcessIdGivesUrlAndHost()
    {
        await HostFixture.SendToSocket("""{"ProcessId": 4101, "ProcessName": "chrome", "Url": "https://example.org/a?b=1", "Title": "A"}""");

        // The group is the URL's host.
        Assert.Equal("document SocketDocumentRetreiver: name=https://example.org/a?b=1 group=example.org type=Url\n",
            host.Run("document chrome 4101 - A"));
    }

    [Fact]
    public async Task BrowserMessageByProcessNameIsFoundThroughTheNameMap()
    {
        // The message has no process id, so "brave" is matched to "Brave Browser" through the name
        // map.
        await HostFixture.SendToSocket("""{"ProcessName": "Brave Browser", "DocumentType": "Document", "Document": "/docs/plan.pdf", "IsPrivate": false}""");

        Assert.Equal("document SocketDocumentRetreiver: name=/docs/plan.pdf group=plan.pdf type=Document\nstatus SocketStatusProvider: Regular\n",
            host.Run("document brave 999 - Plan"));
        Assert.Equal("", host.Run("document unknown-browser 998 - Plan"));
    }

    [Fact]
    public async Task PrivateWindowGivesPrivateStatus()
    {
        await HostFixture.SendToSocket("""{"ProcessId": 4102, "Url": "https://example.com/", "IsPrivate": true}""");

        Assert.Contains("status SocketStatusProvider: Private", host.Run("document firefox 4102 - x"));
    }

    [Fact]
    public async Task GivenDocumentNameAndGroupWinOverTheDocument()
    {
        await HostFixture.SendToSocket("""{"ProcessId": 4103, "DocumentType": "Program", "Document": "ignored", "DocumentName": "Sheet 1", "DocumentGroup": "Budget"}""");
        await HostFixture.SendToSocket("""{"ProcessId": 4104, "DocumentType": "Url", "Document": "not a url"}""");

        Assert.Equal("document SocketDocumentRetreiver: name=Sheet 1 group=Budget type=Program\n", host.Run("document app 4103 - x"));
        // A Url message whose document is not a URL gives no line.
        Assert.Equal("", host.Run("document app 4104 - x"));
    }
}
