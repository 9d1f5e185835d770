/*
 * Receives JSON messages over a WebSocket connection, deserializes each one into a BrowserMessage
 * and stores it in one of the two static caches on DocumentSocketServer, where later document and
 * private-mode lookups read it.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Newtonsoft.Json;
using System;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Plugins.Socket
{
    public class DocumentExtension : WebSocketBehavior
    {
        public DocumentExtension()
        {
            IgnoreExtensions = true;

        }

        protected override void OnMessage(MessageEventArgs e)
        {
            var data = JsonConvert.DeserializeObject<BrowserMessage>(e.Data);
            // Messages without a process id are keyed by their lowercased process name, which
            // matches the lowercased key that GetRawBrowserMessage looks up. A later message for
            // the same key replaces the earlier one.
            if (!data.ProcessId.HasValue)
            {
                DocumentSocketServer.DocumentCacheByProcessName[data.ProcessName.ToLower()] = data;
            }
            else
            {
                DocumentSocketServer.DocumentCacheById[data.ProcessId.Value] = data;
            }
        }

        protected override void OnOpen()
        {

        }

        protected override void OnClose(CloseEventArgs e)
        {
        }

        protected override void OnError(ErrorEventArgs e)
        {
        }
    }
}
