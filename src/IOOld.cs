/*
 * Implements a request and reply exchange over an unreliable transport, in which each side keeps
 * its messages in SQL tables so that lost packets can be resent and repeated requests can be
 * answered from stored replies. The first packets of a session are shorter than the server's RSA
 * ciphertext size, so they are decrypted with a shared default AES and used to fetch the public
 * key. Later packets begin with an RSA block that carries the client ID, a message ID and the
 * start of the payload, followed by AES ciphertext keyed from the client ID bytes. Servers assign
 * random client IDs, store each request under its message ID and its reply under the negated ID,
 * and run background loops that expire old rows until Dispose sets a flag. Clients ask for the
 * key, then for a client ID, and then resend stored messages on a timer until a reply with the
 * matching negated ID arrives.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace zaldarel
{
    /// <summary>
    /// Holds two server and client pairs as nested classes; the Server and Client pair share one
    /// protocol, while BreakPointServer also splits replies into numbered packs.
    /// </summary>
    public class IOOld
    {
        /// <summary>
        /// 断点下载, 服务端
        /// </summary>
        public class BreakPointServer
        {
            /// <summary>
            /// Splits each incoming ciphertext into a client message and the AES instance that
            /// Receive must use to encrypt its answer.
            /// </summary>
            public RSAAES Rsaaes;
            /// <summary>
            /// 能随意修改Receive方法里的data的值以操纵返回的数据。
            /// </summary>
            protected Func<IEnumerable<byte>, IEnumerable<byte>> OnReceive;
            /// <summary>
            /// Total wire size of one pack; it only feeds the calculation of AESPlainPackSize
            /// below.
            /// </summary>
            protected long CipherPackSize;
            /// <summary>
            /// AES规定的、CipherPackSize最接近的、最大的Plaintext的Size
            /// </summary>
            protected long AESPlainPackSize;
            /// <summary>
            /// Rows are keyed by (ClientID, MessageID, PackID). A row with MessageID 0 and PackID 0
            /// marks a known client and holds its last activity time; positive MessageIDs hold
            /// request packs and negative ones hold reply packs.
            /// </summary>
            protected SQL.Table<Message> SQLMessage;
            protected Random Random;
            /// <summary>
            /// Read by the background expiry loop; set only by Dispose.
            /// </summary>
            protected bool Disposed;

            /// <summary>
            /// Creates the tables and starts the expiry loop at once, so the instance begins using
            /// the database as soon as it is constructed.
            /// </summary>
            public BreakPointServer(Crypto.RSA RSA = null, Crypto.AES DefaultAES = null, Func<IEnumerable<byte>, IEnumerable<byte>> OnReceive = null, long CipherPackSize = 1024, SQLite Sql = null, Random Random = null, long TimeoutMilesecond = 600000, int TimeoutCheckIntervalMilesecond = 60000)
            {
                Rsaaes = new RSAAES(RSA, DefaultAES);
                this.OnReceive = OnReceive;
                // Without a supplied database all state lives in memory and lasts only as long as
                // the process.
                SQLMessage = (Sql ?? new SQLiteInMemory()).GetTable<Message>();
                this.Random = Random ?? new Random();
                this.CipherPackSize = CipherPackSize;
                // Rounds the pack size down to a whole number of AES blocks; with a block size of
                // 16, a CipherPackSize of 1000 becomes 992.
                AESPlainPackSize = CipherPackSize - CipherPackSize % Crypto.AES.BlockSize;
                // Takes 8 more bytes off the payload budget of each pack, so the example above
                // leaves 984 bytes of result per pack.
                AESPlainPackSize -= 8;
                Disposed = false;
                // Expiry loop: every interval it finds messages whose newest pack is older than
                // TimeoutMilesecond and deletes all of their packs.
                System.Threading.Tasks.Task.Run(() =>
                {
                    while (!Disposed)
                    {
                        // Reads only the key columns and the timestamp, so the data of every pack
                        // is not loaded on each pass.
                        var messages = SQLMessage.Select.Execute("ClientID", "MessageID", "Timestamp");
                        // Keeps the newest timestamp for each (client, message) pair, so a message
                        // stays as long as any one of its packs was touched recently.
                        var DictionaryClientMessage = new Dictionary<(long ClientID, long MessageID), long>();
                        foreach (var message in messages)
                        {
                            if (!DictionaryClientMessage.ContainsKey((message.ClientID, message.MessageID)))
                                DictionaryClientMessage.Add((message.ClientID, message.MessageID), message.Timestamp);
                            else
                       if (DictionaryClientMessage[(message.ClientID, message.MessageID)] < message.Timestamp)
                                DictionaryClientMessage[(message.ClientID, message.MessageID)] = message.Timestamp;
                        }
                        // Anything last touched before this point is stale; with the default
                        // 600000 ms, a pack untouched for ten minutes qualifies.
                        var baseline = DateTime.UtcNow.ToTimestampMilliseconds() - TimeoutMilesecond;
                        foreach (var i in DictionaryClientMessage)
                        {
                            // Client marker rows have MessageID 0, so an idle client is forgotten
                            // here in the same way as a stale message.
                            if (i.Value < baseline)
                                SQLMessage.Delete.Where(SQL.Param(nameof(Message.ClientID)).Equal(i.Key.ClientID).And.Param(nameof(Message.MessageID)).Equal(i.Key.MessageID)).Execute();
                        }
                        // Disposed is checked only after waking, so one more pass can run after
                        // Dispose.
                        System.Threading.Thread.Sleep(TimeoutCheckIntervalMilesecond);
                    }
                });
            }
            /// <summary>
            /// Refreshes the timestamp on the client's marker row so the expiry loop keeps the
            /// client; errors are swallowed so that a failed refresh never cancels a reply.
            /// </summary>
            protected void UpdateClientID(long ClientID)
            {
                try
                {
                    SQLMessage.Update(new Message(ClientID, 0, 0, null, DateTime.UtcNow.ToTimestampMilliseconds())).Execute();
                }
                catch (Exception)
                {
                }
            }
            /// <summary>
            /// Splits the handler result into packs of AESPlainPackSize bytes, stores each pack
            /// under the negated MessageID, and returns the first pack for immediate sending.
            /// </summary>
            protected IEnumerable<byte> ProcessResult(long ClientID, long MessageID, IEnumerable<byte> Result)
            {
                // Reply rows and reply headers use the negated request ID, which lets a later
                // query with that negative ID find them.
                var id = Binary.ToByte(-MessageID);
                // Ceiling division: a 2500-byte result with 984-byte packs gives 2 full packs plus
                // 1 partial pack, so 3 packs.
                var lenPack = Result.Count() / AESPlainPackSize + (Result.Count() % AESPlainPackSize == 0 ? 0 : 1);
                // An empty result still produces one pack that carries only the header, so the
                // client always receives an answer.
                if (lenPack == 0) lenPack = 1;
                IEnumerable<byte> RetData = null;
                // The lock keeps other Receive calls from seeing a reply whose packs are only
                // partly stored.
                lock (this)
                {
                    for (var i = 0L; i < lenPack; i++)
                    {
                        // Pack 0 carries the negated pack count and later packs carry their index,
                        // so 3 packs get the headers -3, 1 and 2.
                        var num = Binary.ToByte(i == 0 ? -lenPack : i);
                        // Each pack is the message ID, then the pack number, then its slice of the
                        // result.
                        var b = id.Combine(num).Combine(Result.Sub((int)(i * AESPlainPackSize), (int)((i + 1) * AESPlainPackSize)));
                        // Pack 0 is returned because it tells the client how many packs to request
                        // afterwards.
                        if (i == 0) RetData = b;
                        SQLMessage.Insert(new Message(ClientID, -MessageID, i, b, DateTime.UtcNow.ToTimestampMilliseconds())).Execute();
                    }
                    // With the reply stored, the request record matched for this client and
                    // message is deleted.
                    SQLMessage.Delete.Where(SQL.Equal(new Message(ClientID, MessageID, 0, null, 0))).Execute();
                    // Marks the client as active after it has been answered.
                    UpdateClientID(ClientID);
                }
                return RetData;
            }

            /// <summary>
            /// 仅支持至少发送一次。 所有操作幂等
            /// </summary>
            /// <param name="Ciphertext"></param>
            /// <returns></returns>
            public IEnumerable<byte> Receive(IEnumerable<byte> Ciphertext)
            {
                // Any exception on any path turns into a null reply, so the caller sends nothing
                // back.
                try
                {
                    (var clientMessage, var aes) = Rsaaes.Decode(Ciphertext);
                    // Decode gives ClientID 0 only for packets shorter than an RSA block, which
                    // are decrypted with the default AES, so the public key is returned under that
                    // same AES.
                    if (clientMessage.ClientID == 0)
                    {
                        //请求公钥
                        return aes.Encode(Rsaaes.RSA.PublicKeyBinary);
                    }
                    else if (clientMessage.ClientID < 0)
                    {
                        //请求ClientID
                        long id;
                        // The lock makes the uniqueness check and the insert of a new ID a single
                        // step with respect to other Receive calls.
                        lock (this)
                        {
                            // Draws IDs until one has no marker row.
                            do { id = IO.BreakPointClient.NewRandomID();
                            } while (SQLMessage.Select.Where(SQL.Equal(new Message(id, 0, 0, null, 0))).ExecuteCount() != 0);
                            // The marker row makes the new ID known to the branch below and to the
                            // expiry loop.
                            SQLMessage.Insert(new Message(id, 0, 0, null, DateTime.UtcNow.ToTimestampMilliseconds())).Execute();
                        }
                        // Reverses the byte order that BitConverter produces before encrypting the
                        // new ID.
                        return aes.Encode(BitConverter.GetBytes(id).Reverse());
                    }
                    else if (SQLMessage.Select.Where(SQL.Equal<Message>(new Message(clientMessage.ClientID, 0, 0, null, 0))).ExecuteCount() != 0)
                    {
                        //来自已知clientID的请求
                        if (clientMessage.MessageID > 0)
                        {
                            //发起的新请求

                            IEnumerable<Message> ClientMessages = null;
                            // All pack bookkeeping for one request happens under the lock, so
                            // packs that arrive at the same time are counted consistently.
                            lock (this)
                            {
                                // The reply already exists, so a resent request gets pack 0 of the
                                // stored reply and the handler is not run again.
                                if (SQLMessage.Select.Where(SQL.Equal<Message>(new Message(clientMessage.ClientID, -clientMessage.MessageID, 0, null, 0))).ExecuteCount() != 0)
                                {
                                    //回调已完成

                                    return aes.Encode(SQLMessage.Select.Where(
                                        SQL.Equal<Message>(new Message(clientMessage.ClientID, -clientMessage.MessageID, 0, null, 0))
                                        .And.Param(nameof(Message.PackID)).Equal(0)
                                        ).Execute().ElementAt(0).Data);
                                }
                                // Counts how many packs of this request are stored and adds one,
                                // giving the position of the incoming pack.
                                var newPack = SQLMessage.Select.Where(SQL.Equal(new Message(clientMessage.ClientID, clientMessage.MessageID, 0, null, 0))).ExecuteCount() + 1;
                                // No pack of this request has been stored yet.
                                if (newPack == 1)
                                {
                                    // A first pack with a non-negative PackID is stored and
                                    // acknowledged with its message and pack IDs, and the sender
                                    // waits for the remaining packs.
                                    if (clientMessage.PackID > -1)
                                    {
                                        SQLMessage.Insert(clientMessage).Execute();
                                        UpdateClientID(clientMessage.ClientID);
                                        return aes.Encode(Binary.ToByte(clientMessage.MessageID).Combine(Binary.ToByte(clientMessage.PackID)));
                                    }
                                    else if (clientMessage.PackID == -1)
                                    {
                                        // A PackID of -1 on the first pack means the request has
                                        // one pack, so it is recorded with empty data and handed
                                        // straight to the handler.
                                        SQLMessage.Insert(new Message(clientMessage.ClientID, clientMessage.MessageID, clientMessage.PackID, new byte[0], clientMessage.Timestamp)).Execute();
                                        ClientMessages = new Message[] { clientMessage };
                                    }
                                }
                                else if (clientMessage.PackID > 0)
                                {
                                    // Looks up the count record, the pack whose negative PackID
                                    // holds the negated total.
                                    var countRecord = SQLMessage.Select.Where(
                        SQL.Equal(new Message(clientMessage.ClientID, clientMessage.MessageID, 0, null, 0))
                        .And.Param(nameof(Message.PackID)).LessThan(0)
                        ).Execute();
                                    // Goes on only when exactly one count record exists and the
                                    // pack index lies below the total; for a total of 3, only
                                    // indexes 1 and 2 pass.
                                    if (countRecord.Count() == 1 && clientMessage.PackID < -countRecord.ElementAt(0).PackID)
                                    {
                                        // More packs are still missing, so this pack is only
                                        // stored and acknowledged.
                                        if (newPack < -countRecord.ElementAt(0).PackID)
                                        {
                                            SQLMessage.Insert(clientMessage).Execute();
                                            UpdateClientID(clientMessage.ClientID);
                                            return aes.Encode(Binary.ToByte(clientMessage.MessageID).Combine(Binary.ToByte(clientMessage.PackID)));
                                        }
                                        else if (newPack == -countRecord.ElementAt(0).PackID)
                                        {
                                            // The last missing pack has arrived, so all packs are
                                            // read back ordered by PackID; with a total of 3 the
                                            // order is -3, 1, 2, which puts the packs in send
                                            // order.
                                            SQLMessage.Insert(clientMessage).Execute();
                                            ClientMessages = SQLMessage.Select.Where(SQL.Equal<Message>(new Message(clientMessage.ClientID, clientMessage.MessageID, 0, null, 0)))
                                                .OrderBy(nameof(Message.PackID)).Asc.Execute();
                                        }
                                    }
                                }
                            }

                            // Set only when the request is complete, and the handler runs outside
                            // the lock.
                            if (ClientMessages != null)
                            {
                                // Joins the pack data in the order read above to rebuild the full
                                // request.
                                var data = new byte[0] as IEnumerable<byte>;
                                foreach (var i in ClientMessages)
                                    data = data.Combine(i.Data);
                                // OnReceive may change the data; what it returns is stored in
                                // packs and its first pack is sent back.
                                return aes.Encode(ProcessResult(clientMessage.ClientID, clientMessage.MessageID, OnReceive(data)));
                            }
                        }
                        else if (clientMessage.MessageID < 0)
                        {
                            //继续http请求
                            var messages = SQLMessage.Select.WhereEqual(new Message(clientMessage.ClientID, clientMessage.MessageID, clientMessage.PackID, null, 0))
                                .Execute();
                            // A stored reply pack exists for this negative ID and pack number.
                            if (messages.Count() > 0)
                            {
                                // Touching the pack keeps the reply from expiring while the client
                                // is still collecting it.
                                SQLMessage.Update().Set(nameof(Message.Timestamp), DateTime.UtcNow.ToTimestampMilliseconds()).Where(SQL.Equal(new Message(clientMessage.ClientID, clientMessage.MessageID, clientMessage.PackID, null, 0))).Execute();
                                UpdateClientID(clientMessage.ClientID);
                                return aes.Encode(messages.ElementAt(0).Data);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
                // Reached for unknown clients, requests still waiting for packs, packs outside the
                // expected range, and failures.
                return null;
            }

            /// <summary>
            /// Only stops the expiry loop, and only once its current sleep ends.
            /// </summary>
            public void Dispose()
            {
                Disposed = true;
            }

            /// <summary>
            /// Holds the private key and the default AES that together decide how an incoming
            /// packet is decrypted.
            /// </summary>
            public class RSAAES
            {
                public Crypto.RSA RSA;
                protected Crypto.AES DefaultAES;
                public RSAAES(Crypto.RSA RSA = null, Crypto.AES DefaultAES = null)
                {
                    this.RSA = RSA ?? new Crypto.RSA();
                    // Default AES built from a fixed passphrase; it covers packets sent before a
                    // client has any key of its own.
                    this.DefaultAES = DefaultAES ?? new Crypto.AESDynamic("zaldarel");
                }
                public (Message clientMessage, Crypto.AES aes) Decode(IEnumerable<byte> Ciphertext)
                {
                    try
                    {
                        var ciphertextLength = RSA.CiphertextByteSize;
                        // A packet shorter than one RSA block cannot hold the RSA header, so all
                        // of it is decrypted with the default AES and treated as ClientID 0.
                        if (Ciphertext.Count() < ciphertextLength) return (new Message(0, 0, 0, DefaultAES.Decode(Ciphertext), DateTime.UtcNow.ToTimestampMilliseconds()), DefaultAES);
                        IEnumerable<byte> rsaBlock = null;
                        // Uses the whole packet when it is exactly one RSA block, and otherwise
                        // only its first block.
                        if (Ciphertext.Count() == ciphertextLength) rsaBlock = Ciphertext;
                        else rsaBlock = Ciphertext.Sub(0, ciphertextLength);
                        var txt = RSA.Decode(rsaBlock);
                        // The first 8 bytes of the RSA plaintext are both the client ID and the
                        // key material for that client's AES.
                        var clientIDBytes = txt.Sub(0, 8);
                        var aes = new Crypto.AESDynamic(clientIDBytes, clientIDBytes);
                        // RSA plaintext layout: client ID, message ID and pack ID take the first
                        // 24 bytes; the remaining bytes, followed by the AES-decrypted tail, form
                        // the data.
                        return (new Message(Binary.FromByte<long>(clientIDBytes), Binary.FromByte<long>(txt.Sub(8, 16)), Binary.FromByte<long>(txt.Sub(16, 24)), txt.Sub(24, -1).Combine(aes.Decode(Ciphertext.Sub(ciphertextLength, -1))), DateTime.UtcNow.ToTimestampMilliseconds()), aes);
                    }
                    catch (Exception)
                    {
                        // A default tuple makes clientMessage null, and the following use of it in
                        // Receive throws into Receive's catch, which answers null.
                        return default;
                    }
                }
            }

            /// <summary>
            /// One stored pack; the three key columns together identify it, and the sign of
            /// MessageID separates requests from replies.
            /// </summary>
            public class Message
            {
                [SQL.PrimaryKey]
                public long ClientID { get; set; } = 0;
                [SQL.PrimaryKey]
                public long MessageID { get; set; } = 0;
                [SQL.PrimaryKey]
                public long PackID { get; set; } = 0;
                /// <summary>
                /// null == not found
                /// </summary>
                public IEnumerable<byte> Data { get; set; } = null;
                /// <summary>
                /// Last activity time in UTC milliseconds, which the expiry loop compares with its
                /// cutoff.
                /// </summary>
                public long Timestamp { get; set; } = 0;
                public Message(long ClientID, long MessageID, long PackID, IEnumerable<byte> Data, long Timestamp)
                {
                    this.ClientID = ClientID;
                    this.MessageID = MessageID;
                    this.PackID = PackID;
                    this.Data = Data;
                    this.Timestamp = Timestamp;
                }
            }
        }

        public class BreakPointClient
        {
            /// <summary>
            /// Null until a public key is known; TrySendStoredPacks then asks for one.
            /// </summary>
            public Crypto.RSAPublic RSA;
            protected Crypto.AES DefaultAES;
            protected Action<IEnumerable<byte>> OnSend;
            protected Action<IEnumerable<byte>> OnReceive;
            protected long CipherPackSize;
            /// <summary>
            /// AES规定的、CipherPackSize最接近的、最大的Plaintext的Size
            /// </summary>
            protected long AESPlainPackSize;
            /// <summary>
            /// RSAAES规定的、CipherPackSize最接近的、最大的Plaintext的Size
            /// </summary>
            protected long RSAAESPlainPackSize;
            /// <summary>
            /// Stores outgoing packs keyed by (MessageID, PackID).
            /// </summary>
            protected SQL.Table<Message> SQLMessage;
            /// <summary>
            /// Expected to hold at most one row, the current client ID and the time it was set.
            /// </summary>
            protected SQL.Table<ClientID> SQLClientID;
            protected Random Random;
            protected bool Disposed;
            /// <summary>
            /// 每次重新发起对话时候修改的参数，据此进行一读操作
            /// </summary>
            protected long clientID
            {
                // Reading more than one row or no row returns 0, which means no client ID.
                get
                {
                    var query = SQLClientID.Select.Execute("ID");
                    if (query.Count() == 1) return query.ElementAt(0).ID;
                    else return 0;
                }
                // Deletes any existing row and inserts the new ID with timestamp 0, so the table
                // keeps a single row.
                set => SQLClientID.Delete.Insert(new ClientID(value, 0)).Execute();
            }
            /// <summary>
            /// Returns 0 unless exactly one row exists.
            /// </summary>
            protected long ClientIDUpdateTimeMillisecond
            {
                get
                {
                    var query = SQLClientID.Select.Execute("Timestamp");
                    if (query.Count() == 1) return query.ElementAt(0).Timestamp;
                    else return 0;
                }
            }
            /// <summary>
            /// Called repeatedly by the background loop.
            /// </summary>
            protected void TrySendStoredPacks()
            {
                // Without a public key, the only packet that can be sent is the key request.
                if (RSA == null)
                {
                    //询问公钥的请求
                    OnSend(DefaultAES.Encode(BitConverter.GetBytes((long)0).Reverse()));
                    return;
                }
                // Returns early while a client ID exists and was refreshed within
                // ClientIDUpdateIntervalMillisecond.
                if (clientID != 0 && ClientIDUpdateTimeMillisecond != 0 && DateTime.UtcNow.ToTimestampMilliseconds() - ClientIDUpdateTimeMillisecond <= ClientIDUpdateIntervalMillisecond) return;
            }

            /// <summary>
            /// UTC milliseconds of the most recent send attempt; the constructor sets it to the
            /// creation time.
            /// </summary>
            protected long LastTrySendTimestamp = 0;
            /// <summary>
            /// How long a client ID counts as fresh; the default 600000 ms is ten minutes.
            /// </summary>
            protected long ClientIDUpdateIntervalMillisecond = 600000;
            public BreakPointClient(Crypto.RSAPublic RSA = null, Crypto.AES DefaultAES = null, Action<IEnumerable<byte>> OnSend = null, Action<IEnumerable<byte>> OnReceive = null, long CipherPackSize = 1024, SQL SQL = null, Random Random = null)
            {
                this.RSA = RSA;
                this.DefaultAES = DefaultAES ?? new Crypto.AESDynamic("zaldarel");
                this.OnSend = OnSend;
                this.OnReceive = OnReceive;
                // Both tables come from the same database, so the client ID and the stored packs
                // persist together.
                SQLMessage = (SQL ?? new SQLiteInMemory()).GetTable<Message>();
                SQLClientID = SQLMessage.SQL.GetTable<ClientID>();
                this.Random = Random ?? new Random();
                this.CipherPackSize = CipherPackSize;
                // Same rounding down to whole AES blocks as on the server side.
                AESPlainPackSize = CipherPackSize - CipherPackSize % Crypto.AES.BlockSize;
                // Without a public key yet, the pack sizes follow the default 1024-bit key.
                var rsa = RSA ?? new Crypto.RSA(1024, null);
                // A pack smaller than one RSA block can hold only RSA plaintext; a larger pack
                // adds the bytes beyond the RSA block, rounded down to whole AES blocks.
                if (CipherPackSize < rsa.CiphertextByteSize)
                    RSAAESPlainPackSize = rsa.PlaintextByteSize;
                else RSAAESPlainPackSize = rsa.PlaintextByteSize + CipherPackSize - rsa.CiphertextByteSize - ((CipherPackSize - rsa.CiphertextByteSize) % Crypto.AES.BlockSize);
                // Keeps 8 bytes of each AES pack for a header.
                AESPlainPackSize -= 8;
                // Keeps 12 bytes of the RSA-AES budget for a header.
                RSAAESPlainPackSize -= 12;
                LastTrySendTimestamp = DateTime.UtcNow.ToTimestampMilliseconds();
                // Polling loop that keeps retrying stored packs until Dispose is called.
                System.Threading.Tasks.Task.Run(() =>
                {
                    while (!Disposed)
                    {
                        TrySendStoredPacks();
                        // Sleeps for one second when ExecuteCount is 0, and otherwise starts the
                        // next attempt at once.
                        if (SQLMessage.ExecuteCount == 0) System.Threading.Thread.Sleep(1000);
                    }
                });
            }
            /// <summary>
            /// Stores Data as packs for later sending; nothing is sent here.
            /// </summary>
            public void Send(byte[] Data)
            {
                // The lock keeps two Send calls from picking the same message ID.
                lock (this)
                {
                    long n;
                    // Draws a positive n and retries while either n or -n is already used as a
                    // stored MessageID.
                    do { n = Random.NextLong(0, long.MaxValue) + 1; } while (SQLMessage.Select.Where(SQL.Equal(new Message(n, 0, null, 0)).Or.Equal(new Message(-n, 0, null, 0))).ExecuteCount() != 0);
                    // Packs are stored under -n, and their header carries -n in reversed
                    // BitConverter byte order.
                    var id = BitConverter.GetBytes(-n).Reverse();
                    // Steps through Data by AESPlainPackSize, so PackID holds a byte offset such
                    // as 0, 984, 1968 rather than a pack index.
                    for (long i = 0; i < Data.Length; i += AESPlainPackSize)
                    {
                        var num = BitConverter.GetBytes(i).Reverse();
                        // Each pack is stored as header ID, then offset, then a slice of Data at
                        // most AESPlainPackSize bytes long.
                        SQLMessage.Insert(new Message(-n, i, id.Combine(num).Combine(Data.Sub((int)i, (int)(i + AESPlainPackSize))), DateTime.UtcNow.ToTimestampMilliseconds())).Execute();
                    }
                }
            }
            public void Receive(byte[] Date)
            {

            }

            /// <summary>
            /// Sets the flag that ends the polling loop after its current pass.
            /// </summary>
            public void Dispose()
            {
                Disposed = true;
            }

            /// <summary>
            /// The single row of SQLClientID.
            /// </summary>
            public class ClientID
            {
                [SQL.PrimaryKey]
                public long ID { get; protected set; } = 0;
                public long Timestamp { get; protected set; } = 0;
                public ClientID(long ID, long Timestamp)
                {
                    this.ID = ID;
                    this.Timestamp = Timestamp;
                }
            }
            /// <summary>
            /// One stored outgoing pack keyed by (MessageID, PackID).
            /// </summary>
            public class Message
            {
                [SQL.PrimaryKey]
                public long MessageID { get; protected set; } = 0;
                [SQL.PrimaryKey]
                public long PackID { get; protected set; } = 0;
                /// <summary>
                /// null == not found
                /// </summary>
                public IEnumerable<byte> Data { get; protected set; } = null;
                public long Timestamp { get; protected set; } = 0;
                public Message() { }
                public Message(long MessageID, long PackID, IEnumerable<byte> Data, long Timestamp)
                {
                    this.MessageID = MessageID;
                    this.PackID = PackID;
                    this.Data = Data;
                    this.Timestamp = Timestamp;
                }
            }
        }

        /// <summary>
        /// 任何步骤出现任何意外，服务器会扔掉请求。
        /// </summary>
        public class Server
        {
            /// <summary>
            /// Splits incoming ciphertext into a client message and the AES instance used for the
            /// reply.
            /// </summary>
            public RSAAES Rsaaes;
            /// <summary>
            /// Decides from the payload of an ID request whether a new client ID is granted.
            /// </summary>
            readonly Func<IEnumerable<byte>, bool> AcceptClient;
            /// <summary>
            /// 能随意修改Receive方法里的data的值以操纵返回的数据。
            /// </summary>
            protected Func<IEnumerable<byte>, IEnumerable<byte>> OnReceive;

            /// <summary>
            /// One row per (ClientID, ID): a negative ID holds the reply to request -ID, and empty
            /// data marks a request still being processed.
            /// </summary>
            protected SQL.Table<Message> SQLMessage;
            /// <summary>
            /// Known clients and their last activity times; a missing row makes Receive answer 0.
            /// </summary>
            protected SQL.Table<Client> SQLClient;
            protected Random Random;
            protected bool Disposed;
            /// <summary>
            /// How many replies a client is expected to keep; it is also sent to the client, which
            /// resends at most this many messages at a time.
            /// </summary>
            protected long MessageMaxCount;
            /// <summary>
            /// Largest accepted ciphertext in bytes; it is also sent to the client, which drops
            /// stored messages that would encode larger.
            /// </summary>
            protected long MessageMaxSize;

            /// <summary>
            /// Trims a client's stored replies once they exceed 1.5 times MessageMaxCount, keeping
            /// about MessageMaxCount of the newest.
            /// </summary>
            private void TryDeleteMessage(long ClientID)
            {
                lock (this)
                    if (MessageMaxCount * 1.5 < SQLMessage.Select.Where(SQL.Equal(new Message(ClientID, 0, null, 0))).ExecuteCount())
                    {
                        // Sorting newest first and skipping MessageMaxCount rows finds the newest
                        // timestamp to delete; with a count of 4 and 7 rows (7 > 6), this is the
                        // fifth newest row.
                        var lastTimestamp = SQLMessage.Select.Where(SQL.Equal(new Message(ClientID, 0, null, 0))).OrderBy(nameof(Message.Timestamp)).Desc.Limit(1).Offset(MessageMaxCount)
                            .ExecuteScalar<long>(nameof(Message.Timestamp));
                        // Deletes that row and every older one, so in the example 4 rows remain
                        // when timestamps differ; rows with equal timestamps are removed together.
                        SQLMessage.Delete.Where(SQL.Equal(new Message(ClientID, 0, null, 0)).And.Param(nameof(Message.Timestamp)).LessOrEqualThan(lastTimestamp)).Execute();
                    }
            }

            /// <summary>
            /// 请为本类实例化使用Dispose方法释放资源
            /// </summary>
            public Server(Func<IEnumerable<byte>, IEnumerable<byte>> OnReceive = null, Func<IEnumerable<byte>, bool> AcceptClient = null, long MessageMaxCount = 1, long MessageMaxSize = 1048576, Crypto.RSA RSA = null, Crypto.AES DefaultAES = null, SQLite Sql = null, Random Random = null, int ClientTimeoutMilesecond = 60000, int ClientTimeoutKeepCount = 1, int TimeoutCheckIntervalMilesecond = 30000)
            {
                // Both limits are sent to each new client inside its ID reply.
                this.MessageMaxCount = MessageMaxCount;
                this.MessageMaxSize = MessageMaxSize;
                Rsaaes = new RSAAES(RSA, DefaultAES);
                // By default every ID request is granted.
                this.AcceptClient = AcceptClient ?? (a => true);
                this.OnReceive = OnReceive;
                SQLMessage = (Sql ?? new SQLiteInMemory()).GetTable<Message>();
                // Clients and messages live in the same database, so the expiry loop can remove
                // both.
                SQLClient = SQLMessage.SQL.GetTable<Client>();
                this.Random = Random ?? new Random();
                Disposed = false;
                // Expiry loop that drops clients idle longer than ClientTimeoutMilesecond together
                // with all their messages.
                System.Threading.Tasks.Task.Run(() =>
                {
                    while (!Disposed)
                    {
                        // Holds the lock so Receive never sees a client that has been deleted
                        // without its messages.
                        lock (this)
                        {
                            var baseline = DateTime.UtcNow.ToTimestampMilliseconds() - ClientTimeoutMilesecond;
                            var clients = SQLClient.Select.Execute();
                            // The first ClientTimeoutKeepCount clients in the order the select
                            // returns them are never expired.
                            if (clients.Count() > ClientTimeoutKeepCount)
                                for (var i = ClientTimeoutKeepCount; i < clients.Count(); ++i)
                                {
                                    var client = clients.ElementAt(i);
                                    if (client.Timestamp < baseline)
                                    {
                                        // The client row and its messages are deleted together, so
                                        // a later request from that ID receives the 0 reply.
                                        SQLClient.Delete.Where(SQL.Param(nameof(Client.ID)).Equal(client.ID)).Execute();
                                        SQLMessage.Delete.Where(SQL.Param(nameof(Message.ClientID)).Equal(client.ID)).Execute();
                                    }
                                }
                        }
                        System.Threading.Thread.Sleep(TimeoutCheckIntervalMilesecond);
                    }
                });
            }

            /// <summary>
            /// Refreshes the client's activity time; failures are only written to the debug output.
            /// </summary>
            protected void UpdateClientID(long ClientID)
            {
                try
                {
                    SQLClient.Update(new Client(ClientID, DateTime.UtcNow.ToTimestampMilliseconds())).Execute();
                }
                catch (Exception e) { System.Diagnostics.Debug.WriteLine(e.ToString()); }
            }
            public IEnumerable<byte> Receive(IEnumerable<byte> Ciphertext)
            {
                //请求公钥
                //请求ClientID
                //已知ClientID请求1:新请求, 需要UpdateClientID
                //已知ClientID请求2:查询老请求结果

                try
                {
                    // Oversized packets are rejected before any decryption work.
                    if (Ciphertext.Count() > MessageMaxSize) return null;
                    (var clientMessage, var aes) = Rsaaes.Decode(Ciphertext);
                    // A failed decode returns a null message, and that case gets no reply.
                    if (clientMessage == null) return null; //统一返回格式
                    if (clientMessage.ClientID == 0)
                    {
                        //请求公钥
                        return aes.Encode(Rsaaes.RSA.PublicKeyBinary);
                    }
                    else if (clientMessage.ClientID < 0)
                    {
                        //询问ClientID
                        if (!AcceptClient(clientMessage.Data)) return null;
                        long clientId;
                        // The lock makes the uniqueness check and the insert of the new client ID
                        // a single step.
                        lock (this)
                        {
                            do { clientId = IO.BreakPointClient.NewRandomID(); }
                            while (SQLClient.Select.ExecuteContain(new Client(clientId, 0)));
                            SQLClient.Insert(new Client(clientId, DateTime.UtcNow.ToTimestampMilliseconds())).Execute();
                        }
                        // The reply carries the new client ID, MessageMaxCount and MessageMaxSize,
                        // in the order that Client.Receive reads them.
                        return aes.Encode(Binary.ToByte(clientId).Combine(Binary.ToByte(MessageMaxCount)).Combine(Binary.ToByte(MessageMaxSize)));
                    }
                    //ClientID, 未经承认的，先检查数据库, 如果是服务器之前较久忘了，则回复0表示忘了
                    var ok = false;
                    lock (this)
                    {
                        // An unknown or expired client receives an encrypted 0 in place of a
                        // message ID, which makes the client ask for a new ID.
                        if (!SQLClient.Select.ExecuteContain(new Client(clientMessage.ClientID, 0))) return aes.Encode(Binary.ToByte(0L));
                        UpdateClientID(clientMessage.ClientID);
                        // Looks up the row under -|ID|, so a retried positive request and a
                        // negative status query both find the same reply.
                        var storedReplies = SQLMessage.Select.WhereEqual(new Message(clientMessage.ClientID, -Math.Abs(clientMessage.ID), null, 0)).Execute();
                        if (storedReplies.Count() > 0)
                        {
                            var data = storedReplies.ElementAt(0).Data;
                            // Empty data means the handler has not finished yet, so no reply is
                            // sent and the client will retry.
                            if (data.Count() == 0) return null;
                            else return aes.Encode(storedReplies.ElementAt(0).Data);
                        }
                        // A positive ID with no stored row is a new request.
                        if (clientMessage.ID > 0)
                        {
                            // The ID is negated so that the reply row and the reply header both
                            // use the negative form.
                            clientMessage.ID = -clientMessage.ID;
                            // Stores an empty placeholder first, so duplicate requests that arrive
                            // during the handler run reach the empty-data branch and get no reply.
                            SQLMessage.Insert(new Message(clientMessage.ClientID, clientMessage.ID, new byte[0], clientMessage.Timestamp)).Execute();
                            ok = true;
                        }
                    }

                    if (ok)
                    {
                        // Prunes old replies before storing the new one.
                        TryDeleteMessage(clientMessage.ClientID);
                        IEnumerable<byte> retdata = null;
                        // Handler exceptions are only logged, and the request then gets an empty
                        // reply.
                        try { retdata = OnReceive?.Invoke(clientMessage.Data); }
                        catch (Exception e) { System.Diagnostics.Debug.WriteLine(e.ToString()); }
                        if (retdata == null) retdata = new byte[0];
                        // The reply begins with the negated ID, which the client negates back to
                        // find and delete its stored message.
                        clientMessage.Data = Binary.ToByte(clientMessage.ID).Combine(retdata).ToArray();
                        clientMessage.Timestamp = DateTime.UtcNow.ToTimestampMilliseconds();
                        // Overwrites the placeholder, so later retries get this stored reply and
                        // the handler does not run again.
                        SQLMessage.Update(clientMessage).Execute();
                        return aes.Encode(clientMessage.Data);
                    }
                }
                catch (Exception e) { System.Diagnostics.Debug.WriteLine(e.ToString()); }
                // Reached on exceptions and on requests that are neither new nor answered.
                return null;
            }

            public void Dispose()
            {
                Disposed = true;
            }

            public class RSAAES
            {
                public Crypto.RSA RSA;
                protected Crypto.AES DefaultAES;
                public RSAAES(Crypto.RSA RSA = null, Crypto.AES DefaultAES = null)
                {
                    this.RSA = RSA ?? new Crypto.RSA();
                    this.DefaultAES = DefaultAES ?? new Crypto.AESDynamic("zaldarel");
                }
                /// <summary>
                /// Chooses the decryption path by packet length and then splits the plaintext
                /// according to the sign of the client ID.
                /// </summary>
                public (Message clientMessage, Crypto.AES aes) Decode(IEnumerable<byte> Ciphertext)
                {
                    try
                    {
                        var ciphertextLength = RSA.CiphertextByteSize;
                        IEnumerable<byte> txt = null;
                        IEnumerable<byte> aesCiphertext = null;
                        // Packets shorter than an RSA block are ID or key requests encrypted with
                        // the default AES.
                        if (Ciphertext.Count() < ciphertextLength) txt = DefaultAES.Decode(Ciphertext);
                        else if (Ciphertext.Count() == ciphertextLength) txt = RSA.Decode(Ciphertext);
                        else
                        {
                            // Longer packets hold an RSA block followed by an AES tail.
                            txt = RSA.Decode(Ciphertext.Sub(0, ciphertextLength));
                            aesCiphertext = Ciphertext.Sub(ciphertextLength, -1);
                        }
                        var clientIDBytes = txt.Sub(0, 8); //data 64bit
                        var id = Binary.FromByte<long>(clientIDBytes);
                        // A zero ID keeps the default AES; any other ID, including the temporary
                        // negative one, gets an AES built from its own 8 bytes.
                        var aes = id == 0 ? DefaultAES : new Crypto.AESDynamic(clientIDBytes, clientIDBytes);
                        // A positive ID is followed by an 8-byte message ID; for zero or negative
                        // IDs the data starts right after the client ID.
                        return (id > 0 ?
                            new Message(id, Binary.FromByte<long>(txt.Sub(8, 16)), txt.Sub(16, -1).Combine(aes.Decode(aesCiphertext)).ToArray(), DateTime.UtcNow.ToTimestampMilliseconds()) :
                            new Message(id, 0, txt.Sub(8, -1).Combine(aes.Decode(aesCiphertext)).ToArray(), DateTime.UtcNow.ToTimestampMilliseconds()),
                            aes);
                    }
                    catch (Exception e) { System.Diagnostics.Debug.WriteLine(e.ToString()); return default; }
                }
            }

            /// <summary>
            /// Keyed by client and signed message ID.
            /// </summary>
            public class Message
            {
                [SQL.PrimaryKey]
                public long ClientID { get; set; } = 0;
                [SQL.PrimaryKey]
                public long ID { get; set; } = 0;
                public byte[] Data { get; set; } = null;
                public long Timestamp { get; set; } = 0;
                public Message(long ClientID, long ID, byte[] Data, long Timestamp) { this.ClientID = ClientID; this.ID = ID; this.Data = Data; this.Timestamp = Timestamp; }
            }
            /// <summary>
            /// One known client and the last time it was active.
            /// </summary>
            public class Client
            {
                [SQL.PrimaryKey]
                public long ID { get; set; } = 0;
                public long Timestamp { get; set; } = 0;
                public Client(long ID, long Timestamp) { this.ID = ID; this.Timestamp = Timestamp; }
            }
        }

        /// <summary>
        /// 断点下载, 客户端
        /// 在客户端看来，每一次网络请求都是一次回调函数的执行。
        /// 在TCP Socket, Http 0.9, Http 1.0的类型中、是先发出一个网包、再在未来的某一时间获取一个回复。
        /// 而对封装上述协议的包装器、上述隐含关系被解除。发出的午包会在未来的某一时刻引起OnSend回调函数的执行。接受到的网包会引起OnReceive回调函数的执行。
        /// </summary>
        public class Client
        {
            /// <summary>
            /// Starts without a public key unless one is supplied; Receive fills it in from the key
            /// reply.
            /// </summary>
            protected RSAAES Rsaaes;
            /// <summary>
            /// Produces the payload sent with every ID request; by default it produces no bytes.
            /// </summary>
            readonly Func<IEnumerable<byte>> AcceptClientData;
            /// <summary>
            /// The wrapper set in the constructor runs the user callback on a pool task, so sending
            /// never blocks the caller or the lock holder.
            /// </summary>
            protected Action<IEnumerable<byte>> OnSend;
            protected Action<IEnumerable<byte>> OnReceive;
            protected SQL.Table<Message> SQLMessage;
            /// <summary>
            /// Holds the current client ID and the server's limits; each change deletes and
            /// reinserts, leaving one row.
            /// </summary>
            protected SQL.Table<ClientInfo> SQLClientInfo;
            protected Random Random;
            /// <summary>
            /// Checked by the resend loop.
            /// </summary>
            protected bool Disposed;

            /// <summary>
            /// 每次重新发起对话时候修改的参数，据此进行一读操作
            /// </summary>
            protected long ClientID
            {
                // Returns 0 when no row exists: 0 means no ID, a negative value means an ID
                // request is pending, and a positive value is an assigned ID.
                get
                {
                    var query = SQLClientInfo.Select.Execute("ID");
                    if (query.Count() > 0) return query.ElementAt(0).ID;
                    else return 0;
                }
            }
            protected void SendRequestClientID()
            {
                //今后的请求由服务器返回的ClientID值决定。
                var clientId = -IO.BreakPointClient.NewRandomID();
                // The random negative ID is both the request marker and the key of the AES the
                // server uses for its reply.
                OnSend(Rsaaes.Encode(clientId, AcceptClientData()));
                // Saving the temporary ID lets Receive rebuild the matching AES to decrypt the
                // reply.
                SQLClientInfo.Delete.Insert(new ClientInfo(clientId, 0, 0)).Execute();
                LastTrySendTimestamp = DateTime.UtcNow.ToTimestampMilliseconds();
            }
            /// <summary>
            /// Resends, oldest first, up to MessageMaxCount stored messages that were not sent
            /// within the last MessageTimeoutMileseconds.
            /// </summary>
            protected void SendStoredMessages()
            {
                //直接重传MessageMaxCount的消息，以更新timestamp
                var clientInfo = SQLClientInfo.Select.Execute("ID", "MessageMaxCount", "MessageMaxSize").ElementAt(0);
                var messageList = SQLMessage.Select.OrderBy(nameof(Message.Timestamp)).Asc.Limit(clientInfo.MessageMaxCount).Execute(nameof(Message.ID), nameof(Message.Data), nameof(Message.TimestampLastSent));
                var basetime = DateTime.UtcNow.ToTimestampMilliseconds() - MessageTimeoutMileseconds;
                foreach (var message in messageList)
                {
                    // A message sent within the timeout is skipped, so every message waits at
                    // least that long between resends.
                    if (message.TimestampLastSent > basetime) continue;
                    var query = Rsaaes.Encode(clientInfo.ID, message.Data);
                    // A message whose encoding exceeds the server's MessageMaxSize would always be
                    // rejected, so it is deleted.
                    if (query.Count() > clientInfo.MessageMaxSize)
                    {
                        SQLMessage.Delete.Where(SQL.Param(nameof(Message.ID)).Equal(message.ID)).Execute();
                        continue;
                    }
                    OnSend(query);
                    // Records when this message was sent, for the skip check above.
                    SQLMessage.Update(new Message(message.ID, null, 0, DateTime.UtcNow.ToTimestampMilliseconds())).Execute();
                }
                LastTrySendTimestamp = DateTime.UtcNow.ToTimestampMilliseconds();
            }
            /// <summary>
            /// Moves through the handshake in order: first the public key, then a client ID, then
            /// the stored messages.
            /// </summary>
            protected void TrySend()
            {
                if (Rsaaes.RSA == null)
                {
                    //发起公钥询问的请求
                    OnSend(Rsaaes.Encode());
                    LastTrySendTimestamp = DateTime.UtcNow.ToTimestampMilliseconds();
                }
                else if (ClientID <= 0)
                    SendRequestClientID();
                else SendStoredMessages();
            }
            /// <summary>
            /// Sends stored messages only once both a key and an assigned ID exist; otherwise the
            /// timer loop handles the handshake.
            /// </summary>
            protected void TrySendStoredMessages()
            {
                //直接重传MessageMaxCount的消息，以更新timestamp
                if (Rsaaes.RSA == null || ClientID <= 0) return;
                SendStoredMessages();
            }

            /// <summary>
            /// UTC milliseconds of the last send; the loop compares it with the timeout.
            /// </summary>
            protected long LastTrySendTimestamp = 0;
            /// <summary>
            /// Both the resend throttle and the loop period; the default 120000 ms is two minutes.
            /// </summary>
            protected long MessageTimeoutMileseconds = 120000;
            public Client(Action<IEnumerable<byte>> OnSend = null, Action<IEnumerable<byte>> OnReceive = null, Crypto.RSAPublic RSA = null, Crypto.AES DefaultAES = null, SQL SQL = null, Random Random = null, Func<IEnumerable<byte>> AcceptClientData = null)
            {
                Rsaaes = new RSAAES(RSA, DefaultAES);
                // Wraps the user callback so each send runs on its own task; a null callback is
                // tolerated.
                this.OnSend = (data) => System.Threading.Tasks.Task.Run(() =>
                {
                    OnSend?.Invoke(data);
                });
                this.OnReceive = OnReceive;
                SQLMessage = (SQL ?? new SQLiteInMemory()).GetTable<Message>();
                SQLClientInfo = SQLMessage.SQL.GetTable<ClientInfo>();
                this.Random = Random ?? new Random();
                this.AcceptClientData = AcceptClientData ?? (() => new byte[0]);
                Disposed = false;
                // Timer loop: once more than MessageTimeoutMileseconds have passed since the last
                // send, it calls TrySend under the lock and sleeps a full timeout.
                System.Threading.Tasks.Task.Run(() =>
                {
                    while (!Disposed)
                    {
                        var interval = DateTime.UtcNow.ToTimestampMilliseconds() - LastTrySendTimestamp;
                        if (interval > MessageTimeoutMileseconds)
                        {
                            lock (this) TrySend();
                            System.Threading.Thread.Sleep((int)MessageTimeoutMileseconds);
                        }
                        else System.Threading.Thread.Sleep((int)interval);
                    }
                });
            }

            /// <summary>
            /// Stores Data under a fresh positive message ID and sends it at once when possible.
            /// </summary>
            public void Send(IEnumerable<byte> Data)
            {
                lock (this)
                {
                    //自我管理消息ID不重复是为服务器管理方便。
                    long n;
                    // Draws IDs until one is not stored; unique IDs let the server keep one reply
                    // row per message.
                    do { n = Random.NextLong(0, long.MaxValue) + 1; } while (SQLMessage.Select.Where(SQL.Equal(new Message(n, null, 0, 0))).ExecuteCount() != 0);
                    // The stored data starts with the ID, which becomes the server's message ID
                    // field; TimestampLastSent of 0 makes the message eligible to send right away.
                    SQLMessage.Insert(new Message(n, Binary.ToByte(n).Combine(Data).ToArray(), DateTime.UtcNow.ToTimestampMilliseconds(), 0)).Execute();
                    TrySendStoredMessages();
                }
            }
            /// <summary>
            /// Reads the reply type from the current ClientID.
            /// </summary>
            public void Receive(IEnumerable<byte> Ciphertext)
            {
                try
                {
                    lock (this)
                    {
                        // With no ID yet, the only expected reply is the public key, encrypted
                        // with the default AES.
                        if (ClientID == 0)
                        {
                            Rsaaes.RSA = new Crypto.RSAPublic(Rsaaes.DefaultAES.Decode(Ciphertext));    //公钥是公开的
                            SendRequestClientID();
                            return;
                        } //请求公钥的回复

                        // The AES is rebuilt from the current ID, the temporary negative one or
                        // the assigned positive one, matching the key the server used.
                        var aeskey = Binary.ToByte(ClientID);
                        var aes = new Crypto.AESDynamic(aeskey, aeskey);
                        var decoded = aes.Decode(Ciphertext);

                        // A pending negative ID means this is the ID reply: assigned ID,
                        // MessageMaxCount and MessageMaxSize, 8 bytes each.
                        if (ClientID < 0)
                        {
                            SQLClientInfo.Delete.Insert(new ClientInfo(Binary.FromByte<long>(decoded.Sub(0, 8)), Binary.FromByte<long>(decoded.Sub(8, 16)), Binary.FromByte<long>(decoded.Sub(16, 24)))).Execute();
                            SendStoredMessages();
                            return;
                        } //索取ClientID的回复

                        // The server prefixes replies with the negated message ID, so negating
                        // again gives the local ID.
                        var messageID = -Binary.FromByte<long>(decoded.Sub(0, 8));
                        // A 0 here is the server's answer for an unknown client, so the local ID
                        // is dropped and a new one is requested.
                        if (messageID == 0)
                        {
                            SQLClientInfo.Delete.Execute();
                            SendRequestClientID();
                            return;
                        } //把本地的ClientID删掉！
                        // The user callback gets the reply without its 8-byte header, and its
                        // exceptions do not stop the bookkeeping.
                        try { OnReceive?.Invoke(decoded.Sub(8, -1)); }
                        catch (Exception e) { System.Diagnostics.Debug.WriteLine(e.ToString()); }
                        // The message is answered, so it leaves the resend queue.
                        SQLMessage.Delete.Where(SQL.Param(nameof(Message.ID)).Equal(messageID)).Execute();
                        // Sends the next batch at once instead of waiting for the timer.
                        SendStoredMessages();
                    }
                }
                catch (Exception e) { System.Diagnostics.Debug.WriteLine(e.ToString()); }
            }

            public void Dispose()
            {
                Disposed = true;
            }

            /// <summary>
            /// Client side of the packet format; RSA stays null until the key reply arrives.
            /// </summary>
            public class RSAAES
            {
                public Crypto.RSAPublic RSA;
                public Crypto.AES DefaultAES;
                public RSAAES(Crypto.RSAPublic RSA = null, Crypto.AES DefaultAES = null)
                {
                    this.RSA = RSA;
                    this.DefaultAES = DefaultAES ?? new Crypto.AESDynamic("zaldarel");
                }
                public IEnumerable<byte> Encode(long ClientID = 0, IEnumerable<byte> Plaintext = null)
                {
                    if (ClientID == 0)
                        return DefaultAES.Encode(0L); //请求公钥
                    var clientIDBytes = Binary.ToByte(ClientID);
                    var aes = new Crypto.AESDynamic(clientIDBytes, clientIDBytes);
                    // Room left in the RSA block after the 8-byte client ID.
                    var length = RSA.PlaintextByteSize - 8;
                    // Payloads that do not fit go into an AES tail; with 100 bytes of RSA
                    // plaintext, 92 bytes are free, so a 150-byte payload sends 92 bytes under RSA
                    // and 58 bytes under AES.
                    if (Plaintext == null) return RSA.Encode(clientIDBytes);
                    else if (Plaintext.Count() <= length) return RSA.Encode(clientIDBytes.Combine(Plaintext));
                    else return RSA.Encode(clientIDBytes.Combine(Plaintext.Sub(0, length))).Combine(aes.Encode(Plaintext.Sub(length, -1)));
                }
                /// <summary>
                /// 如果解码失败，则返回null
                /// </summary>
                /// <param name="Ciphertext"></param>
                /// <param name="ClientID"></param>
                /// <returns></returns>
                public IEnumerable<byte> Decode(long ClientID, IEnumerable<byte> Ciphertext)
                {
                    // ID 0 uses the default AES, and any other ID uses the AES built from its own
                    // bytes, matching the server's choice.
                    try
                    {
                        if (ClientID == 0)
                            return DefaultAES.Decode(Ciphertext);
                        var clientIDBytes = Binary.ToByte(ClientID);
                        var aes = new Crypto.AESDynamic(clientIDBytes, clientIDBytes);
                        return aes.Decode(Ciphertext);
                    }
                    catch (Exception e) { System.Diagnostics.Debug.WriteLine(e.ToString()); return null; }
                }
            }
            /// <summary>
            /// Single row holding the client ID and the limits the server sent with it.
            /// </summary>
            public class ClientInfo
            {
                [SQL.PrimaryKey]
                public long ID { get; protected set; } = 0;
                public long MessageMaxCount { get; protected set; } = 0;
                public long MessageMaxSize { get; protected set; } = 0;
                public ClientInfo(long ID, long MessageMaxCount, long MessageMaxSize) { this.ID = ID; this.MessageMaxCount = MessageMaxCount; this.MessageMaxSize = MessageMaxSize; }
            }
            /// <summary>
            /// Timestamp fixes the resend order, and TimestampLastSent throttles resends.
            /// </summary>
            public class Message
            {
                [SQL.PrimaryKey]
                public long ID { get; protected set; } = 0;
                public byte[] Data { get; protected set; } = null;
                public long Timestamp { get; protected set; } = 0;
                public long TimestampLastSent { get; protected set; } = 0;
                public Message() { }
                public Message(long ID, byte[] Data, long Timestamp, long TimestampLastSent) { this.ID = ID; this.Data = Data; this.Timestamp = Timestamp; this.TimestampLastSent = TimestampLastSent; }
            }
        }
    }
}
