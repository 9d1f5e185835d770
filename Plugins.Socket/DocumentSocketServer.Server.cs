using Finkit.ManicTime.Shared.Logging;
using System;
using System.Net;
using WebSocketSharp.Server;

namespace Plugins.Socket
{
    public partial class DocumentSocketServer
    {
        private readonly object serverLock = new object();

        /// <summary>
        /// Listens on this machine at the server's port, with DocumentExtension at the root path.
        /// Called at construction and by the timer, so a call while the server listens changes
        /// nothing and a server that stopped is started again.
        /// </summary>
        private void StartServer()
        {
            lock (serverLock)
            {
                if (server != null && server.IsListening)
                    return;

                try
                {
                    server = new WebSocketServer(IPAddress.Loopback, port, false);
                    server.AddWebSocketService<DocumentExtension>("/");
                    server.Start();
                }
                catch (Exception e)
                {
                    ApplicationLog.WriteError(e);
                }
            }
        }
    }
}
