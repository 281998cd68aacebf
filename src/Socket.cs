/*
 * Implements a small encrypted request-and-reply protocol over a caller-supplied ISocket, plus a
 * helper for straight lines in 2D. A Maintainer keeps one socket alive by rebuilding it whenever
 * it goes offline or silent. A Client first fetches the server's RSA public key under a shared
 * default AES, then registers under a temporary negative ID and receives a positive ID; after
 * that, data goes out as an RSA block followed by an AES tail keyed from the ID. The Server
 * answers these messages, keeps per-ID queues and drops idle clients. Defining DEBUG keeps the
 * Debug.WriteLine logging of swallowed exceptions compiled in.
 */
#define DEBUG

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

using static zaldarel.Crypto;

using Vector = zaldarel.Geometry2D.Float.Vector;

using System.Threading.Tasks;

namespace zaldarel
{


    #region Protocol
    /// <summary>
    /// Only holds the nested protocol types and has no state of its own.
    /// </summary>
    public class Socket
    {
        /// <summary>
        /// Owns one ISocket and replaces it from a background loop; every access to the field
        /// happens under lock(this), so callers never see a socket while it is being swapped.
        /// </summary>
        public class Maintainer 
        {
            /// <summary>
            /// Null only after Dispose; the public methods treat null as offline, and the loop
            /// exits when it finds null.
            /// </summary>
            protected ISocket socket=null;
            
            public bool IsOnline()
            {
                lock(this)
                {
                    if(socket==null) return false;
                    return socket.IsOnline();
                }
            }
            
            /// <summary>
            /// Returns false instead of throwing once disposed, which Client treats as a failed
            /// send to retry or buffer.
            /// </summary>
            public bool Write(byte[] msg)
            {
                lock(this)
                {
                    if(socket==null) return false;
                    return socket.Write(msg);
                }
            }
            
            /// <summary>
            /// Each pass of the loop works in three steps. Under the lock, it rebuilds the socket
            /// if it is offline or has been quiet longer than allowNoMessageInMilliseconds. It then
            /// sleeps checkInterval outside the lock. Finally it runs onCheck under the lock with
            /// the current socket.
            /// </summary>
            public Maintainer(Func<ISocket> initTCP, Action<ISocket> onCheck=null,int checkInterval=15000, int allowNoMessageInMilliseconds=30000)
            {
                lock(this)
                {
                    socket = new DefaultSocket();
                }
                
                Task.Run(() =>
                {
                    while(true)
                    {
                        lock(this)
                        {
                            // Dispose sets the field to null, and that is the only way this loop
                            // ends.
                            if(socket == null) return;
                            if(
                                !socket.IsOnline() || socket.NoMessageInMilliseconds() > allowNoMessageInMilliseconds
                            )
                            {
                                // The old socket is released before initTCP runs; if initTCP
                                // throws, the field keeps the released socket and the next pass
                                // checks it again.
                                socket?.Dispose();
                                try
                                {
                                    socket = initTCP();
                                }
                                catch(Exception e)
                                {
                                    Debug.WriteLine(e);
                                }
                            }
                            
                        }
                        
                        // Sleeping outside the lock lets Write, IsOnline and Dispose run between
                        // checks; with the defaults, a socket that passes the 30 s silence limit
                        // is noticed within about 15 s.
                        System.Threading.Thread.Sleep(checkInterval);
                        
                        lock(this)
                        {
                            try
                            {
                                // Runs under the same lock, so the callback sees a socket that
                                // cannot be swapped or disposed meanwhile; its exceptions are
                                // logged and do not stop the loop.
                                onCheck?.Invoke(socket);
                            }
                            catch(Exception e)
                            {
                                Debug.WriteLine(e);
                            }
                        }
                    }
                });
            }
            
            /// <summary>
            /// The lock keeps Write from using the socket while it is released, and the null makes
            /// the loop return on its next locked pass.
            /// </summary>
            public void Dispose()
            {
                lock(this)
                {
                    socket?.Dispose();
                    socket = null;
                }
            }
        }

