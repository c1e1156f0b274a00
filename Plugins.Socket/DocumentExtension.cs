/*
 * Receives JSON messages over a WebSocket, decodes each into a BrowserMessage and stores it in
 * DocumentSocketServer's shared caches. A message is keyed by its process id when it has one, and
 * otherwise by its lowercased process name.
 */
using Newtonsoft.Json;
using WebSocketSharp.Server;

namespace Plugins.Socket;

public class DocumentExtension : WebSocketBehavior
{
    public DocumentExtension()
    {
        IgnoreExtensions = true;
    }
    protected override void OnMessage(WebSocketSharp.MessageEventArgs e)
    {
        var message = JsonConvert.DeserializeObject<BrowserMessage>(e.Data);

        // A later message with the same key replaces the earlier one, so each cache keeps only the
        // newest report per key.
        if (message.ProcessId == null)
            DocumentSocketServer.DocumentCacheByProcessName[message.ProcessName.ToLower()] = message;
        else
            DocumentSocketServer.DocumentCacheById[message.ProcessId.Value] = message;
    }

    protected override void OnOpen() { }

    protected override void OnClose(WebSocketSharp.CloseEventArgs e) { }

    protected override void OnError(WebSocketSharp.ErrorEventArgs e) { }
}
