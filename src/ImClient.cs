/*
 * Holds a WebSocket connection to the IM service open and reconnects three seconds after any
 * failure or drop until disposed. Each connection runs a receive loop and a 30-second ping loop
 * side by side, and when either ends the socket is disposed and ConnectionChanged reports false.
 * Complete text messages are parsed as JSON: "notice" payloads become a MessageItem passed to
 * NoticeReceived, while "message" and "conversation_removed" raise MessageReceived with no data.
 * All events fire on thread-pool threads, so UI handlers must marshal themselves, and Dispose
 * stops everything through the shared cancellation token.
 */
using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace MhxyShout
{
    internal sealed class ImClient : IDisposable
    {
        private readonly string _token;
        /// <summary>
        /// One token cancels connect, receive, ping and the reconnect delay alike.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private ClientWebSocket _socket;
        public event Action<MessageItem> NoticeReceived;
        public event Action MessageReceived;
        public event Action<bool> ConnectionChanged;
        public ImClient(string token) { _token = token ?? ""; }

        public void Start() { Task.Run(new Func<Task>(Loop)); }
        private async Task Loop()
        {
            while (!_cts.IsCancellationRequested)
            {
                try
                {
                    _socket = new ClientWebSocket();
                    // The token is URL-escaped and appended to the configured socket base path.
                    Uri uri = new Uri(AppConfig.Setting("ImSocketUrl", "wss://www.price-service.example/tt-price-query-api/im/ws/") + Uri.EscapeDataString(_token));
                    await _socket.ConnectAsync(uri, _cts.Token).ConfigureAwait(false);
                    RaiseConnection(true);
                    Task receive = ReceiveLoop(_socket);
                    Task ping = PingLoop(_socket);
                    // Whichever loop ends first, by close frame, error or cancellation, ends this
                    // connection; the other is not awaited and stops once the socket is disposed.
                    await Task.WhenAny(receive, ping).ConfigureAwait(false);
                    try { _socket.Dispose(); } catch { }
                    _socket = null;
                }
                catch
                {
                    // A connect that failed leaves its socket behind, so it is disposed here
                    // before the next attempt makes another.
                    try { if (_socket != null) _socket.Dispose(); } catch { }
                    _socket = null;
                }
                // Reported after every attempt, including connects that failed before ever
                // reporting true.
                RaiseConnection(false);
                if (_cts.IsCancellationRequested) break;
                // Delay throws on cancellation, which exits the loop.
                try { await Task.Delay(3000, _cts.Token).ConfigureAwait(false); } catch { break; }
            }
        }

        private async Task ReceiveLoop(ClientWebSocket socket)
        {
            byte[] buffer = new byte[8192];
            // Frames arrive in chunks of up to 8192 bytes and are collected here until
            // EndOfMessage completes the message.
            List<byte> bytes = new List<byte>();
            while (socket.State == WebSocketState.Open && !_cts.IsCancellationRequested)
            {
                WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), _cts.Token).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close) break;
                for (int i = 0; i < result.Count; i++) bytes.Add(buffer[i]);
                if (!result.EndOfMessage) continue;
                string text = Encoding.UTF8.GetString(bytes.ToArray());
                bytes.Clear();
                // The server's replies to PingLoop's "ping" carry no data and are dropped.
                if (string.Equals(text, "pong", StringComparison.OrdinalIgnoreCase)) continue;
                Handle(text);
            }
        }

        private async Task PingLoop(ClientWebSocket socket)
        {
            while (socket.State == WebSocketState.Open && !_cts.IsCancellationRequested)
            {
                await Task.Delay(30000, _cts.Token).ConfigureAwait(false);
                if (socket.State != WebSocketState.Open) break;
                byte[] bytes = Encoding.UTF8.GetBytes("ping");
                await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, _cts.Token).ConfigureAwait(false);
            }
        }

        private void Handle(string text)
        {
            // Bad JSON and exceptions thrown by event handlers are swallowed, so one bad message
            // never stops ReceiveLoop.
            try
            {
                var obj = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
                if (obj == null) return;
                string type = JsonUtil.GetString(obj, "type");
                if (type == "notice")
                {
                    var notice = JsonUtil.GetDict(obj, "notice");
                    MessageItem item = MessageItem.Parse(notice);
                    // Copying the delegate first means an unsubscribe between the check and the
                    // call cannot make it null.
                    var h = NoticeReceived;
                    if (item != null && h != null) h(item);
                }
                else if (type == "message" || type == "conversation_removed")
                {
                    var h = MessageReceived;
                    if (h != null) h();
                }
            }
            catch
            {
            }
        }

        private void RaiseConnection(bool connected)
        {
            var h = ConnectionChanged;
            // Subscriber exceptions are swallowed so Loop keeps reconnecting.
            if (h != null) { try { h(connected); } catch { } }
        }
        public void Dispose()
        {
            try { _cts.Cancel(); } catch { }
            try { if (_socket != null) _socket.Dispose(); } catch { }
            _cts.Dispose();
        }
    }
}