        /// <summary>
        /// ClientID encodes the handshake state: 0 means no server key yet, negative means a
        /// registration under that temporary ID is outstanding, and positive means registered. The
        /// background loop and Receive advance this state, while Send only writes in the positive
        /// state.
        /// </summary>
        public class Client
        {
            protected long ClientID;
            protected Maintainer Maintainer;
            /// <summary>
            /// FIFO of payloads that could not be written; it is drained from the front and only
            /// once the ID is positive.
            /// </summary>
            public List<IEnumerable<byte>> UnSend = new List<IEnumerable<byte>>();
            protected Func<IEnumerable<byte>> AcceptClientData;
            protected Action<IEnumerable<byte>> OnReceive;
            protected RSAAES Rsaaes;
            protected Random Random;
            protected bool Disposed;
            protected bool MessageBuffer;

            /// <summary>
            /// Time of the last handshake write; 0 forces a retry on the next pass, because now
            /// minus 0 exceeds any timeout.
            /// </summary>
            protected long LastTrySendTimestamp = 0;
            protected long MessageSendIntervalMileseconds;
            protected long MessageTimeoutMileseconds;
            
            protected long NewTimestamp => DateTime.UtcNow.ToTimestampMilliseconds();

            /// <summary>
            /// Masking the sign bit gives 0..long.MaxValue, and the modulo folds long.MaxValue to
            /// 0, so the result lies in 0..long.MaxValue-1; a supplied Random is used instead when
            /// one is given.
            /// </summary>
            private long NextIDValue()
            {
                if(Random != null)
                    return Random.NextLong(0, long.MaxValue);
                var bytes = new byte[8];
                using(var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
                    rng.GetBytes(bytes);
                return (BitConverter.ToInt64(bytes, 0) & long.MaxValue) % long.MaxValue;
            }

            protected void SendRequestClientID()
            {
                // Negating and subtracting one maps 0..long.MaxValue-1 onto -1..-long.MaxValue, so
                // the temporary ID is always negative and never 0; for example, 41 becomes -42.
                // The server reads any negative ID as a registration request.
                long ClientID = -NextIDValue() - 1;
                var written = Maintainer.Write((Rsaaes.Encode(ClientID, AcceptClientData())).ToArray());
                // Set even when the write failed; the loop then retries after the timeout under a
                // fresh temporary ID.
                this.ClientID = ClientID;
                // A written request waits for its reply; one that could not be written goes again.
                LastTrySendTimestamp = written ? NewTimestamp : 0;
            }

            /// <summary>
            /// Data goes out as an RSA block plus an AES tail, as the server decodes it; while no
            /// ID has arrived nothing is sent, so the caller keeps the data.
            /// </summary>
            protected bool SendNoStore(IEnumerable<byte> Data)
            {
                if (ClientID <= 0)
                    return false;
                return Maintainer.Write(Rsaaes.Encode(ClientID, Data).ToArray());
            }

            /// <summary>
            /// Returns whether the data was written now; when buffering is on, a failed payload is
            /// queued and flushed later by the loop or by Receive.
            /// </summary>
            public bool Send(IEnumerable<byte> Data)
            {
                lock(this)
                {
                    var re = SendNoStore(Data);
                    if(!re && MessageBuffer)
                        UnSend.Add(Data);
                    return re;
                }
            }

            /// <summary>
            /// Stops at the first failed write and leaves that item at the front, so the next call
            /// resumes in the same order.
            /// </summary>
            protected void SendBuffer()
            {
                lock(this)
                {
                    while(UnSend.Count != 0)
                    {
                        if(SendNoStore(UnSend[0]))
                            UnSend.RemoveAt(0);
                        else
                            return;
                    }
                }
            }

            /// <summary>
            /// With an RSA key passed in, the loop skips the key request and registers straight
            /// away; DefaultAES has to match the server's, or the key reply cannot be decoded.
            /// </summary>
            public Client
            (
                Maintainer Maintainer,
                Func<IEnumerable<byte>> 
                    AcceptClientData = null,
                Action<IEnumerable<byte>> 
                    OnReceive = null,
                long MessageSendIntervalMileseconds = 100, 
                RSAPublic RSA = null, 
                AES DefaultAES =  null, 
                Random Random = null,
                bool MessageBuffer = true,
                long MessageTimeoutMileseconds = 60000
            )
            {
                this.Maintainer = Maintainer;
                
                // A null supplier becomes an empty payload, because registration always calls it.
                this.AcceptClientData=AcceptClientData ?? (() => new byte[]{});
                
                Rsaaes = new RSAAES(RSA, DefaultAES);
                this.Random = Random;
                
                this.Disposed = false;
                
                this.MessageSendIntervalMileseconds = MessageSendIntervalMileseconds;
                this.MessageTimeoutMileseconds = MessageTimeoutMileseconds;
                
                this.MessageBuffer = MessageBuffer;
                
                this.OnReceive = OnReceive;
                
                ClientID = 0;
                
                // Paced from the last handshake write: with a 100 ms interval and a write 40 ms
                // ago, t is 40 and the loop sleeps 60 ms. Handshake steps repeat only after
                // MessageTimeoutMileseconds without a reply, while buffer flushing runs on every
                // due pass.
                Task.Run(() =>
                {
                    while(!Disposed)
                    {
                        var t = NewTimestamp - LastTrySendTimestamp;
                        if(t >= MessageSendIntervalMileseconds)
                        {
                            lock (this)
                            {
                                // ask b's public key
                                if(Rsaaes.RSA == null)
                                {
                                    // Sends the ID-0 message from Encode(); the server answers
                                    // with its public key under the default AES, and Receive
                                    // handles that reply.
                                    if(NewTimestamp - LastTrySendTimestamp > MessageTimeoutMileseconds)
                                        LastTrySendTimestamp = Maintainer.Write((Rsaaes.Encode()).ToArray()) ? NewTimestamp : 0;
                                }
                                // ask for id
                                else if(ClientID <= 0)
                                {
                                    // Also covers an unanswered request: after the timeout, a new
                                    // temporary ID replaces the old one.
                                    if(NewTimestamp - LastTrySendTimestamp > MessageTimeoutMileseconds)
                                        SendRequestClientID();
                                }
                                // send buffer
                                else 
                                    SendBuffer();
                            }
                            
                            System.Threading.Thread.Sleep((int)MessageSendIntervalMileseconds);
                        }
                        else System.Threading.Thread.Sleep((int)(MessageSendIntervalMileseconds-t));
                    }
                });
            }
            
            
            /// <summary>
            /// The kind of reply is chosen only by the current ClientID state, not by the message
            /// content. In state 0, any message is parsed as the server's public key. Otherwise,
            /// the message is decrypted with the AES built from the current ID's bytes, the same
            /// key the server uses for that ID. Decode failures are logged and leave ClientID
            /// unchanged.
            /// </summary>
            public void Receive(IEnumerable<byte> Ciphertext)
            {
                try
                {
                    lock(this)
                    {
                        // b's public key
                        if(ClientID == 0)
                        {
                            // RSA has to be set first, because SendRequestClientID encrypts with
                            // it.
                            Rsaaes.RSA = new RSAPublic(Rsaaes.DefaultAES.Decode(Ciphertext));
                            SendRequestClientID();
                        }
                        // ClientID
                        else
                        {
                            var key = ClientID.ToByte();
                            var aes = new AESDynamic(key, key);
                            
                            var Plaintext = aes.Decode(Ciphertext);
                            // set a's id
                            if (ClientID < 0)
                            {
                                // The first 8 decoded bytes become the permanent positive ID, and
                                // queued data is flushed at once rather than on the next loop
                                // pass.
                                ClientID = Binary.FromByte<long>(Plaintext.Sub(0, 8));
                                SendBuffer();
                            }
                            // other message
                            else
                            {
                                // Flushing after every reply means queued data also goes out on
                                // incoming traffic, not only on the timer.
                                OnReceive?.Invoke(Plaintext);
                                SendBuffer();
                            }
                        }
                    }
                }
                catch(Exception e)
                {
                    Debug.WriteLine("" + e);
                }
            }

            /// <summary>
            /// The loop stops by flag only, so a pass already running may still write once;
            /// disposing the Maintainer also ends its reconnect loop for any other user of it.
            /// </summary>
            public void Dispose()
            {
                Disposed=true;
                Maintainer?.Dispose();
                AcceptClientData = null;
                OnReceive = null;
            }
            

            /// <summary>
            /// Client-side codec holding the server's public key once it is known, and the shared
            /// default AES used before that.
            /// </summary>
            public class RSAAES
            {
                public RSAPublic RSA;
                public AES DefaultAES;
                public RSAAES(RSAPublic RSA=null, AES DefaultAES=null)
                {
                    this.RSA = RSA;
                    // The default AES is built from a fixed string, so both sides can share it
                    // without any exchange; the server's RSAAES uses the same construction.
                    this.DefaultAES = DefaultAES ?? new AESDynamic("zaldarel", default);
                }
                
                /// <summary>
                /// With ID 0, the output is a default-AES encoding of a zero long, which is the key
                /// request. Otherwise it is one RSA block holding the ID's 8 bytes plus as much
                /// payload as fits, and for longer payloads the remainder follows under the AES
                /// keyed from the ID. The server tells these forms apart by length alone.
                /// </summary>
                public IEnumerable<byte> Encode(long ClientID=0, IEnumerable<byte> Plaintext = null)
                {
                    if(ClientID == 0)
                        return DefaultAES.Encode<long>(0);

                    var key = ClientID.ToByte();
                    var aes = new AESDynamic(key, key);
                    // Eight bytes of the RSA plaintext are taken by the ID: a 100-byte block
                    // leaves 92 for data, so a 150-byte payload sends 92 bytes under RSA and 58
                    // under AES.
                    var size4rsa = RSA.PlaintextByteSize - 8;

                    // non-data
                    if(Plaintext==null)
                    {
                        return RSA.Encode(key);
                    }
                    // long data, RSA+AES
                    else if(Plaintext.Count()>size4rsa)
                    {
                        return RSA.Encode(key.Combine(Plaintext.Sub(0, size4rsa))).Combine(aes.Encode(Plaintext.Sub(size4rsa)));
                    }
                    // small data, only RSA
                    else
                    {
                        return RSA.Encode(key.Combine(Plaintext));
                    }
                }
            
                /// <summary>
                /// Mirrors the server's replies: ID 0 selects the default AES and any other ID the
                /// AES keyed from its bytes; a failure returns null instead of throwing.
                /// </summary>
                public IEnumerable<byte> Decode(long ClientID, IEnumerable<byte> Ciphertext)
                {
                    try
                    {
                        if(ClientID == 0)
                            return DefaultAES.Decode(Ciphertext);

                        var key = ClientID.ToByte();
                        var aes = new AESDynamic(key, key);
                        
                        return aes.Decode(Ciphertext);
                    }
                    catch(Exception e)
                    {
                        Debug.WriteLine("" + e);
                        return null;
                    }
                }
            }
        }

