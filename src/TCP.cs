/*
 * Carries length-prefixed binary frames over TCP sockets. TCP starts a background reader per
 * socket: it collects a fixed-size header, asks a caller-supplied function for the body length,
 * then collects that many bytes and passes the frame to a callback. TCPFixedMessageSize fixes the
 * header as a 4-byte total length. TCPServer accepts sockets, wraps each one, and keeps a
 * per-connection state object in a shared dictionary that every callback reads and replaces under
 * a lock on that dictionary. A second background loop drops dead or silent connections and runs a
 * periodic check callback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace zaldarel
{
    /// <summary>内部利用専用のクラスです。(※プロトコルがある為)</summary>
    public class TCP : ISocket
    {
        public TcpClient Socket;

        #region private method

        /// <summary>
        /// The reader is a small state machine over bodyLength and data, both captured by the task.
        /// A bodyLength of -1 means the header is being collected; any other value is the body size
        /// still awaited. Each read takes at most what the current part still needs, so bytes of
        /// the next frame are never taken early. The reader sleeps 100 ms when nothing is available
        /// and stops when IsOnline turns false or after it disposes on an error or a negative
        /// length.
        /// </summary>
        private void Init(int headLength, Func<byte[], int> getBodyLength, Action<byte[]> onAction, int ReceiveBufferSize)
        {
            Socket.ReceiveBufferSize = ReceiveBufferSize;
            var bodyLength = -1;
            var data = new List<byte>();
            Task.Run(() =>
            {
                while (IsOnline())
                {
                    try
                    {
                        if (Socket.Available <= 0) { System.Threading.Thread.Sleep(100); continue; }

                        if (bodyLength < 0)
                        {
                            // Example: with a 4-byte header and 2 bytes available, 2 bytes are
                            // read now and the other 2 on a later pass.
                            var chunk = new byte[Math.Min(Socket.Available, headLength - data.Count)];
                            Socket.GetStream().ReadExactly(chunk, 0, chunk.Length);

                            data.AddRange(chunk);
                            if (data.Count == headLength)
                            {
                                bodyLength = getBodyLength(data.ToArray());
                                // A negative length from getBodyLength closes the connection. A
                                // length of zero delivers an empty message at once and goes back
                                // to reading a header.
                                if (bodyLength < 0) { this.Dispose(); break; }
                                if (bodyLength == 0)
                                {
                                    this.previousMessageTime = DateTime.UtcNow;
                                    onAction?.Invoke(new byte[0]); bodyLength = -1;
                                }
                                data.Clear();
                            }
                        }
                        else
                        {
                            var chunk = new byte[Math.Min(Socket.Available, bodyLength - data.Count)];
                            Socket.GetStream().ReadExactly(chunk, 0, chunk.Length);

                            data.AddRange(chunk);
                            if (data.Count == bodyLength)
                            {
                                // previousMessageTime is set only when a whole frame arrives, so a
                                // slow partial frame still counts as silence for
                                // NoMessageInMilliseconds.
                                this.previousMessageTime = DateTime.UtcNow;
                                onAction?.Invoke(data.ToArray());
                                bodyLength = -1; data.Clear();
                            }
                        }
                    }
                    catch (Exception e) { Debug.WriteLine("zaldarel: " + e); this.Dispose(); break; }
                }
            });
        }

        protected byte[] KeepAlive(int keepAliveTime, int keepAliveInterval, bool onOff = true)
        {
            // Packs the on/off flag, the keep-alive time and the interval as three 4-byte integers
            // at offsets 0, 4 and 8, in the machine's byte order, 12 bytes in all.
            byte[] keepAlive = new byte[12];
            BitConverter.GetBytes(onOff ? 1 : 0).CopyTo(keepAlive, 0);
            BitConverter.GetBytes(keepAliveTime).CopyTo(keepAlive, 4);
            BitConverter.GetBytes(keepAliveInterval).CopyTo(keepAlive, 8);
            return keepAlive;
        }
        #endregion

        #region protected field
        protected Action onDispose = null;
        protected DateTime previousMessageTime = DateTime.UtcNow;
        #endregion

        /// <summary>
        /// Wraps an already connected socket and starts reading at once.
        /// </summary>
        public TCP(TcpClient Socket, int headLength, Func<byte[], int> getBodyLength, Action<byte[]> onAction, Action onDispose, int ReceiveBufferSize = 8192)
        {
            this.onDispose = onDispose;
            this.Socket = Socket;
            Init(headLength, getBodyLength, onAction, ReceiveBufferSize);
        }

        /// <summary>
        /// Connects synchronously, so a failed connect throws from the constructor. onOpen runs
        /// before the reader starts.
        /// </summary>
        public TCP(System.Net.IPEndPoint ipEndPoint, int headLength, Func<byte[], int> getBodyLength, Action onOpen, Action<byte[]> onAction, Action onDispose, int ReceiveBufferSize = 8192)
        {
            this.onDispose = onDispose;
            this.Socket = new TcpClient();
            Socket.Connect(ipEndPoint);
            onOpen?.Invoke();
            Init(headLength, getBodyLength, onAction, ReceiveBufferSize);
        }

        public TCP() { this.Socket = null; }

        public virtual bool Write(byte[] msg)
        {
            // One frame at a time, so frames written from several tasks do not interleave.
            try { lock (this) Socket.GetStream().Write(msg, 0, msg.Length); return true; }
            catch (Exception e) { Debug.WriteLine(e); return false; }
        }

        public bool IsOnline()
        {
            try
            {
                if (Socket == null) return false;
                // Poll with a 1000-microsecond wait reports readable with nothing available when
                // the peer has closed, so that case counts as offline. A socket that is no longer
                // connected, or that throws, is also offline.
                return !(Socket.Client.Poll(1000, SelectMode.SelectRead) && (Socket.Client.Available == 0)) && Socket.Client.Connected;
            }
            catch (Exception) { return false; }
        }

        public void Dispose()
        {
            // onDispose runs before the socket closes. Each step has its own catch, so a throwing
            // callback still lets the socket close.
            try { onDispose?.Invoke(); } catch (Exception e) { Debug.WriteLine(e); }
            try { Socket?.Close(); Socket?.Dispose(); } catch (Exception e) { Debug.WriteLine(e); }
        }

        public long NoMessageInMilliseconds() => (long)(DateTime.UtcNow - previousMessageTime).TotalMilliseconds;
    }

    public class TCPFixedMessageSize : TCP
    {
        /// <summary>
        /// The 4-byte header holds the frame's total length, header included. Its bytes are
        /// reversed before BitConverter, so it is read as big-endian on a little-endian machine.
        /// Example: 00 00 00 0A gives 10, which means a 6-byte body; a value of 4 gives an empty
        /// message, and a value below 4 closes the connection.
        /// </summary>
        public TCPFixedMessageSize(TcpClient Socket, Action<byte[]> onAction, Action onDispose, int ReceiveBufferSize = 8192) : base(Socket, 4, head => BitConverter.ToInt32(head.Reverse().ToArray(), 0) - 4, onAction, onDispose, ReceiveBufferSize) { }
        public TCPFixedMessageSize(System.Net.IPEndPoint ipEndPoint, Action onOpen, Action<byte[]> onAction, Action onDispose, int ReceiveBufferSize = 8192) : base(ipEndPoint, 4, head => BitConverter.ToInt32(head.Reverse().ToArray(), 0) - 4, onOpen, onAction, onDispose, ReceiveBufferSize) { }
        /// <summary>
        /// Prefixes each message with its length plus 4, so the peer's reader sees the same
        /// total-length header.
        /// </summary>
        public override bool Write(byte[] msg) => base.Write(Binary.ToByte(msg.Length + 4).Combine(msg).ToArray());
    }

    public class TCPServer : TcpListener
    {
        /// <summary>
        /// Holds every live connection with its current state object. Callbacks receive the old
        /// state, and their return value replaces it.
        /// </summary>
        public Dictionary<TCP, object> connections = new Dictionary<TCP, object>();

        public TCPServer(System.Net.IPEndPoint ipEndPoint
         , int headLength
         , Func<TCP, object, byte[], (int BodyLength, object Object)> getBodyLength
         , Func<TCP, object, object> onOpen
         , Func<TCP, object, byte[], object> onAction
         , Action<TCP, object> onDispose = null
         , Func<TCP, object, object> onCheck = null
          , int ReceiveBufferSize = 8192
         , int checkDisconnectInterval = 10000, int allowNoMessageInMilliseconds = 30000) : base(ipEndPoint)
        {
            // Listening starts before the accept and check loops. Both loops run while Active is
            // true and stop once Dispose calls Stop.
            Start();
            AddDisconnectedCheck(onCheck, checkDisconnectInterval, allowNoMessageInMilliseconds);
            Task.Run(() =>
            {
                while (Active) try
                    {
                        var newClient = AcceptTcpClient();
                        // The lock is held from creating the TCP until its entry exists and onOpen
                        // has run. The reader starts inside the constructor and its callbacks look
                        // up connections[tcp], so they wait on this lock instead of failing. The
                        // inner lock around onOpen reenters on the same thread.
                        lock (connections)
                        {
                            // tcp is declared before construction so the callbacks capture the
                            // variable and see the instance once it is assigned.
                            TCP tcp = null;
                            tcp = new TCP(newClient
                                , headLength, msg =>
                                {
                                    lock (connections)
                                    {
                                        var result = getBodyLength(tcp, connections[tcp], msg);
                                        connections[tcp] = result.Object;
                                        return result.BodyLength;
                                    }
                                }, msg =>
                                {
                                    lock (connections) { connections[tcp] = onAction?.Invoke(tcp, connections[tcp], msg); }
                                }, () =>
                                {
                                    // Closing runs the user's onDispose with the last state, then
                                    // removes the entry.
                                    lock (connections) { onDispose?.Invoke(tcp, connections[tcp]); connections.Remove(tcp); }
                                }
                                , ReceiveBufferSize);
                            connections.Add(tcp, null);
                            lock (connections) { connections[tcp] = onOpen?.Invoke(tcp, connections[tcp]); }
                        }
                    }
                    catch (Exception e) { Debug.WriteLine(e); }
            });
        }

        public TCPServer(System.Net.IPEndPoint ipEndPoint
         , Func<TCPFixedMessageSize, object, object> onOpen = null
         , Func<TCPFixedMessageSize, object, byte[], object> onAction = null
         , Action<TCPFixedMessageSize, object> onDispose = null
         , Func<TCPFixedMessageSize, object, object> onCheck = null
          , int ReceiveBufferSize = 8192
         , int checkDisconnectInterval = 10000, int allowNoMessageInMilliseconds = 30000) : base(ipEndPoint)
        {
            Start();
            // The check callback is adapted to the base type. The cast holds because this
            // constructor only adds TCPFixedMessageSize instances.
            AddDisconnectedCheck((tcp, o) => onCheck?.Invoke(tcp as TCPFixedMessageSize, o), checkDisconnectInterval, allowNoMessageInMilliseconds);
            Task.Run(() =>
            {
                while (Active) try
                    {
                        var newClient = AcceptTcpClient();
                        lock (connections)
                        {
                            TCPFixedMessageSize tcp = null;
                            tcp = new TCPFixedMessageSize(newClient
                            , msg =>
                            {
                                lock (connections) { connections[tcp] = onAction?.Invoke(tcp, connections[tcp], msg); }
                            }, () =>
                            {
                                lock (connections) { onDispose?.Invoke(tcp, connections[tcp]); connections.Remove(tcp); }
                            }
                            , ReceiveBufferSize);
                            connections.Add(tcp, null);
                            lock (connections) { connections[tcp] = onOpen?.Invoke(tcp, connections[tcp]); }
                        }
                    }
                    catch (Exception e) { Debug.WriteLine(e); }
            });
        }

        protected void AddDisconnectedCheck(Func<TCP, object, object> onCheck, int Interval, int allowNoMessageInMilliseconds)
        {
            Task.Run(() =>
            {
                while (Active) try
                    {
                        lock (connections)
                        {
                            // Each round first disposes connections that are offline or have sent
                            // no full frame within the allowed time, then sleeps, then runs
                            // onCheck on the rest. With the defaults, a silent client is removed
                            // after 30 to about 40 seconds.
                            foreach (var item in connections.Keys.ToArray()) if (!item.IsOnline()
                                    || item.NoMessageInMilliseconds() > allowNoMessageInMilliseconds
                                    )
                                {
                                    // Dispose also runs the connection's own onDispose, which
                                    // removes the entry itself, so the following Remove does
                                    // nothing.
                                    item.Dispose();
                                    connections.Remove(item);
                                }
                        }
                        System.Threading.Thread.Sleep(Interval);
                        lock (connections)
                        {
                            // Each onCheck call has its own catch, so a failing connection keeps
                            // its old state and the rest are still checked.
                            foreach (var item in connections.Keys.ToArray()) try
                                { connections[item] = onCheck?.Invoke(item, connections[item]); }
                                catch (Exception e) { Debug.WriteLine(e); }
                        }
                    }
                    catch (Exception e) { Debug.WriteLine(e); }
            });
        }

        public virtual int WriteToAll(byte[] msg)
        {
            lock (connections)
            {
                int c = 0;
                // Returns how many connections took the message. Offline connections are disposed
                // and dropped instead of counted.
                foreach (var item in connections.Keys.ToArray()) if (item.IsOnline()) c += item.Write(msg) ? 1 : 0;
                    else { item.Dispose(); connections.Remove(item); }
                return c;
            }
        }

        public void Dispose()
        {
            Stop();

            // Stop ends the loops, then every connection is disposed and the dictionary is
            // emptied.
            lock (connections) { foreach (var item in connections.Keys.ToArray()) item.Dispose(); connections.Clear(); }
        }

        public override string ToString()
        {
            var requestUrl = new List<string>();
            // Returns a JSON list of remote endpoints, with the exception text in place of any
            // endpoint that can't be read.
            lock (connections) foreach (var item in connections.Keys) try { requestUrl.Add(item.Socket.Client.RemoteEndPoint.ToString()); } catch (Exception e) { requestUrl.Add(e.ToString()); }
            return requestUrl.ToJson();
        }
    }

}
