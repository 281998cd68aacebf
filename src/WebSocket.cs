/*
 * Wraps System.Net.WebSockets sockets behind the same ISocket surface as the TCP classes. A
 * WebSocket is either a client that connects to an address or a server-side socket from an
 * accepted HTTP upgrade. In both cases a receive loop joins fragments into whole messages for a
 * callback. WebSocketServer listens with HttpListener, upgrades each request, and keeps a
 * per-connection state object in a dictionary that every callback reads and replaces under a lock
 * on it. A background loop drops dead or silent sockets and runs a periodic check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace zaldarel
{
    public class WebSocket : ISocket
    {
        public System.Net.WebSockets.WebSocket Socket;
        public System.Net.WebSockets.HttpListenerWebSocketContext HttpListenerWebSocketContext;

        protected System.Threading.CancellationToken CancellationToken = default;
        protected Action onDispose = null;
        protected DateTime previousMessageTime = DateTime.UtcNow;

        /// <summary>
        /// Init runs synchronously up to its first await, so Socket is already set when the
        /// constructor returns, though the connection may still be pending. A failed connect is
        /// only logged, and then neither onOpen nor the receive loop runs.
        /// </summary>
        public WebSocket(string Address, Action onOpen, Action<byte[]> onReceive, Action onDispose = null, int bufferSize = 1024)
        {
            this.onDispose = onDispose;
            Init(Address, onOpen, onReceive, bufferSize);
            this.HttpListenerWebSocketContext = null;
        }
        public WebSocket(System.Net.WebSockets.HttpListenerWebSocketContext HttpListenerWebSocketContext, Action<byte[]> onReceive, Action onDispose = null, int bufferSize = 1024)
        {
            this.onDispose = onDispose;
            this.Socket = HttpListenerWebSocketContext.WebSocket;
            this.HttpListenerWebSocketContext = HttpListenerWebSocketContext;
            AddReceiveLoop(onReceive, bufferSize);
        }

        private async void Init(string Address, Action onOpen, Action<byte[]> onReceive, int bufferSize)
        {
            try
            {
                Socket = new System.Net.WebSockets.ClientWebSocket();
                await (Socket as System.Net.WebSockets.ClientWebSocket).ConnectAsync(new Uri(Address), CancellationToken);
                onOpen?.Invoke();
                AddReceiveLoop(onReceive, bufferSize);
            }
            catch (Exception e) { Debug.WriteLine(e); }
        }

        protected async void AddReceiveLoop(Action<byte[]> onReceive, int bufferSize)
        {
            // The loop goes on after the constructor returns, so the owner holds the object
            // before the first message arrives.
            await Task.Yield();
            // The loop runs only while the socket is Open, so a close from either side ends it
            // after the current receive. An exception in one message is logged and the next
            // receive starts.
            while (Socket.State == System.Net.WebSockets.WebSocketState.Open && !CancellationToken.IsCancellationRequested)
            {
                try
                {
                    var result = new List<byte>();
                    var buffer = new byte[bufferSize];
                    System.Net.WebSockets.WebSocketReceiveResult x;
                    do
                    {
                        x = await Socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken);
                        // Frames are joined until EndOfMessage. With a 1024-byte buffer, reads of
                        // 1024, 1024 and 452 bytes give one 2500-byte message. Text and binary
                        // messages are both delivered as bytes, and a close frame ends the inner
                        // loop with no bytes, so onReceive can get an empty array.
                        if (x.Count == bufferSize) result.AddRange(buffer);
                        else result.AddRange(buffer.Sub(0, x.Count));
                    } while (!x.EndOfMessage);
                    previousMessageTime = DateTime.UtcNow;
                    onReceive?.Invoke(result.ToArray());
                }
                catch (Exception e) { Debug.WriteLine(e); }
            }
        }

        public virtual bool Write(byte[] msg)
        {
            try
            {
                // One send at a time, as binary data, and only true once it was sent.
                lock (this)
                    Socket.SendAsync(new ArraySegment<byte>(msg), System.Net.WebSockets.WebSocketMessageType.Binary, true, CancellationToken).GetAwaiter().GetResult();
                return true;
            }
            catch (Exception e) { Debug.WriteLine(e); return false; }
        }

        public bool IsOnline()
        {
            try
            {
                if (Socket == null) return false;
                // The Open state alone counts as online; there is no poll of the socket here.
                return Socket.State == System.Net.WebSockets.WebSocketState.Open && !CancellationToken.IsCancellationRequested;
            }
            catch (Exception) { return false; }
        }

        public void Dispose()
        {
            try
            {
                // Callback errors are swallowed so Abort and Dispose still run.
                onDispose?.Invoke();
            }
            catch (Exception) { }
            Socket?.Abort();
            Socket?.Dispose();
        }

        public long NoMessageInMilliseconds() => (long)(DateTime.UtcNow - previousMessageTime).TotalMilliseconds;
    }

    public class WebSocketServer
    {
        /// <summary>
        /// Holds each live socket with its current state object. Every callback receives the old
        /// state, and its return value replaces it.
        /// </summary>
        public Dictionary<WebSocket, object> connections = new Dictionary<WebSocket, object>();
        protected HttpListener HttpListener;

        public WebSocketServer(int port
         , Func<WebSocket, object, object> onOpen
         , Func<WebSocket, object, byte[], object> onAction = null
         , Action<WebSocket, object> onDispose = null
         , Func<WebSocket, object, object> onCheck = null
          , int ReceiveBufferSize = 8192
         , int checkDisconnectInterval = 10000, int allowNoMessageInMilliseconds = 30000
            )
        {
            try
            {
                // Listening on localhost is tried first. If that throws, the listener is rebuilt
                // on the + prefix, which accepts any host name for the port; a second failure
                // escapes the constructor.
                HttpListener = new HttpListener();
                HttpListener.Prefixes.Add("http://localhost:" + port + "/");
                HttpListener.Start();
            }
            catch (Exception)
            {
                HttpListener.Close();
                HttpListener = new HttpListener();
                HttpListener.Prefixes.Add("http://+:" + port + "/");
                HttpListener.Start();
            }

            AddDisconnectedCheck(onCheck, checkDisconnectInterval, allowNoMessageInMilliseconds);
            // The accept and check loops run while IsListening is true, so Dispose ends them by
            // closing the listener. A failed request or upgrade is logged and the next request is
            // taken.
            Task.Run(async () =>
            {
                while (HttpListener.IsListening) try
                    {
                        var context = HttpListener.GetContext();
                        var newClient = await context.AcceptWebSocketAsync(null);
                        // The lock is held until the entry exists and onOpen has run. The receive
                        // loop yields before its first read and its callbacks look up
                        // connections[webSocket], so they wait on this lock rather than miss the
                        // entry.
                        lock (connections)
                        {
                            WebSocket webSocket = null;
                            webSocket = new WebSocket(newClient, msg =>
                            {
                                lock (connections) { connections[webSocket] = onAction?.Invoke(webSocket, connections[webSocket], msg); }
                            }, () => { lock (connections) { onDispose?.Invoke(webSocket, connections[webSocket]); connections.Remove(webSocket); } }
                              , ReceiveBufferSize
                                );
                            connections.Add(webSocket, null);
                            lock (connections) { connections[webSocket] = onOpen?.Invoke(webSocket, connections[webSocket]); }
                        }
                    }
                    catch (Exception e) { Debug.WriteLine(e); }
            });
        }

        /// <summary>
        /// Each round disposes sockets that are closed or idle past the limit; their own onDispose
        /// removes the entry. The loop then sleeps and runs onCheck on the rest, with each call
        /// guarded. With the defaults, a silent socket is removed after 30 to about 40 seconds.
        /// </summary>
        protected void AddDisconnectedCheck(Func<WebSocket, object, object> onCheck, int Interval, int allowNoMessageInMilliseconds)
        {
            Task.Run(() =>
            {
                while (HttpListener.IsListening)
                {
                    lock (connections)
                    {
                        foreach (var item in connections.Keys.ToArray()) if (!item.IsOnline()
                                || item.NoMessageInMilliseconds() > allowNoMessageInMilliseconds
                                )
                            {
                                item.Dispose();
                                connections.Remove(item);
                            }
                    }
                    System.Threading.Thread.Sleep(Interval);
                    lock (connections)
                    {
                        foreach (var item in connections.Keys.ToArray()) try
                            { connections[item] = onCheck?.Invoke(item, connections[item]); }
                            catch (Exception e) { Debug.WriteLine(e); }
                    }
                }
            });
        }

        public virtual int WriteToAll(byte[] msg)
        {
            lock (connections)
            {
                int c = 0;
                // Counts the sockets that took the message and disposes the ones that are no
                // longer open.
                foreach (var item in connections.Keys.ToArray()) if (item.IsOnline()) c += item.Write(msg) ? 1 : 0;
                    else { item.Dispose(); connections.Remove(item); }
                return c;
            }
        }

        public void Dispose()
        {
            // Closing the listener stops the accept and check loops before each socket is
            // disposed.
            HttpListener.Close();

            lock (connections) { foreach (var item in connections.Keys.ToArray()) item.Dispose(); connections.Clear(); }
        }

        public override string ToString()
        {
            var requestUrl = new List<string>();
            // Lists each socket's Origin header as JSON, with the exception text where it can't be
            // read.
            lock (connections) foreach (var item in connections.Keys) try { requestUrl.Add(item.HttpListenerWebSocketContext.Origin); } catch (Exception e) { requestUrl.Add(e.ToString()); }
            return requestUrl.ToJson();
        }
    }
}