        /// <summary>
        /// Keeps a map from positive IDs to per-client state, guarded by lock(this). Each Receive
        /// call brings the socket the message arrived on, and that socket becomes the client's
        /// reply channel, so replies go to the most recent connection for that ID.
        /// </summary>
        public class Server
        {
            public RSAAES Rsaaes;
            protected Func<IEnumerable<byte>,long, bool> OnOpen;
            protected Action<IEnumerable<byte>,long> OnReceive;
            protected Action<long> OnClose;

            protected Random Random;
            
            protected bool Disposed;
            
            protected long AESPlainPackSize;

            protected Dictionary<long,Client> Clients;

            protected bool MessageBuffer;
            
            public static long NewTimestamp => DateTime.UtcNow.ToTimestampMilliseconds();

            public
            Server
            (
                Func<IEnumerable<byte>,long, bool> OnOpen = null, 
                Action<IEnumerable<byte>,long> OnReceive = null, 
                Action<long> OnClose = null, 
                RSA RSA = null, AES DefaultAES = null, 
                Random Random = null,
                int ClientTimeoutMilesecond = 600000,
                int TimeoutCheckIntervalMilesecond = 30000,
                bool MessageBuffer = true
            )
            {
                // Without an RSA argument, each server creates its own 1024-bit key pair, which
                // clients fetch with the key request.
                Rsaaes = new RSAAES(RSA, DefaultAES);

                // The default accepts every registration.
                this.OnOpen=OnOpen ?? ((_,__) => true);
                this.OnReceive = OnReceive;
                this.OnClose = OnClose;
                
                this.Random = Random;
                
                Clients = new Dictionary<long,Client>();
                
                this.MessageBuffer = MessageBuffer;
                
                Disposed = false;
                
                // Every TimeoutCheckIntervalMilesecond, removes clients whose last message is
                // older than ClientTimeoutMilesecond and calls OnClose under the lock. For
                // example, with 600000 ms at time 1,000,000 the cutoff is 400,000, so a client
                // last seen at 350,000 is closed.
                Task.Run(() =>
                {
                    while(!Disposed)
                    {
                        lock(this)
                        {
                            var t = NewTimestamp - ClientTimeoutMilesecond;
                            // ToArray takes a copy of the entries, so removing from the dictionary
                            // inside the loop is allowed.
                            foreach (var keyValue in Clients.ToArray())
                                if (keyValue.Value.Timestamp < t)
                                {
                                    Clients.Remove(keyValue.Key);
                                    this.OnClose?.Invoke(keyValue.Key);
                                }
                        }
                        System.Threading.Thread.Sleep(TimeoutCheckIntervalMilesecond);
                    }
                });
            }

