// Stand-in for NativeWebSocket (a Unity websocket client): hands on to System.Net.WebSockets.ClientWebSocket; messages queue until DispatchMessageQueue.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace NativeWebSocket
{
    public delegate void WebSocketOpenEventHandler();
    public delegate void WebSocketMessageEventHandler(byte[] data);
    public delegate void WebSocketErrorEventHandler(string errorMsg);
    public delegate void WebSocketCloseEventHandler(WebSocketCloseCode closeCode);

    public enum WebSocketState
    {
        Connecting,
        Open,
        Closing,
        Closed
    }

    public enum WebSocketCloseCode
    {
        NotSet = 0,
        Normal = 1000,
        Away = 1001,
        ProtocolError = 1002,
        UnsupportedData = 1003,
        Undefined = 1004,
        NoStatus = 1005,
        Abnormal = 1006,
        InvalidData = 1007,
        PolicyViolation = 1008,
        TooBig = 1009,
        MandatoryExtension = 1010,
        ServerError = 1011,
        TlsHandshakeFailure = 1015
    }

    public class WebSocket
    {
        public event WebSocketOpenEventHandler OnOpen;
        public event WebSocketMessageEventHandler OnMessage;
        public event WebSocketErrorEventHandler OnError;
        public event WebSocketCloseEventHandler OnClose;

        private readonly Uri uri;
        private readonly Dictionary<string, string> headers;
        private readonly List<string> subprotocols;
        private ClientWebSocket socket;
        private CancellationTokenSource cancellation;
        private SynchronizationContext context;
        private readonly List<byte[]> messageQueue = new List<byte[]>();
        private readonly object queueLock = new object();
        private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);

        public WebSocket(string url, Dictionary<string, string> headers = null)
            : this(url, new List<string>(), headers) { }

        public WebSocket(string url, List<string> subprotocols, Dictionary<string, string> headers = null)
        {
            uri = new Uri(url);
            this.headers = headers ?? new Dictionary<string, string>();
            this.subprotocols = subprotocols ?? new List<string>();
            string scheme = uri.Scheme;
            if (!scheme.Equals("ws") && !scheme.Equals("wss"))
                throw new ArgumentException("Unsupported protocol: " + scheme);
        }

        public WebSocketState State
        {
            get
            {
                if (socket == null) return WebSocketState.Closed;
                switch (socket.State)
                {
                    case System.Net.WebSockets.WebSocketState.Connecting:
                        return WebSocketState.Connecting;
                    case System.Net.WebSockets.WebSocketState.Open:
                        return WebSocketState.Open;
                    case System.Net.WebSockets.WebSocketState.CloseSent:
                    case System.Net.WebSockets.WebSocketState.CloseReceived:
                        return WebSocketState.Closing;
                    default:
                        return WebSocketState.Closed;
                }
            }
        }

        /// <summary>
        /// Opens the socket and reads until it closes. OnOpen, OnError and OnClose are raised on the
        /// caller's synchronization context when it has one; messages wait for DispatchMessageQueue.
        /// </summary>
        public async Task Connect()
        {
            context = SynchronizationContext.Current;
            try
            {
                cancellation = new CancellationTokenSource();
                socket = new ClientWebSocket();
                foreach (var header in headers)
                    socket.Options.SetRequestHeader(header.Key, header.Value);
                foreach (string protocol in subprotocols)
                    socket.Options.AddSubProtocol(protocol);

                await socket.ConnectAsync(uri, cancellation.Token).ConfigureAwait(false);
                Raise(() => OnOpen?.Invoke());

                await Receive().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Raise(() => OnError?.Invoke(ex.Message));
                Raise(() => OnClose?.Invoke(WebSocketCloseCode.Abnormal));
            }
            finally
            {
                if (socket != null)
                {
                    cancellation?.Cancel();
                    socket.Dispose();
                }
            }
        }

        public Task SendText(string message)
        {
            return SendMessage(WebSocketMessageType.Text, Encoding.UTF8.GetBytes(message));
        }

        private async Task SendMessage(WebSocketMessageType type, byte[] bytes)
        {
            if (socket == null || socket.State != System.Net.WebSockets.WebSocketState.Open) return;
            await sendLock.WaitAsync().ConfigureAwait(false);
            try
            {
                await socket.SendAsync(new ArraySegment<byte>(bytes), type, true, cancellation.Token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Raise(() => OnError?.Invoke(ex.Message));
            }
            finally
            {
                sendLock.Release();
            }
        }

        public async Task Close()
        {
            if (State == WebSocketState.Open)
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>Hands every queued message to OnMessage on the calling thread.</summary>
        public void DispatchMessageQueue()
        {
            List<byte[]> messages;
            lock (queueLock)
            {
                if (messageQueue.Count == 0) return;
                messages = new List<byte[]>(messageQueue);
                messageQueue.Clear();
            }
            foreach (byte[] message in messages)
                OnMessage?.Invoke(message);
        }

        private async Task Receive()
        {
            WebSocketCloseCode closeCode = WebSocketCloseCode.Abnormal;
            var buffer = new ArraySegment<byte>(new byte[8192]);
            try
            {
                while (socket.State == System.Net.WebSockets.WebSocketState.Open)
                {
                    using (var ms = new MemoryStream())
                    {
                        WebSocketReceiveResult result;
                        do
                        {
                            result = await socket.ReceiveAsync(buffer, cancellation.Token).ConfigureAwait(false);
                            ms.Write(buffer.Array, buffer.Offset, result.Count);
                        }
                        while (!result.EndOfMessage);

                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            if (socket.State == System.Net.WebSockets.WebSocketState.CloseReceived)
                                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None).ConfigureAwait(false);
                            closeCode = result.CloseStatus.HasValue ? (WebSocketCloseCode)(int)result.CloseStatus.Value : WebSocketCloseCode.NoStatus;
                            break;
                        }

                        lock (queueLock)
                            messageQueue.Add(ms.ToArray());
                    }
                }
                if (closeCode == WebSocketCloseCode.Abnormal && socket.CloseStatus.HasValue)
                    closeCode = (WebSocketCloseCode)(int)socket.CloseStatus.Value;
            }
            catch (Exception)
            {
                cancellation.Cancel();
            }
            finally
            {
                Raise(() => OnClose?.Invoke(closeCode));
            }
        }

        private void Raise(Action action)
        {
            if (context != null)
                context.Post(_ => action(), null);
            else
                action();
        }
    }
}
