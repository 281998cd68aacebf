/*
 * Keeps outgoing messages in subclass-provided storage and sends them one pack at a time through
 * an encoder that prefixes the client ID. Send stores the data, then runs a send pass only when an
 * RSA key is set and ClientID is positive. Each pass is throttled by LastTrySendTimestamp. It
 * first asks the peer to resend one overdue incoming pack. Otherwise it resends one overdue
 * outgoing pack and, while under MessageMaxCount, opens a new message with its first pack. RSAAES
 * does the byte encoding for every send.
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
        public abstract class AClient
        {
            /// <summary>
            /// Produces the payload attached to the client ID request; it defaults to an empty
            /// array.
            /// </summary>
            protected Func<IEnumerable<byte>> AcceptClientData;
            protected Action<IEnumerable<byte>> OnSend;
            protected Action<IEnumerable<byte>> OnReceive;
            protected long MessageSendIntervalMileseconds;
            protected long MessageTimeoutMileseconds;
            protected RSAAES Rsaaes;
            protected Random Random;
            protected bool Disposed;

            /// <summary>
            /// Set to the negation of a new random ID by SendRequestClientID, and Send transmits
            /// only while it is above zero.
            /// </summary>
            protected abstract long ClientID { get; set; }
            protected abstract long MessageMaxCount { get; set; }
            protected abstract long PackMaxCount { get; set; }
            protected abstract long PackPlaintextSize { get; set; }

            /// <summary>
            /// Deadline is the current time minus MessageTimeoutMileseconds; callers treat an
            /// all-zero result with null data as nothing due.
            /// </summary>
            protected abstract (long ID, long PackID, IEnumerable<byte> Data) GetOneNoneSentPack(long Deadline);
            protected abstract (long ID, long PackID) GetOneNoneReceivedPack(long Deadline);
            protected abstract long SendingMessageCount();
            protected abstract long GetOneNoneSendingMessageID();
            protected abstract void SetReceivePackTimestamp(long MessageID, long PackID, long Timestamp);
            protected abstract void SetSendPackTimestamp(long MessageID, long PackID, long Timestamp);
            protected abstract long GetSendPackCount(long MessageID);
            protected abstract IEnumerable<byte> GetSendPackData(long MessageID, long PackID);
            protected abstract IEnumerable<byte> GetReceivePackData(long MessageID);
            protected abstract long AddMessage(IEnumerable<byte> Data);
            protected abstract void ReAddMessage(long MessageID);
            protected abstract void RemoveMessage(long MessageID);
            protected abstract void SetMessageStateNoneSending(long MessageID);
            protected abstract void SetMessageStateSendingPackCount(long MessageID);
            protected abstract void SetMessageStateSending(long MessageID);
            protected abstract void SetMessageStateReceiving(long MessageID, long LeftCount);
            protected abstract void SetPackCount(long MessageID, long PackCount);
            protected abstract long GetPackCount(long MessageID);

            protected long NewTimestamp { get => DateTime.UtcNow.ToTimestampMilliseconds(); }
            /// <summary>
            /// Zero lets the first send pass through the throttle.
            /// </summary>
            protected long LastTrySendTimestamp = 0;

            public AClient
            (
            Action<IEnumerable<byte>> OnSend = null,
            Action<IEnumerable<byte>> OnReceive = null,
            Func<IEnumerable<byte>> AcceptClientData = null,
            long MessageSendIntervalMileseconds = 100,
            long MessageTimeoutMileseconds = 60000,
            Crypto.RSAPublic RSA = null,
            Crypto.AES DefaultAES = null,
            Random Random = null
            )
            {
                this.AcceptClientData = AcceptClientData ?? (() => new byte[0]);
                // Wraps the caller's callback so each transmission runs on a thread-pool task and
                // a null callback is skipped.
                this.OnSend = (IEnumerable<byte> data) => Task.Run(() => OnSend?.Invoke(data));
                this.OnReceive = OnReceive;
                this.MessageSendIntervalMileseconds = MessageSendIntervalMileseconds;
                this.MessageTimeoutMileseconds = MessageTimeoutMileseconds;
                Rsaaes = new RSAAES(RSA, DefaultAES);
                this.Random = Random ?? new Random();
                LastTrySendTimestamp = 0;
                Disposed = false;
            }

            protected void SendRequestClientID()
            {
                long RequestClientID = -IO.BreakPointClient.NewRandomID();
                // With a nonzero ID, Encode needs Rsaaes.RSA to be set.
                OnSend(Rsaaes.Encode(RequestClientID, AcceptClientData()));
                ClientID = RequestClientID;
                LastTrySendTimestamp = NewTimestamp;
            }

            protected void SendStoredMessages()
            {
                // Throttle: with an interval of 100, a last try at 1000 and now at 1050, the gap
                // is 50 and the pass is skipped.
                if ((NewTimestamp - LastTrySendTimestamp) < MessageSendIntervalMileseconds) return;

                // Example: at time 70000 with a 60000 timeout, packs stamped before 10000 count as
                // overdue.
                long PackDeadLine = NewTimestamp - MessageTimeoutMileseconds;

                (var PackNoneReceived_MessageID, var PackNoneReceived_PackID) = GetOneNoneReceivedPack(PackDeadLine);
                if (PackNoneReceived_MessageID != 0 || PackNoneReceived_PackID != 0)
                {
                    // A negated message ID marks this as a resend request for the given pack.
                    // Re-stamping the pack keeps it from being requested again until another
                    // timeout passes.
                    OnSend(Rsaaes.Encode(ClientID, (-PackNoneReceived_MessageID).ToByte().Combine(PackNoneReceived_PackID.ToByte())));
                    SetReceivePackTimestamp(PackNoneReceived_MessageID, PackNoneReceived_PackID, NewTimestamp);
                    LastTrySendTimestamp = NewTimestamp;
                }
                else
                {
                    (var PackNoneSent_MessageID, var PackNoneSent_PackID, var PackNoneSent_Data) = GetOneNoneSentPack(PackDeadLine);
                    if (PackNoneSent_MessageID != 0 || PackNoneSent_PackID != 0 || PackNoneSent_Data != null)
                    {
                        // Resends an overdue outgoing pack as message ID, pack ID, then data, and
                        // restamps it.
                        OnSend(Rsaaes.Encode(ClientID, PackNoneSent_MessageID.ToByte().Combine(PackNoneSent_PackID.ToByte().Combine(PackNoneSent_Data))));
                        SetSendPackTimestamp(PackNoneSent_MessageID, PackNoneSent_PackID, NewTimestamp);
                        LastTrySendTimestamp = NewTimestamp;
                    }

                    // Caps how many messages are in flight. This check runs even after a resend,
                    // so one pass can send twice.
                    if (SendingMessageCount() >= MessageMaxCount) return;

                    long NewSendMessageID = GetOneNoneSendingMessageID();
                    if (NewSendMessageID != 0)
                    {
                        // Opens a new message. The header is the message ID, the negated total
                        // pack count, then pack 0's data. For message 7 with 3 packs, that is 7,
                        // -3 and the first pack.
                        SetSendPackTimestamp(NewSendMessageID, 0, NewTimestamp);
                        long PackCount = GetSendPackCount(NewSendMessageID);
                        SetPackCount(NewSendMessageID, 1);
                        var Data = GetSendPackData(NewSendMessageID, 0);
                        OnSend(Rsaaes.Encode(ClientID, NewSendMessageID.ToByte().Combine((-PackCount).ToByte().Combine(Data))));
                        LastTrySendTimestamp = NewTimestamp;
                    }
                }
            }

            /// <summary>
            /// Exceptions from the receive callback are caught and written to debug output, so
            /// RemoveMessage still runs.
            /// </summary>
            protected void FailOnReceive(long MessageID)
            {
                try
                {
                    OnReceive?.Invoke(null);
                }
                catch (Exception Exception)
                {
                    System.Diagnostics.Debug.WriteLine(Exception.ToString());
                }
                RemoveMessage(MessageID);
            }

            public void Send(IEnumerable<byte> Data)
            {
                // The message is stored even when no RSA key or positive ClientID exists yet. A
                // later send pass picks it up.
                lock (this)
                {
                    AddMessage(Data);
                    if (Rsaaes.RSA == null) return;
                    if (ClientID <= 0) return;
                    SendStoredMessages();
                }
            }

            public void Dispose()
            {
                // Only sets the flag.
                Disposed = true;
            }

            public class RSAAES
            {
                /// <summary>
                /// May be null; Encode with a nonzero client ID reads its sizes and encrypts with
                /// it.
                /// </summary>
                public Crypto.RSAPublic RSA;
                public Crypto.AES DefaultAES;

                public RSAAES(Crypto.RSAPublic RSA = null, Crypto.AES DefaultAES = null)
                {
                    this.RSA = RSA;
                    this.DefaultAES = DefaultAES ?? new Crypto.AESDynamic("zaldarel");
                }

                public IEnumerable<byte> Encode(long ClientID = 0, IEnumerable<byte> Plaintext = null)
                {
                    // A zero ID ignores the plaintext and returns DefaultAES's encoding of 0L.
                    if (ClientID == 0) return DefaultAES.Encode(0L);
                    var ClientIDBinary = ClientID.ToByte();
                    // The AES instance is built from the client ID bytes, passed as both
                    // constructor arguments, so Decode can rebuild it from the ID alone.
                    var AES = new Crypto.AESDynamic(ClientIDBinary, ClientIDBinary);

                    // Eight bytes of RSA capacity are reserved for the long ID prefix. If
                    // PlaintextByteSize is 117, a 200-byte plaintext puts its first 109 bytes in
                    // the RSA block and the part from offset 109 goes through AES.
                    int RSAMaxInputByteCount = RSA.PlaintextByteSize - 8;
                    if (Plaintext == null) return RSA.Encode(ClientIDBinary);
                    else if (Plaintext.Count() <= RSAMaxInputByteCount) return RSA.Encode(ClientIDBinary.Combine(Plaintext));
                    else return RSA.Encode(ClientIDBinary.Combine(Plaintext.Sub(0, RSAMaxInputByteCount))).Combine(AES.Encode(Plaintext.Sub(RSAMaxInputByteCount, -1)));
                }

                public IEnumerable<byte> Decode(long ClientID, IEnumerable<byte> Ciphertext)
                {
                    try
                    {
                        // A zero ID uses DefaultAES; otherwise the ID-derived AES is used. Any
                        // failure is logged and returns null.
                        if (ClientID == 0) return DefaultAES.Decode(Ciphertext);

                        var ClientIDBinary = ClientID.ToByte();
                        var AES = new Crypto.AESDynamic(ClientIDBinary, ClientIDBinary);

                        return AES.Decode(Ciphertext);
                    }
                    catch (Exception Exception)
                    {
                        Debug.WriteLine(Exception.ToString());
                        return null;
                    }
                }

                public long PackPlaintextSize(long PackSize)
                {
                    // Without a key, a fresh 1024-bit key supplies the sizes.
                    var RSA = this.RSA ?? new Crypto.RSA(1024);
                    // Packs smaller than one RSA ciphertext are raised to that size, so the result
                    // is at least the RSA plaintext capacity minus 24.
                    if (PackSize < RSA.CiphertextByteSize) PackSize = RSA.CiphertextByteSize;

                    // Space beyond the RSA ciphertext is rounded down to whole AES blocks, then 16
                    // and 8 bytes are subtracted. Example: pack 1000, ciphertext 128, plaintext
                    // 117 and block 16 gives an extra 872, remainder 8, so 117 + 872 - 8 - 16 - 8
                    // = 957.
                    return RSA.PlaintextByteSize + PackSize - RSA.CiphertextByteSize - (PackSize - RSA.CiphertextByteSize) % Crypto.AES.BlockSize - 16 - 8;
                }
            }
        }
    }
}