            /// <summary>
            /// Same range as on the client, 0..long.MaxValue-1, which the +1 in Receive turns into
            /// 1..long.MaxValue.
            /// </summary>
            private long NextIDValue()
            {
                if(Random != null)
                    return Random.NextLong(0, long.MaxValue);
                var bytes = new byte[8];
                using(var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
                    rng.GetBytes(bytes);
                return (BitConverter.ToInt64(bytes, 0) & long.MaxValue) % long.MaxValue;
            }

            /// <summary>
            /// The caller has to make sure the ID is in Clients, or the indexer throws. A null
            /// socket means the client is reserved but not yet accepted by OnOpen, and that counts
            /// as a failed write.
            /// </summary>
            protected bool SendNoStore(long ClientID, IEnumerable<byte> Data)
            {
                if(Clients[ClientID].Socket != null)
                {
                    var key = ClientID.ToByte();
                    var aes = new AESDynamic(key, key);
                    if(Clients[ClientID].Socket.Write(aes.Encode(Data).ToArray()))
                        return true;
                }
                
                return false;
            }

            /// <summary>
            /// Drains the queue first and writes Data directly only if the queue emptied, so data
            /// leaves in the order it was given; an unknown ID returns false and queues nothing.
            /// </summary>
            public bool Send(long ClientID, IEnumerable<byte> Data)
            {
                lock(this)
                {
                    if(!SendBuffer(ClientID))
                    {
                        // Queued behind what is still waiting, so nothing is lost.
                        if(MessageBuffer && Clients.ContainsKey(ClientID))
                            Clients[ClientID].UnSend.Add(Data);
                        return false;
                    }

                    var re = SendNoStore(ClientID, Data);
                    if(!re && MessageBuffer)
                        Clients[ClientID].UnSend.Add(Data);
                    return re;
                }
            }

            /// <summary>
            /// True means the client exists and nothing is left queued; false means either an
            /// unknown ID or the first write that failed.
            /// </summary>
            protected bool SendBuffer(long ClientID)
            {
                lock(this)
                {
                    if(!Clients.ContainsKey(ClientID))
                        return false;
                    
                    while(Clients[ClientID].UnSend.Count != 0)
                    {
                        if(SendNoStore(ClientID, Clients[ClientID].UnSend[0]))
                            Clients[ClientID].UnSend.RemoveAt(0);
                        else
                            return false;
                    }
                    
                    return true;
                }
            }

            /// <summary>
            /// Dispatches on the decoded ID: 0 is a key request, negative is a registration
            /// carrying OnOpen data, and positive is a data message. Replies go back on the
            /// arriving socket, encrypted with the AES that Decode chose, so the sender can decrypt
            /// with the key it used.
            /// </summary>
            public void Receive(IEnumerable<byte> Ciphertext, ISocket Socket)
            {
                try
                {
                    (var ClientID, var Plaintext, var aes) = Rsaaes.Decode(Ciphertext);
                    
                    // ask for public RSAkey
                    if(ClientID == 0)
                    {
                        // Answered under the default AES, because the client has no RSA key yet.
                        Socket.Write(aes.Encode(Rsaaes.RSA.PublicKeyBinary).ToArray());
                        return;
                    }
                        
                    // set up new client ID
                    if(ClientID < 0)
                    {
                        long NewID;
                        lock(this)
                        {
                            // Retries until the ID is unused, since a duplicate would make Add
                            // throw.
                            do
                            {
                                NewID = NextIDValue() + 1;
                            }
                            while(Clients.ContainsKey(NewID));

                            // Added before OnOpen with a null socket, so the ID is reserved and
                            // any Send for it made meanwhile is queued.
                            Clients.Add(NewID, new Client(null, NewTimestamp));
                        }
                        
                        // Runs outside the lock, so other messages and the timeout sweep are not
                        // held up while it works.
                        if(!OnOpen(Plaintext, NewID))
                        {
                            lock(this)
                            {
                                Clients.Remove(NewID);
                            }
                            return;
                        }

                        lock(this)
                        {
                            Clients[NewID].Socket = Socket;
                        }
                        
                        // The new ID goes out under the key from the temporary negative ID, the
                        // only key the client can decode with at this point. Queued data is
                        // flushed only after this, because it is encrypted under the new ID.
                        Socket.Write(aes.Encode(NewID.ToByte()).ToArray());
                            
                        SendBuffer(NewID);
                    }
                    // get client
                    else
                    {
                        lock(this)
                        {
                            // unrecognized client id
                            if(!Clients.ContainsKey(ClientID))
                            {
                                // Answers an unknown positive ID with a zero ID under that ID's
                                // key.
                                Socket.Write(aes.Encode(((long)0).ToByte()).ToArray());
                                return;
                            }

                            // Adopting the incoming socket lets a reconnecting client keep its ID;
                            // refreshing the timestamp keeps it out of the timeout sweep.
                            Clients[ClientID].Socket = Socket;
                            Clients[ClientID].Timestamp = NewTimestamp;
                        }
                        
                        // Called outside the lock, like OnOpen.
                        OnReceive?.Invoke(Plaintext, ClientID);
                        
                        SendBuffer(ClientID);
                    }
                }
                catch(Exception e)
                {
                    Debug.WriteLine("" + e);
                }
            }

            /// <summary>
            /// Only stops the timeout loop and drops the callbacks; the client map and its sockets
            /// are left as they are.
            /// </summary>
            public void Dispose()
            {
                Disposed = true;
                OnOpen = null;
                OnReceive = null;
                OnClose = null;
            }
            
            
            public class RSAAES
            {
                public RSA RSA;
                protected AES DefaultAES;

                public RSAAES(RSA RSA=null, AES DefaultAES=null)
                {
                    this.RSA = RSA ?? new RSA(1024, null);
                    this.DefaultAES = DefaultAES ?? new AESDynamic("zaldarel", default);
                }

                /// <summary>
                /// The input is split by length against one RSA ciphertext block: shorter means a
                /// default-AES key request, exactly one block means RSA only, and longer means an
                /// RSA head plus an AES tail. The first 8 head bytes are the ID and also the AES
                /// key material, and the rest of the head is joined with the decoded tail. On
                /// failure it returns the default tuple: ID 0, null plaintext and null AES.
                /// </summary>
                public (long ClientID, IEnumerable<byte> plaintext, AES AES) Decode(IEnumerable<byte> Ciphertext)
                {
                    try
                    {
                        var count = RSA.CiphertextByteSize;
                        IEnumerable<byte> head,tail=null;
                        if(Ciphertext.Count() < count)
                            head = DefaultAES.Decode(Ciphertext);
                        else if(Ciphertext.Count() == count)
                            head = RSA.Decode(Ciphertext);
                        else 
                        {
                            head = RSA.Decode(Ciphertext.Sub(0,count));
                            tail = Ciphertext.Sub(count);
                        }
                        

                        var key = head.Sub(0,8);

                        var ClientID = Binary.FromByte<long>(key);

                        AES aes;
                        // ID 0 keeps the default AES, so a client with no ID can read the key
                        // reply.
                        if(ClientID == 0)
                            aes = DefaultAES; 
                        else
                            aes = new AESDynamic(key, key);
                        

                        return (ClientID, head.Sub(8).Combine(aes.Decode(tail)).ToArray(), aes);
                    }
                    catch(Exception e)
                    {
                        Debug.WriteLine("" + e);
                    }
                    return default;
                }
            }

            /// <summary>
            /// Per-ID server state: the socket to reply on, the time of the last message for the
            /// timeout sweep, and the queue of unsent data.
            /// </summary>
            public class Client
            {
                public long Timestamp;
                public ISocket Socket;
                public List<IEnumerable<byte>> UnSend = new List<IEnumerable<byte>>();

                public Client(ISocket Socket, long Timestamp)
                {
                    this.Socket = Socket;
                    this.Timestamp = Timestamp;
                }
            }
        }
    }
    #endregion Protocol
    
    
    #region Numerics
    
