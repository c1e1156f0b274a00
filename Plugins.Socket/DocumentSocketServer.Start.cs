using System.Net;
using Finkit.ManicTime.Shared.Logging;
using WebSocketSharp.Server;

namespace Plugins.Socket
{
    public partial class DocumentSocketServer
    {
        /// <summary>The loopback port the browser extensions connect to.</summary>
        public const int ServerPort = 38090;

        /// <summary>
        /// Starts the WebSocket server on loopback, unless one is already listening; the timer calls
        /// it again so that a server that stopped is started anew.
        /// </summary>
        void StartServer()
        {
            if (wss != null && wss.IsListening)
                return;

            try
            {
                port = ServerPort;
                wss = new WebSocketServer(IPAddress.Loopback, port, false);
                wss.AddWebSocketService<DocumentExtension>("/");
                wss.Start();
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }
        }
    }
}
