/*
 * Starts a WebSocket server on the loopback address at the instance's port and serves
 * DocumentExtension at the root path, with calls to Init serialized by a lock on the instance.
 */
using System;
using System.Net;
using Finkit.ManicTime.Shared.Logging;
using WebSocketSharp.Server;

namespace Plugins.Socket;

public partial class DocumentSocketServer
{
    /// <summary>Starts the browser extensions' server on loopback, unless it already listens.</summary>
    public void Init()
    {
        lock (this)
        {
            // A server that exists but has stopped listening is replaced by a new one.
            if (_server != null && _server.IsListening) return;

            try
            {
                _server = new WebSocketServer(IPAddress.Loopback, _port);
                _server.AddWebSocketService<DocumentExtension>("/");
                _server.Start();
            }
            catch (Exception ex)
            {
                // A failed start, such as a port already in use, is only logged. _server may then
                // hold a server that is not listening, so a later Init tries again.
                ApplicationLog.WriteError(ex);
            }
        }
    }
}