    /// <summary>
    /// Represents the straight line y = a·x + b, where a is the slope and b the intercept.
    /// </summary>
    public class QuadraticEquation
    {
        public float a;
        public float b;
        
        public QuadraticEquation(float a, float b)
        {
            this.a = a;
            this.b = b;
        }
        /// <summary>
        /// Line of slope a through p, so b = p.y − a·p.x; for example, a = 2 through (1, 5) gives b
        /// = 3.
        /// </summary>
        public QuadraticEquation(float a, Vector p)
        {
            this.a = a;
            this.b = p.y - p.x * a;
        }
        
        public float y(float x) => a * x + b;
        /// <summary>
        /// A zero slope makes this a float division by zero, which gives infinity or NaN rather
        /// than an exception.
        /// </summary>
        public float x(float y) => (y - b) / a;
        
        /// <summary>
        /// Slopes of perpendicular lines multiply to −1, so slope 2 gives −0.5 through the given
        /// point.
        /// </summary>
        public QuadraticEquation Perpendicular(Vector Intersection) => new QuadraticEquation(-1 / a, Intersection);
        /// <summary>
        /// Solves a·x + b = B.a·x + B.b. For example, y = 2x + 3 and y = −x + 6 give x = 3 / 3 = 1
        /// and y = 5. Parallel lines divide by zero and give infinity or NaN.
        /// </summary>
        public Vector Intersection(QuadraticEquation B)
        {
            var x = (B.b - b) / (a - B.a);
            return new Vector(x, y(x)); 
        }

        public override string ToString() => "y = " + a + "x + " + b;
    }
    #endregion Numerics
    
}
