// Stand-in for websocket-sharp, with only the members that part 008 calls. The served
// WebSocketSharp-netstandard 1.0.1 accepts a connection and then fails on .NET 10 (its WebSocket.open
// calls Action.BeginInvoke, which the runtime refuses), so this speaks the protocol through the
// framework's own HttpListener and System.Net.WebSockets.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WebSocketSharp.Server;

namespace WebSocketSharp
{
    /// <summary>
    /// The server's HttpListener gives each WebSocket upgrade on a registered path a fresh
    /// behaviour, whose RunAsync calls OnOpen, joins frames into whole messages, passes text ones
    /// to OnMessage, and ends with OnClose after a close frame, or OnError then OnClose on failure.
    /// </summary>
    public class MessageEventArgs : EventArgs
    {
        public MessageEventArgs(string data) => Data = data;

        public string Data { get; }
    }

    public class CloseEventArgs : EventArgs
    {
        public CloseEventArgs(ushort code, string reason)
        {
            Code = code;
            Reason = reason;
        }

        public ushort Code { get; }

        public string Reason { get; }
    }

    public class ErrorEventArgs : EventArgs
    {
        public ErrorEventArgs(string message, Exception exception)
        {
            Message = message;
            Exception = exception;
        }

        public string Message { get; }

        public Exception Exception { get; }
    }
}

namespace WebSocketSharp.Server
{
    /// <summary>One instance per connection; the server calls its handlers as the connection goes.</summary>
    public abstract class WebSocketBehavior
    {
        /// <summary>
        /// Stored but never read, unlike websocket-sharp, where it makes the server ignore the
        /// client's extensions header.
        /// </summary>
        public bool IgnoreExtensions { get; set; }

        protected virtual void OnOpen()
        {
        }

        protected virtual void OnMessage(MessageEventArgs e)
        {
        }

        protected virtual void OnClose(CloseEventArgs e)
        {
        }

        protected virtual void OnError(ErrorEventArgs e)
        {
        }

        internal async Task RunAsync(WebSocket socket)
        {
            OnOpen();
            var buffer = new byte[8192];
            var message = new MemoryStream();
            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                        OnClose(new CloseEventArgs((ushort)(result.CloseStatus ?? WebSocketCloseStatus.Empty), result.CloseStatusDescription));
                        return;
                    }
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage)
                        continue;
                    var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                    message.SetLength(0);
                    // Binary messages are dropped, whereas websocket-sharp passes them to
                    // OnMessage as binary data.
                    if (result.MessageType != WebSocketMessageType.Text)
                        continue;
                    try
                    {
                        OnMessage(new MessageEventArgs(text));
                    }
                    catch (Exception ex)
                    {
                        OnError(new ErrorEventArgs(ex.Message, ex));
                    }
                }
            }
            catch (Exception ex)
            {
                OnError(new ErrorEventArgs(ex.Message, ex));
                OnClose(new CloseEventArgs((ushort)WebSocketCloseStatus.EndpointUnavailable, ex.Message));
            }
        }
    }

    /// <summary>A WebSocket server on one address and port; each path has its behaviour.</summary>
    public class WebSocketServer
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly ConcurrentDictionary<string, Func<WebSocketBehavior>> services = new();

        public WebSocketServer(IPAddress address, int port)
        {
            listener.Prefixes.Add($"http://{address}:{port}/");
        }

        public bool IsListening => listener.IsListening;

        public void AddWebSocketService<TBehavior>(string path) where TBehavior : WebSocketBehavior, new()
        {
            services[path] = () => new TBehavior();
        }

        public void Start()
        {
            listener.Start();
            _ = AcceptAsync();
        }

        private async Task AcceptAsync()
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                _ = ServeAsync(context);
            }
        }

        private async Task ServeAsync(HttpListenerContext context)
        {
            if (!context.Request.IsWebSocketRequest || !services.TryGetValue(context.Request.Url.AbsolutePath, out var create))
            {
                context.Response.StatusCode = context.Request.IsWebSocketRequest ? 404 : 400;
                context.Response.Close();
                return;
            }
            var webSocketContext = await context.AcceptWebSocketAsync(null);
            using var socket = webSocketContext.WebSocket;
            await create().RunAsync(socket);
        }
    }
}
