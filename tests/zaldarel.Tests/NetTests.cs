/*
 * Tests the networking and utility code with xunit. Covered here are the resumable encrypted
 * request and reply protocol, push sessions, the realtime server, framed TCP, WebSocket, UDP, mail
 * to a local Python aiosmtpd process, an object pool, file helpers and a line equation. In-memory
 * tests wire a client's OnSend straight into server.Receive and feed any reply back into
 * client.Receive, so loss or duplication can be injected inside that lambda. Delivery happens on
 * other threads, so checks poll with Wait instead of asserting at once. Network tests bind
 * loopback with port 0 or a port found by FreePort, and dispose servers in finally blocks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;
using zaldarel;

public class NetTests
{
    static byte[] U(string s) => Encoding.UTF8.GetBytes(s);
    static string S(IEnumerable<byte> b) => Encoding.UTF8.GetString(b.ToArray());
    /// <summary>
    /// Polls every 20 ms until the condition holds or the limit passes, 10 seconds by default. It
    /// then checks once more, so a condition met at the last moment still passes.
    /// </summary>
    static bool Wait(Func<bool> done, int ms = 10000)
    {
        var sw = Stopwatch.StartNew();
        while (!done() && sw.ElapsedMilliseconds < ms) Thread.Sleep(20);
        return done();
    }
    /// <summary>
    /// Binding port 0 makes the OS choose an unused port. The listener is stopped before returning,
    /// so the test can bind that port itself.
    /// </summary>
    static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); var p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p; }

    [Fact]
    public void ResumableEncryptedMessaging()
    {
        // The server echoes every message with an "echo:" prefix. A PackMaxSize of 512 forces
        // longer messages into several packs.
        var server = new IO.BreakPointServer(OnReceive: d => U("echo:").Concat(d).ToArray(), PackMaxSize: 512);
        var got = new ConcurrentQueue<byte[]>();
        int sends = 0;
        IO.BreakPointClient client = null;
        // client is assigned before anything is sent, so the lambda can call back into it. A null
        // server result means there is nothing to feed back.
        client = new IO.BreakPointClient(OnSend: b => { Interlocked.Increment(ref sends); var r = server.Receive(b); if (r != null) client.Receive(r); }, OnReceive: d => got.Enqueue(d.ToArray()));
        client.Send(U("hello"));
        Assert.True(Wait(() => got.Count == 1));
        Assert.Equal("echo:hello", S(got.Single()));

        // The cast to byte wraps i*7 modulo 256, giving varied content across the 10 packs' worth
        // of data.
        var big = Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray();
        var gotBig = new ConcurrentQueue<byte[]>();
        sends = 0;
        IO.BreakPointClient c2 = null;
        c2 = new IO.BreakPointClient(OnSend: b => { Interlocked.Increment(ref sends); var r = server.Receive(b); if (r != null) c2.Receive(r); }, OnReceive: d => gotBig.Enqueue(d.ToArray()));
        c2.Send(big);
        Assert.True(Wait(() => gotBig.Count == 1));
        Assert.Equal(U("echo:").Concat(big), gotBig.Single());
        // The exact number of OnSend calls is fixed by the protocol for a 5000-byte message with
        // 512-byte packs. A change in packing or handshake shows up here.
        Assert.Equal(24, sends);

        // Messages sent in a row go out in the order sent.
        var row = Enumerable.Range(1, 8).Select(i => i.ToString()).ToArray();
        // The sends are not awaited one by one, so replies can only come back in this order if the
        // client keeps them in order.
        foreach (var m in row) c2.Send(U(m));
        Assert.True(Wait(() => gotBig.Count == 9));
        Assert.Equal(row.Select(m => "echo:" + m), gotBig.Skip(1).Select(S));

        // The first pack of a long reply (the first reply of 512 bytes) is lost once; the short
        // timeout only brings the repeat of the unanswered request pack sooner.
        var gotLost = new ConcurrentQueue<byte[]>();
        int dropped = 0;
        IO.BreakPointClient c3 = null;
        // Replies shorter than 512 bytes always pass. For longer ones, Interlocked.Exchange
        // returns 0 only the first time, so exactly that one is dropped and every later one is
        // delivered.
        c3 = new IO.BreakPointClient(OnSend: b => { var r = server.Receive(b)?.ToArray(); if (r != null && (r.Length < 512 || Interlocked.Exchange(ref dropped, 1) == 1)) c3.Receive(r); }, OnReceive: d => gotLost.Enqueue(d.ToArray()), MessageTimeoutMileseconds: 1000);
        c3.Send(big.Take(3000));
        Assert.True(Wait(() => gotLost.Count == 1));
        Assert.Equal(1, dropped);
        Assert.Equal(U("echo:").Concat(big.Take(3000)), gotLost.Single());

        // A reply that arrives again after it was handled (past the key and ID replies) is not handed on twice.
        var gotTwice = new ConcurrentQueue<byte[]>();
        int replies = 0;
        IO.BreakPointClient c4 = null;
        // The first two replies are fed once. Every later reply is fed twice.
        c4 = new IO.BreakPointClient(OnSend: b => { var r = server.Receive(b); if (r != null) { c4.Receive(r); if (Interlocked.Increment(ref replies) > 2) c4.Receive(r); } }, OnReceive: d => gotTwice.Enqueue(d.ToArray()));
        c4.Send(U("once"));
        Assert.True(Wait(() => gotTwice.Count == 1));
        // The pause gives a wrongly delivered duplicate time to show up before the final check.
        Thread.Sleep(500);
        Assert.Equal(new[] { "echo:once" }, gotTwice.Select(S));
    }

    [Fact]
    public void RefusedClientAndEmptyReply()
    {
        // AcceptClient returns false for every client, so after a second nothing must have reached
        // OnReceive.
        var refusing = new IO.BreakPointServer(OnReceive: d => d, AcceptClient: _ => false, PackMaxSize: 512);
        var got = new ConcurrentQueue<byte[]>();
        IO.BreakPointClient c = null;
        c = new IO.BreakPointClient(OnSend: b => { var r = refusing.Receive(b); if (r != null) c.Receive(r); }, OnReceive: d => got.Enqueue(d?.ToArray()));
        c.Send(U("x"));
        Thread.Sleep(1000);
        Assert.Empty(got);
        // A handler that returns null still answers the client, with an empty array rather than
        // null.
        var silent = new IO.BreakPointServer(OnReceive: d => null, PackMaxSize: 512);
        IO.BreakPointClient c2 = null;
        c2 = new IO.BreakPointClient(OnSend: b => { var r = silent.Receive(b); if (r != null) c2.Receive(r); }, OnReceive: d => got.Enqueue(d?.ToArray()));
        c2.Send(U("x"));
        Assert.True(Wait(() => got.Count == 1));
        Assert.Empty(got.Single());

        // A handler that outlasts the process timeout gives an empty reply to a message of two packs.
        var slow = new IO.BreakPointServer(OnReceive: d => { Thread.Sleep(2000); return d; }, PackMaxSize: 512, MessageProcessTimeoutMilesecond: 500, TimeoutCheckIntervalMilesecond: 100);
        var gotSlow = new ConcurrentQueue<byte[]>();
        IO.BreakPointClient c3 = null;
        c3 = new IO.BreakPointClient(OnSend: b => { var r = slow.Receive(b); if (r != null) c3.Receive(r); }, OnReceive: d => gotSlow.Enqueue(d?.ToArray()), MessageTimeoutMileseconds: 1000);
        c3.Send(new byte[600]);
        Assert.True(Wait(() => gotSlow.Count == 1));
        Assert.Empty(gotSlow.Single());
    }

    [Fact]
    public void ResumableMessagingOverTcp()
    {
        var server = new IO.BreakPointServer(OnReceive: d => U("echo:").Concat(d).ToArray(), PackMaxSize: 512);
        // Each framed TCP message goes to the protocol server, and any reply is written back on
        // the same connection. The state s is returned unchanged.
        var tcpServer = new TCPServer(new IPEndPoint(IPAddress.Loopback, 0), onAction: (tcp, s, m) => { var r = server.Receive(m); if (r != null) tcp.Write(r.ToArray()); return s; });
        try
        {
            var ep = (IPEndPoint)tcpServer.LocalEndpoint;
            var got = new ConcurrentQueue<string>();
            IO.BreakPointClient client = null;
            // The receive handler refers to client, which is assigned on the next line before
            // anything is sent.
            var conn = new TCPFixedMessageSize(ep, null, m => client.Receive(m), null);
            client = new IO.BreakPointClient(OnSend: b => conn.Write(b.ToArray()), OnReceive: d => got.Enqueue(S(d)));
            client.Send(U("hello"));
            Assert.True(Wait(() => got.Count == 1));
            Assert.Equal("echo:hello", got.Single());
            conn.Dispose();
        }
        finally { tcpServer.Dispose(); }
    }

    [Fact]
    public void PushSessions()
    {
        var serverGot = new ConcurrentQueue<(string, long)>();
        var opened = new ConcurrentQueue<long>();
        zaldarel.Socket.Server server = null;
        // The server answers "ping" from inside its own OnReceive, using the sender's session ID.
        server = new zaldarel.Socket.Server(OnOpen: (_, id) => { opened.Enqueue(id); return true; }, OnReceive: (d, id) => { serverGot.Enqueue((S(d), id)); if (S(d) == "ping") server.Send(id, U("pong")); });
        var tcpServer = new TCPServer(new IPEndPoint(IPAddress.Loopback, 0), onAction: (tcp, s, m) => { server.Receive(m, tcp); return s; });
        try
        {
            var ep = (IPEndPoint)tcpServer.LocalEndpoint;
            var clientGot = new ConcurrentQueue<string>();
            zaldarel.Socket.Client client = null;
            // The Maintainer is given a factory, so it can open a new framed connection whenever
            // it needs one.
            var maint = new zaldarel.Socket.Maintainer(() => new TCPFixedMessageSize(ep, null, m => client.Receive(m), null));
            client = new zaldarel.Socket.Client(maint, OnReceive: d => clientGot.Enqueue(S(d)));
            // "early" is sent right after construction, before any session exists. The checks
            // below expect it to arrive, in order and under the same ID.
            client.Send(U("early"));
            Assert.True(Wait(() => serverGot.Any(g => g.Item1 == "early")));
            var id = opened.Single();
            client.Send(U("ping"));
            Assert.True(Wait(() => clientGot.Contains("pong")));
            server.Send(id, U("push"));
            Assert.True(Wait(() => clientGot.Contains("push")));
            Assert.Equal(new[] { ("early", id), ("ping", id) }, serverGot);
            Assert.Equal(new[] { "pong", "push" }, clientGot);
            Assert.Equal(new[] { id }, opened);

            // A client that the server refuses gets no ID, so it cannot send.
            var refusing = new zaldarel.Socket.Server(OnOpen: (_, _) => false);
            var refusingTcp = new TCPServer(new IPEndPoint(IPAddress.Loopback, 0), onAction: (tcp, s, m) => { refusing.Receive(m, tcp); return s; });
            zaldarel.Socket.Client refused = null;
            refused = new zaldarel.Socket.Client(new zaldarel.Socket.Maintainer(() => new TCPFixedMessageSize((IPEndPoint)refusingTcp.LocalEndpoint, null, m => refused.Receive(m), null)));
            // The pause lets the refused handshake finish before Send is tried.
            Thread.Sleep(2000);
            Assert.False(refused.Send(U("x")));
            refusingTcp.Dispose();

            // Sends to a client whose connection is down wait in order until it is back.
            var down = new SwitchSocket();
            var buffering = new zaldarel.Socket.Server();
            // The handshake is done by hand here. Encode() with no arguments asks for the key, and
            // the reply decoded with 0 holds the public key. Encode with a negative value and an
            // empty body asks for an ID, and the reply must be decoded with that same value to
            // read the long.
            var h = new zaldarel.Socket.Client.RSAAES();
            buffering.Receive(h.Encode(), down);
            h.RSA = new Crypto.RSAPublic(h.Decode(0, down.Got[0]));
            buffering.Receive(h.Encode(-5, new byte[0]), down);
            var bid = h.Decode(-5, down.Got[1]).FromByte<long>();
            down.Up = false;
            // While the socket is down, Send reports false, but the messages are kept.
            Assert.False(buffering.Send(bid, U("a")));
            Assert.False(buffering.Send(bid, U("b")));
            down.Up = true;
            // A message from the client over a working socket makes the server write the held
            // messages. The first two entries of Got are the handshake replies.
            buffering.Receive(h.Encode(bid, U("back")), down);
            Assert.Equal(new[] { "a", "b" }, down.Got.Skip(2).Select(g => S(h.Decode(bid, g))));
        }
        finally { tcpServer.Dispose(); }
    }

    /// <summary>
    /// A socket that records written messages only while Up is set. Write reports whether it took
    /// the message.
    /// </summary>
    class SwitchSocket : ISocket
    {
        public bool Up = true;
        public List<byte[]> Got = new List<byte[]>();
        public bool Write(byte[] msg) { if (Up) Got.Add(msg); return Up; }
        public bool IsOnline() => Up;
        public void Dispose() { }
        public long NoMessageInMilliseconds() => 0;
    }

    [Fact]
    public void RealtimeServerRequests()
    {
        var got = new ConcurrentQueue<(string, long)>();
        var opened = new ConcurrentQueue<long>();
        var rs = new HttpOld.RealtimeServer(OnOpen: (_, id) => { opened.Enqueue(id); return true; }, OnReceive: (d, id) => got.Enqueue((S(d), id)));
        var h = new zaldarel.Socket.Client.RSAAES();
        // The same two-step handshake as above, with a null socket, so replies come back as return
        // values.
        var pk = rs.Receive(h.Encode(), null);
        h.RSA = new Crypto.RSAPublic(h.Decode(0, pk));
        var r = rs.Receive(h.Encode(-12345, new byte[0]), null);
        var id = h.Decode(-12345, r).FromByte<long>();
        Assert.True(id > 0);
        Assert.Equal(id, opened.Single());
        // A normal message gets no direct reply.
        Assert.Null(rs.Receive(h.Encode(id, U("hello realtime")), null));
        var longMessage = new string('x', 300);
        rs.Receive(h.Encode(id, U(longMessage)), null);
        Assert.Equal(new[] { ("hello realtime", id), (longMessage, id) }, got.ToArray());
        // An ID the server never gave out gets eight zero bytes back.
        Assert.Equal(new byte[8], h.Decode(777, rs.Receive(h.Encode(777, U("who")), null)));
    }

    [Fact]
    public void FramedTcp()
    {
        // The server echoes every framed message back to its sender.
        var server = new TCPServer(new IPEndPoint(IPAddress.Loopback, 0), onAction: (tcp, s, m) => { tcp.Write(m); return s; });
        var ep = (IPEndPoint)server.LocalEndpoint;
        var got = new ConcurrentQueue<string>();
        var client = new TCPFixedMessageSize(ep, null, m => got.Enqueue(S(m)), null);
        client.Write(U("abc"));
        client.Write(U("de"));
        Assert.True(Wait(() => got.Count == 2));
        Assert.Equal(new[] { "abc", "de" }, got);
        using (var raw = new TcpClient())
        {
            raw.Connect(ep);
            // The 4-byte big-endian length counts the whole frame, header included: 4 + 3 = 7. The
            // echo must return these 7 bytes unchanged.
            var frame = new byte[] { 0, 0, 0, 7, 0x61, 0x62, 0x63 };
            raw.GetStream().Write(frame);
            var back = new byte[7];
            raw.GetStream().ReadExactly(back);
            Assert.Equal(frame, back);
        }
        // The raw client has been disposed by now, so only the framed client remains and
        // WriteToAll reaches exactly one connection.
        Assert.True(Wait(() => server.connections.Count == 1));
        Assert.Equal(1, server.WriteToAll(U("all")));
        Assert.True(Wait(() => got.Contains("all")));
        client.Dispose();
        server.Dispose();
        // After disposal the listener is closed, so a new connection is refused.
        Assert.ThrowsAny<SocketException>(() => new TcpClient().Connect(ep));

        // A message handler that throws closes that connection and says so.
        int closed = 0;
        // The handler throws on every message, and onDispose counts how many connections were
        // closed.
        var failing = new TCPServer(new IPEndPoint(IPAddress.Loopback, 0), onAction: (tcp, s, m) => throw new InvalidOperationException(), onDispose: (tcp, s) => Interlocked.Increment(ref closed));
        var c2 = new TCPFixedMessageSize((IPEndPoint)failing.LocalEndpoint, null, null, null);
        c2.Write(U("x"));
        Assert.True(Wait(() => closed == 1));
        c2.Dispose();
        failing.Dispose();
    }

    [Fact]
    public void WebSocketBinaryBothWays()
    {
        // WebSocketServer takes a port number rather than an endpoint, so a free port is found
        // first.
        var port = FreePort();
        byte[] serverGot = null;
        zaldarel.WebSocket serverSide = null;
        var server = new WebSocketServer(port, onOpen: (ws, o) => { serverSide = ws; return o; }, onAction: (ws, o, m) => { serverGot = m; return o; });
        bool open = false;
        byte[] clientGot = null;
        var client = new zaldarel.WebSocket($"ws://localhost:{port}/", () => open = true, m => clientGot = m, null);
        Assert.True(Wait(() => open && serverSide != null));
        // 0xFF and 0xFE can never appear in UTF-8, so the data must travel as binary.
        var data = new byte[] { 0xFF, 0xFE, 0x00, 0x80, 0xC3 };
        Assert.True(client.Write(data));
        Assert.True(Wait(() => serverGot != null));
        Assert.Equal(data, serverGot);
        // The pause checks that both ends are still online a while after the exchange.
        Thread.Sleep(500);
        Assert.True(client.IsOnline() && serverSide.IsOnline());
        serverSide.Write(new byte[] { 1, 2, 3 });
        Assert.True(Wait(() => clientGot != null));
        Assert.Equal(new byte[] { 1, 2, 3 }, clientGot);
        client.Dispose();
    }

    [Fact]
    public void UdpReceivesAndDisposesQuietly()
    {
        var got = new ConcurrentQueue<(IPAddress, string)>();
        int calls = 0;
        // The first call throws. The second datagram checks that the receiver keeps working after
        // a handler exception.
        var udp = new UDP(0, (a, b) => { if (Interlocked.Increment(ref calls) == 1) throw new InvalidOperationException(); got.Enqueue((a, S(b))); });
        var port = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
        using var sender = new UdpClient();
        sender.Send(U("first"), new IPEndPoint(IPAddress.Loopback, port));
        Assert.True(Wait(() => calls == 1));
        sender.Send(U("udp hi"), new IPEndPoint(IPAddress.Loopback, port));
        Assert.True(Wait(() => got.Count == 1));
        Assert.Equal((IPAddress.Loopback, "udp hi"), got.Single());
        udp.Dispose();
        // The pause gives the receive loop time to stop while the test is still running.
        Thread.Sleep(500);
    }

    [Fact]
    public void EmailToALocalSmtpServer()
    {
        var port = FreePort();
        var output = new StringBuilder();
        // The -u flag makes Python's output unbuffered, so lines arrive as they are printed.
        // Without a handler option, aiosmtpd prints each message it receives, ending with an END
        // MESSAGE marker.
        var smtp = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"-u -m aiosmtpd -n -l 127.0.0.1:{port}") { RedirectStandardOutput = true, UseShellExecute = false });
        smtp.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        smtp.BeginOutputReadLine();
        try
        {
            // Polls until the SMTP process accepts connections.
            Assert.True(Wait(() => { try { using var c = new TcpClient(); c.Connect(IPAddress.Loopback, port); return true; } catch (SocketException) { return false; } }));
            var mail = new Email("127.0.0.1", port, "sender@example.com", "pw").Set("Subject T", "Body B");
            Assert.True(mail.Send("rcpt@example.com"));
            Assert.True(Wait(() => { lock (output) return output.ToString().Contains("END MESSAGE"); }));
            // An invalid recipient makes Send return false. The single END MESSAGE marker checked
            // below shows that nothing was delivered for it.
            Assert.False(mail.Send("not an address"));
            Thread.Sleep(300);
            var text = output.ToString();
            foreach (var line in new[] { "From: sender@example.com", "To: rcpt@example.com", "Subject: Subject T", "Content-Transfer-Encoding: base64", "Qm9keSBC" })
                Assert.Contains(line, text);
            Assert.Single(text.Split("END MESSAGE").Skip(1));

            // Replaced attachments let go of their files.
            var file = Path.GetTempFileName();
            mail.SetAttachment(file).SetAttachment(new string[0]);
            using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
            mail.Set("S", "B", false, file).Set("S", "B", false, new string[0]);
            using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
            File.Delete(file);
        }
        finally { smtp.Kill(); smtp.WaitForExit(); }
    }

    [Fact]
    public void PoolReusesAndDisposes()
    {
        int made = 0; object disposed = null;
        var pool = new Pool<object>(() => { made++; return new object(); }, dispose: o => disposed = o);
        var a = pool.Get;
        pool.Return(a);
        // The returned object is handed out again, so the factory has run only once.
        Assert.Same(a, pool.Get);
        Assert.Equal(1, made);
        pool.Return(a);
        // The exception from the action propagates, and the object it was using is passed to
        // dispose instead of going back to the pool.
        Assert.Throws<InvalidOperationException>(() => pool.Do(o => throw new InvalidOperationException()));
        Assert.Same(a, disposed);
        Assert.Equal(42, pool.Do(o => 42));
    }

    /// <summary>
    /// The newline in the value makes the CSV writer quote the field.
    /// </summary>
    public class Row { public string S = "a\nb"; }

    [Fact]
    public void FileHelpers()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var old = Directory.GetCurrentDirectory();
        try
        {
            // Only the last extension is returned, so "c.tar.gz" gives "gz".
            Assert.Equal(("c.txt", "gz", "a/b"), ("a/b/c.txt".PathToName(), "a/b/c.tar.gz".PathToExtension(), "a/b/c.txt".PathToParentDirectory()));
            Assert.Equal((false, true), ("a:b".IsValidFileName(), "ab.txt".IsValidFileName()));
            var p = Path.Combine(dir, "d.txt");
            // The file does not exist yet, so the default is returned and also written, as the
            // next assertion shows.
            Assert.Equal("def", p.FileReadString("def"));
            Assert.Equal("def", File.ReadAllText(p));
            var saved = Path.Combine(dir, "p");
            saved.FileSaveDouble(new Dictionary<string, int> { { "a", 1 } });
            Assert.Equal(1, saved.FileLoadDouble<Dictionary<string, int>>()["a"]);
            var z = new MemoryStream();
            // leaveOpen is true so the MemoryStream can still be read after the zlib stream is
            // disposed, which flushes it.
            using (var zs = new System.IO.Compression.ZLibStream(z, System.IO.Compression.CompressionLevel.Optimal, true)) zs.Write(U("hello zlib"));
            Assert.Equal("hello zlib", S(IO.JavascriptZlibInflate(z.ToArray())));
            var png = Path.Combine(dir, "i.png");
            png.FileWriteImage(new Image<Rgba32>(3, 2));
            var img = png.FileReadImage();
            Assert.Equal((3, 2), (img.Width, img.Height));
            var csv = Path.Combine(dir, "r.csv");
            IO.WriteCsv(csv, new[] { new Row() });
            // A header row, then the value quoted because of its newline. Every row ends with a
            // comma.
            Assert.Equal("S,\n\"a\nb\",\n", File.ReadAllText(csv));
            Directory.SetCurrentDirectory(dir);
            // The relative target is resolved against the current directory, which is set to the
            // temp directory first and restored in finally.
            p.CopyPath("x.txt", true);
            Assert.True(File.Exists(Path.Combine(dir, "x.txt")));
            var json = System.Text.Json.JsonDocument.Parse(IO.ReturnJson(0, "ok")).RootElement;
            // With no data given, the JSON has no data property at all.
            Assert.Equal((0, "ok", false), (json.GetProperty("code").GetInt32(), json.GetProperty("msg").GetString(), json.TryGetProperty("data", out _)));
        }
        finally { Directory.SetCurrentDirectory(old); Directory.Delete(dir, true); }
    }

    [Fact]
    public void LineEquation()
    {
        // Here y = 2x + 1, so y(3) = 7 and x(7) = 3.
        var l = new QuadraticEquation(2, 1);
        Assert.Equal((7f, 3f), (l.y(3), l.x(7)));
        // 2x + 1 = -x + 4 gives x = 1 and y = 3.
        var i = l.Intersection(new QuadraticEquation(-1, 4));
        Assert.Equal((1f, 3f), (i.x, i.y));
        // The perpendicular slope is -1/2, and the line passes through (1,3), so y(1) = 3.
        var p = l.Perpendicular(new zaldarel.Geometry2D.Float.Vector(1, 3));
        Assert.Equal((-0.5f, 3f), (p.a, p.y(1)));
    }
}
