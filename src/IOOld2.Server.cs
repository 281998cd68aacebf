/*
 * Runs the server end of the exchange. Each packet is decrypted by RSAAES, matched to a client and
 * message in SQL tables, and answered with an encrypted reply or null. A request's packs are
 * collected until complete and handed to OnReceive outside the lock. The returned response is
 * split into packs that the client fetches one by one. Message.PackCount encodes the stage:
 * positive is packs still awaited, long.MaxValue is being processed, and negative is a response of
 * that many packs ready. A background task sweeps idle clients, stalled uploads and over-long
 * processing under the same lock Receive uses.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace zaldarel
{
    public partial class IOOld2
    {
        public class Server
        {
            public class RSAAES
            {
                public Crypto.RSA RSA;
                protected Crypto.AES DefaultAES;
                
                public RSAAES(Crypto.RSA RSA = null, Crypto.AES DefaultAES = null)
                {
                    this.RSA = RSA ?? new Crypto.RSA(1024);
                    this.DefaultAES = DefaultAES ?? new Crypto.AESDynamic("zaldarel");
                }

                public (Pack Pack, Crypto.AES AES) Decode(IEnumerable<byte> Ciphertext)
                {
                    try
                    {
                        int PackMaxCiphertextByteSize = RSA.CiphertextByteSize;

                        IEnumerable<byte> RSACipher;
                        IEnumerable<byte> AESCipher = null;
                        // Packet length picks the scheme. Shorter than one RSA ciphertext means
                        // the whole packet is under the default AES key, exactly one means RSA
                        // only, and longer means an RSA block followed by an AES tail.
                        if (Ciphertext.Count() < PackMaxCiphertextByteSize) RSACipher = DefaultAES.Decode(Ciphertext);
                        else if (Ciphertext.Count() == PackMaxCiphertextByteSize) RSACipher = RSA.Decode(Ciphertext);
                        else
                        {
                            RSACipher = RSA.Decode(Ciphertext.Sub(0, PackMaxCiphertextByteSize));
                            AESCipher = Ciphertext.Sub(PackMaxCiphertextByteSize, -1);
                        }

                        // The first 8 plaintext bytes are the client ID. ID 0 keeps the default
                        // AES, and any other ID gets an AES built from those bytes, matching the
                        // client's Receive.
                        var ClientIDBinary = RSACipher.Sub(0, 8);
                        var ClientID = ClientIDBinary.ToLong();

                        var AES = ClientID == 0 ? DefaultAES : new Crypto.AESDynamic(ClientIDBinary, ClientIDBinary);

                        // IDs of 0 or below carry no message header, so their data starts at byte
                        // 8. A positive ID is followed by the message ID (bytes 8–16) and pack ID
                        // (16–24), with data from byte 24 plus the decrypted tail.
                        if (ClientID <= 0)
                            return (new Pack(ClientID, 0, 0, RSACipher.Sub(8, -1).Combine(AES.Decode(AESCipher)).ToArray()), AES);
                        return (new Pack(ClientID, RSACipher.Sub(8, 16).ToLong(), RSACipher.Sub(16, 24).ToLong(), RSACipher.Sub(24, -1).Combine(AES.Decode(AESCipher)).ToArray()), AES);
                    }
                    catch (Exception Exception)
                    {
                        System.Diagnostics.Debug.WriteLine(Exception.ToString());
                        // Any decode failure yields (null, null), which Receive answers with null.
                        return default((Pack Pack, Crypto.AES AES));
                    }
                }
            }

            public RSAAES Rsaaes;
            
            private Func<IEnumerable<byte>, bool> AcceptClient;
            protected Func<IEnumerable<byte>, IEnumerable<byte>> OnReceive;

            protected SQL.Table<Message> SQLMessage;
            protected SQL.Table<Client> SQLClient;
            protected SQL.Table<Pack> SQLPack;

            protected Random Random;

            protected bool Disposed;

            /// <summary>
            /// These limits are sent to each client when it gets an ID; MessageMaxCount also caps
            /// how many messages per client TryDeleteMessage keeps.
            /// </summary>
            protected long MessageMaxCount;
            protected long PackMaxCount;
            protected long PackMaxSize;
            protected long AESPlainPackSize;

            /// <summary>
            /// Any exception while reading yields 0, the same value Receive treats as no stored
            /// message.
            /// </summary>
            public long PackCount(long ClientID, long MessageID)
            {
                try
                {
                    return SQLMessage.Select.Where(SQL.Param(nameof(Message.ClientID)).Equal(ClientID).And.Param(nameof(Message.ID)).Equal(MessageID)).ExecuteScalar<long>(nameof(Message.PackCount));
                }

                catch (Exception) { return 0; }
            }

            public void SetPackCount(long ClientID, long MessageID, long PackCount) { SQLMessage.Update().Set(nameof(Message.PackCount), PackCount).Where(SQL.Equal(new Message(ClientID, MessageID, 0, 0))).Execute(); }

            public static long NewTimestamp { get => DateTime.UtcNow.ToTimestampMilliseconds(); }
            /// <summary>
            /// Marks the client as active and refreshes the message's idle time. A message being
            /// processed (PackCount long.MaxValue) is skipped, so the process timeout counts from
            /// the last update before processing began.
            /// </summary>
            protected void UpdateTimestamp(long ClientID, long MessageID)
            {
                try
                {
                    long NewTimestamp = Server.NewTimestamp;
                    SQLClient.Update(new Client(ClientID, NewTimestamp)).Execute();
                    SQLMessage.Update().Set(nameof(Message.Timestamp), NewTimestamp).Where(SQL.Equal(new Message(ClientID, MessageID, 0, 0)).And.Param(nameof(Message.PackCount)).NotEqual(long.MaxValue)).Execute();
                }
                catch (Exception Exception)
                {
                    System.Diagnostics.Debug.WriteLine(Exception.ToString());
                }
            }

            /// <summary>
            /// Removes a message's packs, then its row.
            /// </summary>
            private void DeleteMessage(long ClientID, long MessageID) { SQLPack.Delete.Where(SQL.Equal(new Pack(ClientID, MessageID, 0, null))).Execute(); SQLMessage.Delete.Where(SQL.Equal(new Message(ClientID, MessageID, 0, 0))).Execute(); }
            private void DeleteClient(long ClientID) { SQLMessage.Delete.Where(SQL.Param(nameof(Message.ClientID)).Equal(ClientID)).Execute(); SQLPack.Delete.Where(SQL.Param(nameof(Pack.ClientID)).Equal(ClientID)).Execute(); SQLClient.Delete.Where(SQL.Param(nameof(Client.ID)).Equal(ClientID)).Execute(); }
            /// <summary>
            /// Keeps the MessageMaxCount newest messages of a client (newest Timestamp first, the
            /// rest reached through Offset) and deletes the others with their packs. With the
            /// default of 1, storing a new message discards every older one of that client.
            /// </summary>
            private void TryDeleteMessage(long ClientID)
            {
                var OverFlowMessages = SQLMessage.Select.Where(SQL.Param(nameof(Message.ClientID)).Equal(ClientID)).OrderBy(nameof(Message.Timestamp)).Desc.Limit(int.MaxValue).Offset(MessageMaxCount).Execute(nameof(Message.ID));
                foreach (var OverFlowMessage in OverFlowMessages)
                    DeleteMessage(ClientID, OverFlowMessage.ID);
            }

            public Server
            (
            Func<IEnumerable<byte>, IEnumerable<byte>> OnReceive = null,
            Func<IEnumerable<byte>, bool> AcceptClient = null,
            long MessageMaxCount = 1,
            long PackMaxCount = 128,
            long PackMaxSize = 1048576,
            Crypto.RSA RSA = null,
            Crypto.AES DefaultAES = null,
            SQLite Sql = null,
            Random Random = null,
            int ClientTimeoutMilesecond = 60 * 1000,
            int ClientTimeoutKeepCount = 1,
            int MessageReceiveTimeoutMilesecond = 60 * 1000,
            int MessageProcessTimeoutMilesecond = 5 * 60 * 1000,
            int TimeoutCheckIntervalMilesecond = 30 * 1000
            )
            {
                Rsaaes = new RSAAES(RSA, DefaultAES);

                this.MessageMaxCount = MessageMaxCount;
                this.PackMaxCount = PackMaxCount;
                // Raises the pack size to at least one RSA ciphertext, since every packet starts
                // with one.
                if (PackMaxSize < Rsaaes.RSA.CiphertextByteSize) PackMaxSize = Rsaaes.RSA.CiphertextByteSize;
                this.PackMaxSize = PackMaxSize > Rsaaes.RSA.CiphertextByteSize ? PackMaxSize : Rsaaes.RSA.CiphertextByteSize;
                // Response payload per pack is PackMaxSize rounded down to whole AES blocks, minus
                // 16; with a block size of 16, 1000 gives 1000 − 8 − 16 = 976.
                AESPlainPackSize = PackMaxSize - (PackMaxSize % Crypto.AES.BlockSize) - 16;

                // Without a filter every client ID request is accepted.
                this.AcceptClient = AcceptClient ?? (_ => true);
                this.OnReceive = OnReceive;

                // All three tables share the given connection, or one in-memory SQLite database
                // when none is passed.
                SQLMessage = (Sql ?? new SQLiteInMemory()).GetTable<Message>();
                SQLClient = SQLMessage.SQL.GetTable<Client>();
                SQLPack = SQLMessage.SQL.GetTable<Pack>();

                this.Random = Random ?? new Random();

                Disposed = false;

                Task Task = null;

                Task = Task.Run(() =>
                {
                    while (!Disposed)
                    {
                        lock (this)
                        {
                            // Remove Client and All Message & Pack of that Client
                            long ClientTimeoutPoint = NewTimestamp - ClientTimeoutMilesecond;
                            // Clients are sorted by last activity and the ClientTimeoutKeepCount
                            // newest are skipped, so those survive however long they are idle.
                            // Older ones past ClientTimeoutMilesecond lose their messages and
                            // packs.
                            var ClosedClient = SQLClient.Select.OrderBy(nameof(Client.Timestamp)).Desc.Limit(int.MaxValue).Offset(ClientTimeoutKeepCount).Execute();
                            foreach (var TestingClient in ClosedClient)
                            {
                                if (TestingClient.Timestamp < ClientTimeoutPoint) DeleteClient(TestingClient.ID);
                            }
                        }

                        lock (this)
                        {
                            // Remove Uncompleted Message & Pack Timeout (Translate Timeout)
                            long MessageReceiveTimeoutPoint = NewTimestamp - MessageReceiveTimeoutMilesecond;
                            // Uploads still awaiting packs (PackCount from 1 to long.MaxValue − 1)
                            // with no activity for MessageReceiveTimeoutMilesecond are discarded
                            // with their packs.
                            var TimeoutMessages = SQLMessage.Select.Where(SQL.Param(nameof(Message.Timestamp)).LessThan(MessageReceiveTimeoutPoint).And.Param(nameof(Message.PackCount)).Between(1, 9223372036854775806)).Execute(nameof(Message.ClientID), nameof(Message.ID));
                            foreach (var TimeoutMessage in TimeoutMessages)
                            {
                                DeleteMessage(TimeoutMessage.ClientID, TimeoutMessage.ID);
                            }
                        }

                        lock (this)
                        {
                            // Response R and F
                            long MessageProcessTimeoutPoint = NewTimestamp - MessageProcessTimeoutMilesecond;
                            var TimeoutProcess = SQLMessage.Select.Where(SQL.Param(nameof(Message.Timestamp)).LessThan(MessageProcessTimeoutPoint).And.Param(nameof(Message.PackCount)).Equal(long.MaxValue)).Execute(nameof(Message.ClientID), nameof(Message.ID));
                            foreach (var TimeoutMessage in TimeoutProcess)
                            {
                                // Processing that ran past MessageProcessTimeoutMilesecond gets an
                                // empty single-pack response: header (-ID, -1) with no payload and
                                // PackCount -1. A polling client then receives it, and the late
                                // OnReceive result is dropped by the re-check in Receive.
                                SQLPack.Insert(new Pack(TimeoutMessage.ClientID, TimeoutMessage.ID, 0, (-TimeoutMessage.ID).ToByte().Combine((-1L).ToByte()).ToArray())).Execute();
                                SetPackCount(TimeoutMessage.ClientID, TimeoutMessage.ID, -1);
                            }
                        }

                        // Disposed is checked only between rounds, so the loop ends after the
                        // current sleep.
                        System.Threading.Thread.Sleep(TimeoutCheckIntervalMilesecond);
                    }
                });
            }

            /// <summary>
            /// Returns the encrypted reply for one packet, or null for no reply: oversized or
            /// undecodable packets, refused clients, processing in progress, or any exception.
            /// </summary>
            public IEnumerable<byte> Receive(IEnumerable<byte> Ciphertext)
            {
                try
                {
                    if (Ciphertext.Count() > PackMaxSize) return null;

                    (var Pack, var AES) = Rsaaes.Decode(Ciphertext);

                    // A null Pack means decoding failed. Client ID 0 is the key request, answered
                    // with the public key under the default AES key.
                    if (Pack == null) return null;

                    // Ack keys
                    if (Pack.ClientID == 0) return AES.Encode(Rsaaes.RSA.PublicKeyBinary);

                    // Request ClientID
                    if (Pack.ClientID < 0)
                    {
                        // A negative ID asks for a client ID; its data goes to AcceptClient, and
                        // the answer is encrypted with the AES built from that negative ID.
                        if (!AcceptClient(Pack.Data)) return null;

                        long ClientID;
                        lock (this)
                        {
                            // Redraws until no Client row holds the candidate ID; the insert
                            // happens under the same lock, so two requests cannot take one ID.
                            do ClientID = IO.BreakPointClient.NewRandomID();
                            while (SQLClient.Select.ExecuteContain(new Client(ClientID, 0)));
                            SQLClient.Insert(new Client(ClientID, NewTimestamp)).Execute();
                        }

                        // Four 8-byte values in the order the client reads them: ID,
                        // MessageMaxCount, PackMaxCount, PackMaxSize.
                        return AES.Encode(ClientID.ToByte().Combine(MessageMaxCount.ToByte()).Combine(PackMaxCount.ToByte()).Combine(PackMaxSize.ToByte()));
                    }

                    IEnumerable<byte> Result = null;

                    // A reply whose message ID is 0 tells the client to drop its ID and request a
                    // new one; it is sent to unknown clients and after a reset.
                    lock (this)
                    {
                        // Reject Unconnected Client with A Response
                        if (!SQLClient.Select.ExecuteContain(new Client(Pack.ClientID, 0))) return AES.Encode((0L).ToByte());

                        // Client Reset
                        if (Pack.MessageID == 0)
                        {
                            DeleteClient(Pack.ClientID);
                            return AES.Encode((0L).ToByte());
                        }

                        // ACK Data
                        if (Pack.MessageID > 0 && Pack.ID == 0)
                        {
                            // A positive message ID with pack ID 0 confirms the response arrived.
                            // The message is forgotten and (ID, -1) is returned, which the client
                            // ignores for a message it no longer holds.
                            DeleteMessage(Pack.ClientID, Pack.MessageID);
                            return AES.Encode(Pack.MessageID.ToByte().Combine((-1L).ToByte()));
                        }

                        // Uses the absolute ID because a negative message ID refers to the same
                        // message's stored response.
                        UpdateTimestamp(Pack.ClientID, Math.Abs(Pack.MessageID));

                        long PackCount = 0;

                        // Message Closed | Waiting | First Ack Message | No Message
                        if (Pack.MessageID < 0 || (PackCount = this.PackCount(Pack.ClientID, Pack.MessageID)) < 0)
                        {
                            Pack.MessageID = Math.Abs(Pack.MessageID);

                            return AES.Encode(SQLPack.Select.Where(SQL.Equal(new Pack(Pack.ClientID, Pack.MessageID, 0, null)).And.Param(nameof(Pack.ID)).Equal(Pack.ID)).ExecuteScalar<byte[]>("Data") ?? SQLPack.Select.Where(SQL.Equal(new Pack(Pack.ClientID, Pack.MessageID, 0, null)).And.Param(nameof(Pack.ID)).Equal(0)).ExecuteScalar<byte[]>("Data"));
                        }
                        // Ignore F/R
                        if (PackCount == long.MaxValue) return null;

                        // Outdated Message, Tell Rejected, Client Confirm to Clear
                        if (PackCount == 0)
                        {
                            // With no stored message, a positive pack ID belongs to a message the
                            // server no longer has and is rejected with -1. A pack ID of -1 is a
                            // complete single-pack request, stored as being processed. Below -1 is
                            // the first of -ID packs, stored as pack 0 and answered with (ID, 0);
                            // for example, -3 leaves PackCount 2.
                            if (Pack.ID > 0) return AES.Encode(Pack.MessageID.ToByte().Combine((-1L).ToByte()));
                            else if (Pack.ID == -1)
                            {
                                SQLMessage.Insert(new Message(Pack.ClientID, Pack.MessageID, long.MaxValue, NewTimestamp)).Execute();
                                // Applies the per-client message limit right after the new message
                                // is stored.
                                TryDeleteMessage(Pack.ClientID);
                                Result = Pack.Data;
                            }
                            else
                            {
                                SQLMessage.Insert(new Message(Pack.ClientID, Pack.MessageID, -(Pack.ID) - 1, NewTimestamp)).Execute();
                                TryDeleteMessage(Pack.ClientID);
                                Pack.ID = 0;
                                SQLPack.Insert(Pack).Execute();
                                return AES.Encode(Pack.MessageID.ToByte().Combine((0L).ToByte()));
                            }
                        }
                        else
                        {
                            // During an upload, a negative pack ID is a repeated first pack,
                            // answered with -2, which the client reads as acceptance of pack 0. A
                            // pack already stored is acknowledged again without changes.
                            if (Pack.ID < 0) return AES.Encode(Pack.MessageID.ToByte().Combine((-2L).ToByte()));
                            if (SQLPack.Select.ExecuteContain(new Pack(Pack.ClientID, Pack.MessageID, Pack.ID, null))) return AES.Encode(Pack.MessageID.ToByte().Combine((Pack.ID).ToByte()));
                            else if (PackCount > 1)
                            {
                                // A new pack is stored and PackCount falls by one.
                                SQLPack.Insert(Pack).Execute();
                                SetPackCount(Pack.ClientID, Pack.MessageID, PackCount - 1);
                                return AES.Encode(Pack.MessageID.ToByte().Combine((Pack.ID).ToByte()));
                            }
                            else
                            {
                                SQLPack.Insert(Pack).Execute();
                                // The last pack (PackCount 1) switches the message to
                                // long.MaxValue. All packs are joined in ID order into the request
                                // and then deleted.
                                SetPackCount(Pack.ClientID, Pack.MessageID, long.MaxValue);
                                var AllCipherPack = SQLPack.Select.WhereEqual(new Pack(Pack.ClientID, Pack.MessageID, 0, null)).OrderBy(nameof(Pack.ID)).Asc.Execute(nameof(Pack.Data));
                                foreach (var CipherPack in AllCipherPack)
                                    Result = Result.Combine(CipherPack.Data);
                                SQLPack.Delete.Where(SQL.Equal(new Pack(Pack.ClientID, Pack.MessageID, 0, null))).Execute();
                            }
                        }
                    }

                    if (Result != null)
                    {
                        IEnumerable<byte> Response = null;
                        try
                        {
                            // OnReceive runs outside the lock so a slow handler does not hold up
                            // other packets; a throwing handler or a null result gives an empty
                            // response.
                            Response = OnReceive?.Invoke(Result);
                        }
                        catch (Exception Exception)
                        {
                            System.Diagnostics.Debug.WriteLine(Exception.ToString());
                        }
                        if (Response == null) Response = new byte[0];
                        // The message may have been deleted or timed out while the handler ran;
                        // the result is then dropped and no reply is sent.
                        lock (this)
                        {
                            // Test Again
                            if (PackCount(Pack.ClientID, Pack.MessageID) != long.MaxValue) return null;

                            // With AESPlainPackSize 1000 and 2500 bytes there are 3 packs: 1 and 2
                            // carry header (-ID, index) and bytes 1000–2000 and 2000–2500, and
                            // pack 0 carries (-ID, -3) with bytes 0–1000. An empty response still
                            // makes one pack.
                            long ResponsePackCount = Response.Count() / AESPlainPackSize + (Response.Count() % AESPlainPackSize == 0 ? 0 : 1);
                            if (ResponsePackCount == 0) ResponsePackCount = 1;
                            for (long PackIndex = 1; PackIndex < ResponsePackCount; PackIndex++) SQLPack.Insert(new Pack(Pack.ClientID, Pack.MessageID, PackIndex, (-Pack.MessageID).ToByte().Combine(PackIndex.ToByte()).Combine(Response.Sub((int)(AESPlainPackSize * PackIndex), (int)(AESPlainPackSize * (PackIndex + 1)))).ToArray())).Execute();
                            var ResponseData = (-Pack.MessageID).ToByte().Combine((-ResponsePackCount).ToByte()).Combine(Response.Sub(0, (int)AESPlainPackSize));
                            SQLPack.Insert(new Pack(Pack.ClientID, Pack.MessageID, 0, ResponseData.ToArray())).Execute();
                            // The negative PackCount marks the response as ready for polling; pack
                            // 0 is also returned directly.
                            SetPackCount(Pack.ClientID, Pack.MessageID, -ResponsePackCount);
                            return AES.Encode(ResponseData);
                        }
                    }
                }
                catch (Exception Exception)
                {
                    System.Diagnostics.Debug.WriteLine(Exception.ToString());
                }

                return null;
            }
            
            /// <summary>
            /// Only stops the background loop; the tables and their data are left in place.
            /// </summary>
            public void Dispose()
            {
                Disposed = true;
            }

            /// <summary>
            /// Last activity time per client ID, read by the timeout sweep.
            /// </summary>
            public class Client
            {
                [SQL.PrimaryKey]
                public long ID { get; set; } = 0;
                public long Timestamp { get; set; } = 0;
                
                public Client(long ID, long Timestamp) { this.ID = ID; this.Timestamp = Timestamp; }
            }

            /// <summary>
            /// One request per client and message ID; PackCount follows the stages described above,
            /// and Timestamp records the last activity.
            /// </summary>
            public class Message
            {
                [SQL.PrimaryKey]
                public long ClientID { get; set; } = 0;
                [SQL.PrimaryKey]
                public long ID { get; set; } = 0;
                public long PackCount { get; set; } = 0;
                public long Timestamp { get; set; } = 0;
                
                public Message(long ClientID, long ID, long PackCount, long Timestamp) { this.ClientID = ClientID; this.ID = ID; this.PackCount = PackCount; this.Timestamp = Timestamp; }
            }

            /// <summary>
            /// Holds request packs while an upload is incomplete, then the response packs with
            /// their headers until the client confirms receipt.
            /// </summary>
            public class Pack
            {
                [SQL.PrimaryKey]
                public long ClientID { get; set; } = 0;
                [SQL.PrimaryKey]
                public long MessageID { get; set; } = 0;
                [SQL.PrimaryKey]
                public long ID { get; set; } = 0;
                public byte[] Data { get; set; } = null;
                
                public Pack(long ClientID, long MessageID, long ID, byte[] Data) { this.ClientID = ClientID; this.MessageID = MessageID; this.ID = ID; this.Data = Data; }
            }
        }
    }
}
