using System.Net.WebSockets;
using System.Text;
using PluginHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>Starts the example's host on a fresh DATA folder and runs its commands.</summary>
public class HostFixture : IDisposable
{
    public HostFixture() : this(_ => { })
    {
    }

    /// <summary>Lets a test class put files into DATA before the host starts.</summary>
    protected HostFixture(Action<string> prepareDataDir)
    {
        DataDir = Directory.CreateTempSubdirectory("plugins-data").FullName;
        prepareDataDir(DataDir);
        Host = new PluginHostRunner(DataDir);
    }

    public string DataDir { get; }
    public PluginHostRunner Host { get; }

    public string Run(string line)
    {
        var output = new StringWriter();
        Host.Run(line, output);
        return output.ToString();
    }

    public static async Task SendToSocket(string json)
    {
        using var client = new ClientWebSocket();
        await client.ConnectAsync(new Uri($"ws://127.0.0.1:{Plugins.Socket.DocumentSocketServer.ServerPort}/"), CancellationToken.None);
        // The server drops a message that comes in before it has finished opening the connection.
        await Task.Delay(200);
        await client.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None);
        // The server drops a message that is still queued when the close frame comes in.
        await Task.Delay(300);
        await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
    }

    public virtual void Dispose()
    {
        Host.Dispose();
        Directory.Delete(DataDir, true);
    }
}
