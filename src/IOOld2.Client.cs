/*
 * Runs the client side of a request/response exchange on SQL tables. Outgoing messages are split
 * into send packs, incoming responses are gathered into receive packs, and one ClientInfo row
 * holds the settings learned from the server. A background task started by the constructor drives
 * the handshake: it fetches the server's RSA key, then asks for a client ID, and after that pushes
 * stored messages out. Receive handles every server reply under the same lock as that task. It
 * moves each message through its PackCount stages and calls OnReceive once a full response is
 * assembled.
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
        public class Client : AClient
        {
            /// <summary>
            /// All four tables are taken from one SQL connection in the constructor, so a message
            /// and its packs always live in the same database.
            /// </summary>
            protected SQL.Table<Message> SQLMessage;
            protected SQL.Table<ClientInfo> SQLClientInfo;
            protected SQL.Table<SendPack> SQLSendPack;
            protected SQL.Table<ReceivePack> SQLReceivePack;

            /// <summary>
            /// Reads the single ClientInfo row the constructor inserts; the properties below read
            /// and update that table without a Where clause, so they rely on it holding exactly one
            /// row.
            /// </summary>
            protected ClientInfo clientInfo => SQLClientInfo.Select.Execute().First();

            /// <summary>
            /// ClientID is 0 before the key exchange and negative while an ID is being requested,
            /// since Receive then decrypts the answer with an AES built from that negative value.
            /// It is positive once the server has assigned one.
            /// </summary>
            protected override long ClientID { get => SQLClientInfo.Select.ExecuteScalar<long>(nameof(ClientInfo.ID)); set => SQLClientInfo.Update().Set(nameof(ClientInfo.ID), value).Execute(); }
            protected override long MessageMaxCount { get => SQLClientInfo.Select.ExecuteScalar<long>(nameof(MessageMaxCount)); set => SQLClientInfo.Update().Set(nameof(MessageMaxCount), value).Execute(); }
            protected override long PackMaxCount { get => SQLClientInfo.Select.ExecuteScalar<long>(nameof(PackMaxCount)); set => SQLClientInfo.Update().Set(nameof(PackMaxCount), value).Execute(); }
            /// <summary>
            /// Holds the plaintext size derived from the server's pack limit, not the raw limit;
            /// ReAddMessage compares stored pack lengths against it to decide whether to re-split.
            /// </summary>
            protected override long PackPlaintextSize { get => SQLClientInfo.Select.ExecuteScalar<long>(nameof(ClientInfo.RSAAESPlainPackSize)); set => SQLClientInfo.Update().Set(nameof(ClientInfo.RSAAESPlainPackSize), value).Execute(); }

            protected override void SetMessageStateNoneSending(long MessageID) { }
            protected override void SetMessageStateSendingPackCount(long MessageID) { }
            protected override void SetMessageStateSending(long MessageID) { }
            protected override void SetMessageStateReceiving(long MessageID, long LeftCount) { }

            /// <summary>
            /// On this side PackCount is 0 while a message waits for its first pack to be accepted
            /// and 2 once pack 0 is accepted. While a response is being collected it is the negated
            /// number of packs still missing, so -1 means only the last one is outstanding.
            /// </summary>
            protected override long GetPackCount(long MessageID) { return SQLMessage.Select.Where(SQL.Param("ID").Equal(MessageID)).ExecuteScalar<long>(nameof(Message.PackCount)); }
            protected override void SetPackCount(long MessageID, long PackCount) { SQLMessage.Update().Set(nameof(PackCount), PackCount).Where(SQL.Param("ID").Equal(MessageID)).Execute(); }

            protected long NewMessageID
            {
                get
                {
                    long Result;
                    // Adds 1 so the ID is never 0, which GetOneNoneSendingMessageID and
                    // GetOneNoneSentPack return for "nothing found"; the loop redraws while a
                    // Message row already matches the candidate.
                    do Result = Random.NextLong(0, long.MaxValue) + 1; while (SQLMessage.Select.Where(SQL.Equal(new Message(Result, 0, 0))).ExecuteCount() != 0);
                    return Result;
                }
            }

            protected void StoreSendPack(long MessageID, IEnumerable<byte> Data, long PackSize = 0)
            {
                // A PackSize of 0 means the size agreed with the server; ReAddMessage passes 0
                // explicitly to get it.
                if (PackSize == 0) PackSize = PackPlaintextSize;
                // Ceiling division: 2500 bytes with PackSize 1000 gives 2 + 1 = 3 packs, covering
                // bytes 0–1000, 1000–2000 and 2000–2500.
                long PackCount = (Data.Count() / PackSize) + (Data.Count() % PackSize == 0 ? 0 : 1);
                // Pack 0 is always written, even for empty data, so every message has a first
                // pack. Every pack starts with Timestamp long.MaxValue, which keeps it out of
                // GetOneNoneSentPack until a lower Timestamp is set.
                SQLSendPack.Insert(new SendPack(MessageID, 0, Data.Sub(0, (int)PackSize).ToArray(), long.MaxValue)).Execute();
                for (var PackID = 1; PackID < PackCount; PackID++) SQLSendPack.Insert(new SendPack(MessageID, PackID, Data.Sub((int)PackSize * PackID, (int)PackSize * (PackID + 1)).ToArray(), long.MaxValue)).Execute();
            }

            /// <summary>
            /// Queues a message with PackCount 0 and the current time, so
            /// GetOneNoneSendingMessageID hands messages out in insertion order.
            /// </summary>
            protected override long AddMessage(IEnumerable<byte> Data)
            {
                long NewID = NewMessageID;
                SQLMessage.Insert(new Message(NewID, 0, NewTimestamp)).Execute();
                StoreSendPack(NewID, Data);
                return NewID;
            }

            /// <summary>
            /// Restarts a message under a fresh ID after a rejection or a new client ID. The row
            /// keeps its Timestamp and so its queue position, but goes back to PackCount 0 and
            /// loses any partly received response.
            /// </summary>
            protected override void ReAddMessage(long MessageID)
            {
                long NewID = NewMessageID;
                SQLMessage.Update().Set(nameof(Message.ID), NewID).Set(nameof(Message.PackCount), 0).Where(SQL.Param("ID").Equal(MessageID)).Execute();
                SQLReceivePack.Delete.Where(SQL.Param("MessageID").Equal(MessageID)).Execute();
                // If the first pack's length differs from the current PackPlaintextSize, the data
                // is rejoined in pack order and split again under the new ID. This happens when
                // the server announced another size, or when the message is one short pack.
                // Otherwise the packs are just moved to the new ID and parked again with
                // long.MaxValue.
                if (SQLSendPack.Select.Where(SQL.Param("MessageID").Equal(MessageID)).Limit(1).Execute(nameof(SendPack.Data)).First().Data.Count() != PackPlaintextSize)
                {
                    var SendPacks = SQLSendPack.Select.Where(SQL.Param("MessageID").Equal(MessageID)).OrderBy(nameof(SendPack.ID)).Asc.Execute(nameof(SendPack.Data));
                    IEnumerable<byte> AllSendData = new byte[0];
                    foreach (SendPack SendPack in SendPacks) AllSendData = AllSendData.Combine(SendPack.Data);
                    StoreSendPack(NewID, AllSendData, 0);
                    // The old packs are removed only after the copy under NewID has been stored
                    // from them.
                    SQLSendPack.Delete.Where(SQL.Param("MessageID").Equal(MessageID)).Execute();
                }
                else
                    SQLSendPack.Update().Set(nameof(SendPack.MessageID), NewID).Set(nameof(SendPack.Timestamp), long.MaxValue).Where(SQL.Param("MessageID").Equal(MessageID)).Execute();
            }

            /// <summary>
            /// Drops a message together with both of its pack sets; Receive calls it once the
            /// response has been delivered.
            /// </summary>
            protected override void RemoveMessage(long MessageID)
            {
                SQLReceivePack.Delete.Where(SQL.Param("MessageID").Equal(MessageID)).Execute();
                SQLSendPack.Delete.Where(SQL.Param("MessageID").Equal(MessageID)).Execute();
                SQLMessage.Delete.Where(SQL.Param("ID").Equal(MessageID)).Execute();
            }

            /// <summary>
            /// Returns any send pack whose Timestamp is at or below Deadline, or (0, 0, null) when
            /// none is due; 0 cannot clash with an ID made by NewMessageID.
            /// </summary>
            protected override (long ID, long PackID, IEnumerable<byte> Data) GetOneNoneSentPack(long Deadline)
            {
                var PackNoneSent = SQLSendPack.Select.Where(SQL.Param("Timestamp").LessOrEqualThan(Deadline)).Limit(1).Execute(nameof(SendPack.MessageID), nameof(SendPack.ID), nameof(SendPack.Data)).FirstOrDefault();
                if (PackNoneSent == null) return (0, 0, null);
                return (PackNoneSent.MessageID, PackNoneSent.ID, PackNoneSent.Data);
            }

            /// <summary>
            /// Receive creates awaited response slots with Timestamp 0 and marks arrived ones
            /// long.MaxValue, so any deadline of 0 or more finds a missing pack.
            /// </summary>
            protected override (long ID, long PackID) GetOneNoneReceivedPack(long Deadline)
            {
                var PackNoneReceived = SQLReceivePack.Select.Where(SQL.Param("Timestamp").LessOrEqualThan(Deadline)).Limit(1).Execute(nameof(ReceivePack.MessageID), nameof(ReceivePack.ID), nameof(ReceivePack.Data)).FirstOrDefault();
                if (PackNoneReceived == null) return (0, 0);
                return (PackNoneReceived.MessageID, PackNoneReceived.ID);
            }

            /// <summary>
            /// Any message whose PackCount is not 0 counts as in progress, whether its request is
            /// still being sent or its response is being collected.
            /// </summary>
            protected override long SendingMessageCount() { return SQLMessage.Select.Where(SQL.Param("PackCount").NotEqual(0)).ExecuteCount(); }
            /// <summary>
            /// Picks the oldest queued message (PackCount 0, lowest Timestamp), or 0 when the queue
            /// is empty.
            /// </summary>
            protected override long GetOneNoneSendingMessageID()
            { return SQLMessage.Select.Where(SQL.Param("PackCount").Equal(0)).OrderBy(nameof(Message.Timestamp)).Asc.Limit(1).Execute(nameof(Message.ID)).FirstOrDefault()?.ID ?? 0L; }

            /// <summary>
            /// In both pack tables Timestamp is when a pack next becomes due; long.MaxValue parks
            /// it.
            /// </summary>
            protected override void SetReceivePackTimestamp(long MessageID, long PackID, long Timestamp) { SQLReceivePack.Update().Set(nameof(ReceivePack.Timestamp), Timestamp).Where(SQL.Param("MessageID").Equal(MessageID).And.Param("ID").Equal(PackID)).Execute(); }
            protected override void SetSendPackTimestamp(long MessageID, long PackID, long Timestamp) { SQLSendPack.Update().Set(nameof(SendPack.Timestamp), Timestamp).Where(SQL.Param("MessageID").Equal(MessageID).And.Param("ID").Equal(PackID)).Execute(); }
            protected override long GetSendPackCount(long MessageID) { return SQLSendPack.Select.Where(SQL.Param("MessageID").Equal(MessageID)).ExecuteCount(); }
            protected override IEnumerable<byte> GetSendPackData(long MessageID, long PackID) { return SQLSendPack.Select.Where(SQL.Param("MessageID").Equal(MessageID).And.Param("ID").Equal(PackID)).ExecuteScalar<byte[]>("Data"); }
            /// <summary>
            /// Concatenates payloads in ascending pack ID, so the data from the response's first
            /// pack comes first.
            /// </summary>
            protected override IEnumerable<byte> GetReceivePackData(long MessageID)
            {
                var ReceivePacks = SQLReceivePack.Select.Where(SQL.Param("MessageID").Equal(MessageID)).OrderBy(nameof(ReceivePack.ID)).Asc.Execute(nameof(ReceivePack.Data));
                IEnumerable<byte> AllReceiveData = new byte[0];
                foreach (ReceivePack SendPack in ReceivePacks) AllReceiveData = AllReceiveData.Combine(SendPack.Data);
                return AllReceiveData;
            }

            public Client
            (
            Action<IEnumerable<byte>> OnSend = null,
            Action<IEnumerable<byte>> OnReceive = null,
            Func<IEnumerable<byte>> AcceptClientData = null,
            SQL SQL = null,
            long MessageSendIntervalMileseconds = 100,
            long MessageTimeoutMileseconds = 60000,
            Crypto.RSAPublic RSA = null,
            Crypto.AES DefaultAES = null,
            long DefaultPackMaxSize = 1048576,
            Random Random = null
            )
            : base(OnSend, OnReceive, AcceptClientData, MessageSendIntervalMileseconds, MessageTimeoutMileseconds, RSA, DefaultAES, Random)
            {
                // Uses the given connection, or one in-memory SQLite database when none is passed;
                // the other tables reuse SQLMessage's connection.
                SQLMessage = (SQL ?? new SQLiteInMemory()).GetTable<Message>();
                SQLClientInfo = SQLMessage.SQL.GetTable<ClientInfo>();
                SQLSendPack = SQLMessage.SQL.GetTable<SendPack>();
                SQLReceivePack = SQLMessage.SQL.GetTable<ReceivePack>();

                // Seeds the settings row: ID 0 starts the key exchange, and the limits stay 0
                // until the server's answer. The plaintext pack size comes from DefaultPackMaxSize
                // until then.
                SQLClientInfo.Insert(new ClientInfo(0, 0, 0, Rsaaes.PackPlaintextSize(DefaultPackMaxSize))).Execute();

                Task.Run(() =>
                {
                    while (!Disposed)
                    {
                        // SleepTime is the time elapsed since the last send attempt; with an
                        // interval of 100 ms and 30 ms elapsed, the else branch sleeps the
                        // remaining 70 ms.
                        var SleepTime = NewTimestamp - LastTrySendTimestamp;
                        if (SleepTime >= MessageSendIntervalMileseconds)
                        {
                            // Shares the lock with Receive so a reply cannot change ClientID or
                            // the tables in the middle of a send round.
                            lock (this)
                            {
                                // Picks the stage from state: with no server RSA key yet it
                                // resends the key request, with a key but no positive ClientID it
                                // asks for an ID, and otherwise it sends stored packs. The first
                                // two are retried only after MessageTimeoutMileseconds without a
                                // send attempt.
                                if (Rsaaes.RSA == null)
                                {
                                    if (NewTimestamp - LastTrySendTimestamp > MessageTimeoutMileseconds)
                                    { OnSend(Rsaaes.Encode()); LastTrySendTimestamp = NewTimestamp; }
                                }
                                else if (ClientID <= 0)
                                {
                                    if (NewTimestamp - LastTrySendTimestamp > MessageTimeoutMileseconds) SendRequestClientID();
                                }
                                else SendStoredMessages();
                            }
                            System.Threading.Thread.Sleep((int)MessageSendIntervalMileseconds);
                        }
                        else
                        {
                            System.Threading.Thread.Sleep((int)(MessageSendIntervalMileseconds - SleepTime));
                        }
                    }
                });
            }

            /// <summary>
            /// Handles one server reply. Any exception is caught and written to Debug, leaving the
            /// reply unanswered, though table writes made before it remain.
            /// </summary>
            public void Receive(IEnumerable<byte> Ciphertext)
            {
                try
                {
                    lock (this)
                    {
                        // With no ID yet, the only expected reply is the server's RSA public key
                        // under the default AES key; storing it moves the send loop on to the ID
                        // request.
                        if (ClientID == 0)
                        {
                            Rsaaes.RSA = new Crypto.RSAPublic(Rsaaes.DefaultAES.Decode(Ciphertext).ToArray());
                            SendRequestClientID();
                            return;
                        }

                        var ClientIDBinary = ClientID.ToByte();
                        // Builds the AES from the 8 bytes of the current ID, the same way the
                        // server's RSAAES.Decode does, so both ends agree on the key.
                        var AES = new Crypto.AESDynamic(ClientIDBinary, ClientIDBinary);
                        
                        var Plaintext = AES.Decode(Ciphertext);

                        // A negative ID means this is the answer to the ID request. It holds four
                        // 8-byte values: new ID, message limit, pack limit and the server's pack
                        // size, which is converted to a plaintext size.
                        if (ClientID < 0)
                        {
                            ClientID = Plaintext.Sub(0, 8).ToLong();
                            MessageMaxCount = Plaintext.Sub(8, 16).ToLong();
                            PackMaxCount = Plaintext.Sub(16, 24).ToLong();
                            PackPlaintextSize = Rsaaes.PackPlaintextSize(Plaintext.Sub(24, 32).ToLong());

                            // Messages with PackCount 0 or more are restarted under new IDs at the
                            // new pack size. Those already collecting a response (negative
                            // PackCount) are reported through FailOnReceive.
                            var WaitingMessages = SQLMessage.Select.Where(SQL.Param("PackCount").MoreThan(-1)).Execute(nameof(Message.ID));
                            foreach (var WaitingMessage in WaitingMessages)
                                ReAddMessage(WaitingMessage.ID);

                            var FailMessages = SQLMessage.Select.Where(SQL.Param("PackCount").LessThan(0)).Execute(nameof(Message.ID));
                            foreach (var FailMessage in FailMessages)
                                FailOnReceive(FailMessage.ID);

                            SendStoredMessages();
                            return;
                        }

                        var MessageID = Plaintext.Sub(0, 8).ToLong();
                        // Message ID 0 is the server's reset answer for an unknown client;
                        // dropping ClientID to 0 makes the send loop request a new ID.
                        if (MessageID == 0)
                        {
                            ClientID = 0;
                            return;
                        }

                        var PackID = Plaintext.Sub(8, 16).ToLong();

                        // Positive message IDs answer packs of an outgoing request.
                        if (MessageID > 0)
                        {
                            // -1 means the server rejected or dropped the message, and unknown IDs
                            // are ignored. A message collecting a response fails, one still being
                            // sent is restarted, and a queued one (PackCount 0) is left as is.
                            if (PackID == -1)
                            {
                                // Reject Messages
                                if (SQLMessage.Select.Where(SQL.Param("ID").Equal(MessageID)).ExecuteCount() == 0) return;
                                long PackCount = GetPackCount(MessageID);
                                if (PackCount < 0) FailOnReceive(MessageID);
                                else if (PackCount > 0) ReAddMessage(MessageID);
                                SendStoredMessages();
                                return;
                            }
                            else if (PackID == -2) PackID = 0;
                            else if (PackID < 0) return;
                            // -2 comes when the server already holds the first pack and is treated
                            // as acceptance of pack 0; other negative values are ignored. The
                            // acknowledged pack is then parked with long.MaxValue so it is not
                            // resent.
                            SQLSendPack.Update().Set(nameof(SendPack.Timestamp), long.MaxValue).Where(SQL.Param("MessageID").Equal(MessageID).And.Param("ID").Equal(PackID)).Execute();
                            // Acceptance of pack 0 makes every remaining pack due at once
                            // (Timestamp 0) and sets PackCount to 2, marking the message as being
                            // sent.
                            if (PackID == 0)
                            {
                                SQLSendPack.Update().Set(nameof(SendPack.Timestamp), 0).Where(SQL.Param("MessageID").Equal(MessageID).And.Param("ID").NotEqual(0)).Execute();
                                SetPackCount(MessageID, 2);
                            }
                            SendStoredMessages();
                            return;
                        }

                        // Only negative message IDs reach this point, since 0 and positive IDs
                        // returned above; the response payload follows the 16-byte header.
                        var DecodeData = Plaintext.Sub(16, -1);
                        if (MessageID < 0)
                        {
                            MessageID = -MessageID;
                            if (PackID == 0) return;

                            // A pack ID below -1 opens a multi-pack response and carries the
                            // negated pack count. For 3 packs, pack 0 is stored as arrived and
                            // packs 1 and 2 are created empty with Timestamp 0. The request's send
                            // packs are parked and PackCount becomes -3 + 1 = -2.
                            if (PackID < -1)
                            {
                                if (GetPackCount(MessageID) != 0)
                                {
                                    // Accept & Agree
                                    PackID = -PackID;
                                    SQLReceivePack.Delete.Insert(new ReceivePack(MessageID, 0, DecodeData.ToArray(), long.MaxValue)).Execute();
                                    for (long Index = 1; Index < PackID; Index++) SQLReceivePack.Insert(new ReceivePack(MessageID, Index, new byte[0], 0)).Execute();
                                    SQLSendPack.Update().Set(nameof(SendPack.Timestamp), long.MaxValue).Where(SQL.Param(nameof(SendPack.MessageID)).Equal(MessageID)).Execute();
                                    SetPackCount(MessageID, -PackID + 1);
                                }
                                return;
                            }

                            IEnumerable<byte> Result = null;
                            // -1 is a response that fits in one pack; it is used only while the
                            // message still has a nonzero PackCount.
                            if (PackID == -1) { if (GetPackCount(MessageID) != 0) Result = DecodeData; }
                            else if (SQLReceivePack.Select.Where(SQL.Equal(new SendPack(MessageID, PackID, null, 0)).And.Param("Timestamp").NotEqual(long.MaxValue)).ExecuteCount() > 0)
                            {
                                // A later pack counts only if its slot exists and is still
                                // awaited, which drops duplicates and packs of unknown messages.
                                // PackCount then rises by one until it reaches -1. With 3 packs,
                                // the first later pack moves -2 to -1, and the second finds -1 and
                                // assembles the response.
                                SQLReceivePack.Update(new ReceivePack(MessageID, PackID, DecodeData.ToArray(), long.MaxValue)).Execute();
                                long LeftCount = GetPackCount(MessageID);
                                if (LeftCount != -1) { SetPackCount(MessageID, LeftCount + 1); return; }
                                Result = GetReceivePackData(MessageID);
                            }
                            if (Result != null)
                            {
                                // Finished Receive
                                try
                                {
                                    // OnReceive runs inside the lock; an exception it throws is
                                    // logged, and the message is removed either way.
                                    OnReceive?.Invoke(Result);
                                }
                                catch (Exception Exception)
                                {
                                    Debug.WriteLine(Exception.ToString());
                                }
                                RemoveMessage(MessageID);
                                SendStoredMessages();
                                return;
                            }
                        }
                    }
                }
                catch (Exception Exception)
                {
                    System.Diagnostics.Debug.WriteLine(Exception.ToString());
                }
            }

            /// <summary>
            /// Single settings row; RSAAESPlainPackSize is the column behind PackPlaintextSize.
            /// </summary>
            public class ClientInfo
            {
                [SQL.PrimaryKey]
                public long ID { get; set; } = 0;
                public long MessageMaxCount { get; protected set; } = 0;
                public long PackMaxCount { get; protected set; } = 0;
                public long RSAAESPlainPackSize { get; protected set; } = 0;

                public ClientInfo(long ID, long MessageMaxCount, long PackMaxCount, long RSAAESPlainPackSize)
                {
                    this.ID = ID;
                    this.MessageMaxCount = MessageMaxCount;
                    this.PackMaxCount = PackMaxCount;
                    this.RSAAESPlainPackSize = RSAAESPlainPackSize;
                }
            }

            /// <summary>
            /// Queue entry of an outgoing request: PackCount holds its stage as described at
            /// GetPackCount, and Timestamp its place in the queue.
            /// </summary>
            public class Message
            {
                [SQL.PrimaryKey]
                public long ID { get; set; } = 0;
                public long PackCount { get; set; } = 0;
                public long Timestamp { get; set; } = 0;

                public Message() { }
                public Message(long ID, long PackCount, long Timestamp)
                {
                    this.ID = ID;
                    this.PackCount = PackCount;
                    this.Timestamp = Timestamp;
                }
            }

            /// <summary>
            /// One slice of a request, keyed by message ID and pack ID; Timestamp is when it is
            /// next due, long.MaxValue meaning parked or accepted.
            /// </summary>
            public class SendPack
            {
                [SQL.PrimaryKey]
                public long MessageID { get; protected set; } = 0;
                [SQL.PrimaryKey]
                public long ID { get; protected set; } = 0;
                public byte[] Data { get; protected set; } = null;
                public long Timestamp { get; protected set; } = 0;

                public SendPack() { }
                public SendPack(long MessageID, long ID, byte[] Data, long Timestamp)
                {
                    this.MessageID = MessageID;
                    this.ID = ID;
                    this.Data = Data;
                    this.Timestamp = Timestamp;
                }
            }

            /// <summary>
            /// One slice of a response; Timestamp 0 marks a slot still awaited and long.MaxValue
            /// one that has arrived.
            /// </summary>
            public class ReceivePack
            {
                [SQL.PrimaryKey]
                public long MessageID { get; protected set; } = 0;
                [SQL.PrimaryKey]
                public long ID { get; protected set; } = 0;
                public byte[] Data { get; protected set; } = null;
                public long Timestamp { get; protected set; } = 0;

                public ReceivePack() { }
                public ReceivePack(long MessageID, long ID, byte[] Data, long Timestamp)
                {
                    this.MessageID = MessageID;
                    this.ID = ID;
                    this.Data = Data;
                    this.Timestamp = Timestamp;
                }
            }
        }
    }
}
