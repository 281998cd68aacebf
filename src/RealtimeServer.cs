/*
 * Runs a session layer over an encrypted request channel. Each incoming ciphertext goes through
 * RSAAES.Decode, which returns a client ID, the plaintext and the AES used for the reply. Receive
 * then acts on that ID: it hands out the public key, registers a new client, or passes data to
 * OnReceive. Live clients sit in a shared map from ID to last-seen time, guarded by lock(this). A
 * background loop started by the constructor prunes that map until Dispose is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace zaldarel
{
    /// <summary>このクラスは古い規格です○HttpServerに移行してください◎</summary>
    public class HttpOld { public HttpOld() { }

        /// <summary>このクラスは古い規格です○HttpServerに移行してください◎</summary>
        public class RealtimeServer
        {
            /// <summary>このクラスは古い規格です○HttpServerに移行してください◎</summary>
            public RSAAES Rsaaes;
            protected Func<IEnumerable<byte>, long, bool> OnOpen;
            protected Action<IEnumerable<byte>, long> OnReceive;
            protected Action<long> OnClose;
            protected Random Random;
            private readonly System.Security.Cryptography.RandomNumberGenerator IdGenerator;

            protected bool Disposed;
            protected long AESPlainPackSize;
            /// <summary>
            /// Maps each live client ID to its last-seen time from NewTimestamp. Receive adds and
            /// refreshes entries and the timeout loop removes them, all under lock(this).
            /// </summary>
            protected Dictionary<long, long> Client;

            public static long NewTimestamp => DateTime.UtcNow.ToTimestampMilliseconds();

            public RealtimeServer(Func<IEnumerable<byte>, long, bool> OnOpen = null, Action<IEnumerable<byte>, long> OnReceive = null, Action<long> OnClose = null
                , Crypto.RSA RSA = null, Crypto.AES DefaultAES = null
                , Random Random = null
                , int ClientTimeoutMilesecond = 10 * 60 * 1000, int TimeoutCheckIntervalMilesecond = 30 * 1000)
            {
                Rsaaes = new RSAAES(RSA, DefaultAES);
                this.OnOpen = OnOpen ?? ((a, b) => true);
                this.OnReceive = OnReceive;
                this.OnClose = OnClose;
                // A system random generator is created only when no Random is passed. Otherwise
                // IdGenerator stays null and new IDs come from the given Random.
                IdGenerator = Random == null ? System.Security.Cryptography.RandomNumberGenerator.Create() : null;
                this.Random = Random ?? new Random();
                Client = new Dictionary<long, long>();
                Disposed = false;

                Task.Run(() => { while (!Disposed)
                 {
                        lock (this)
                        {
                            // A client is dropped once its last-seen time is older than now minus
                            // the timeout. With the defaults of 10 minutes and a 30-second check,
                            // a client can stay up to about 10.5 minutes. The loop stops at most
                            // one interval after Dispose sets the flag.
                            var time = NewTimestamp - ClientTimeoutMilesecond;
                            foreach (var item in Client.ToArray()) if (item.Value < time) { Client.Remove(item.Key); this.OnClose?.Invoke(item.Key); }
                        }
                     System.Threading.Thread.Sleep(TimeoutCheckIntervalMilesecond);
                 } });
            }

            public IEnumerable<byte> Receive(IEnumerable<byte> Ciphertext, Action<IEnumerable<byte>> Sender)
            {
                try
                {
                    var RSAAESInfo = Rsaaes.Decode(Ciphertext);
                    var ClientID = RSAAESInfo.Item1;
                    var PlainBytes = RSAAESInfo.Item2;
                    var AES = RSAAESInfo.Item3;

                    // ID 0 asks for the server's RSA public key. It is sent back under the AES
                    // that Decode picks for ID 0, which is DefaultAES.
                    if (ClientID == 0) return AES.Encode(Rsaaes.RSA.PublicKeyBinary);

                    // A negative ID asks for a new session. A fresh positive ID not yet in Client
                    // is reserved under the lock before OnOpen runs, so two concurrent opens can't
                    // get the same ID.
                    if (ClientID < 0)
                    {
                        bool isSuccess;
                        long id;
                        lock (this)
                        {
                            do id = IdGenerator != null ? NextGeneratedId() : Extension.NextLong(Random, 0, long.MaxValue) + 1; while (Client.ContainsKey(id));
                            Client.Add(id, NewTimestamp);
                        }

                        // OnOpen runs outside the lock. If it returns false, the reserved ID is
                        // removed and no reply is sent.
                        isSuccess = OnOpen(PlainBytes, id);

                        if (!isSuccess) { lock (this) { Client.Remove(id); } return null; }

                        /// OnOpen成功時にClientIDを返す。
                        return AES.Encode(Binary.ToByte(id));
                    }
                    else
                    {
                        lock (this)
                        {
                            // An unknown or expired positive ID gets an encoded 0 back and is not
                            // passed on. A known ID has its last-seen time refreshed before
                            // OnReceive runs.
                            if (!Client.ContainsKey(ClientID)) return AES.Encode(Binary.ToByte(0L));
                            Client[ClientID] = NewTimestamp;
                        }
                        OnReceive?.Invoke(PlainBytes, ClientID);
                    }
                }
                catch (Exception e) { System.Diagnostics.Debug.WriteLine(e.ToString()); }
                // Data messages, refused opens and any exception all end here with null, which
                // means no reply.
                return null;
            }

            /// <summary>
            /// Masking off the sign bit keeps the value in 0..long.MaxValue, and the loop rejects
            /// 0. The result is therefore always between 1 and long.MaxValue and never equals the 0
            /// or negative IDs that Receive treats as requests.
            /// </summary>
            private long NextGeneratedId()
            {
                var bytes = new byte[8];
                long value;
                do
                {
                    IdGenerator.GetBytes(bytes);
                    value = BitConverter.ToInt64(bytes, 0) & long.MaxValue;
                } while (value == 0);
                return value;
            }

            public void Dispose() { Disposed = true; }

            /// <summary>このクラスは古い規格です○HttpServerに移行してください◎</summary>
            public class RSAAES
            {
                public Crypto.RSA RSA;
                protected Crypto.AES DefaultAES;

                public RSAAES(Crypto.RSA RSA = null, Crypto.AES DefaultAES = null)
                {
                    this.RSA = RSA ?? new Crypto.RSA(1024);
                    this.DefaultAES = DefaultAES ?? new Crypto.AESDynamic("zaldarel", default);
                }

                public (long ClientID, IEnumerable<byte> Plain, Crypto.AES AES) Decode(IEnumerable<byte> Ciphertext)
                {
                    try
                    {
                        // The message length picks the scheme. A message shorter than one RSA
                        // block is decrypted whole with DefaultAES, exactly one block uses RSA
                        // alone, and a longer one splits into an RSA block and an AES tail. For
                        // example, with a 128-byte block a 200-byte message splits into 128 and 72
                        // bytes.
                        var rsaSplitIndex = RSA.CiphertextByteSize;
                        IEnumerable<byte> RSADecoded;
                        IEnumerable<byte> otherCiphertext = null;
                        if (Ciphertext.Count() < rsaSplitIndex) RSADecoded = DefaultAES.Decode(Ciphertext);
                        else if (Ciphertext.Count() == rsaSplitIndex) RSADecoded = RSA.Decode(Ciphertext);
                        else
                        {
                            RSADecoded = RSA.Decode(Ciphertext.Sub(0, rsaSplitIndex));
                            otherCiphertext = Ciphertext.Sub(rsaSplitIndex);
                        }
                        // The first 8 decrypted bytes are the client ID. The AES for the tail and
                        // for the reply is DefaultAES for ID 0, and otherwise is built from those
                        // same 8 bytes.
                        var clientIDBytes = RSADecoded.Sub(0, 8);
                        var ClientID = Binary.FromByte<long>(clientIDBytes);
                        Crypto.AES AES;
                        if (ClientID == 0) AES = DefaultAES;
                        else AES = new Crypto.AESDynamic(clientIDBytes, clientIDBytes);

                        // The plaintext is the rest of the RSA part followed by the decrypted
                        // tail, copied into an array.
                        return (ClientID, (RSADecoded.Sub(8).Combine(AES.Decode(otherCiphertext))).ToArray(), AES);
                    }
                    catch (Exception e) { System.Diagnostics.Debug.WriteLine(e.ToString()); }
                    // On any failure the default tuple is returned, with ID 0 and a null AES.
                    return default;
                }
            }
        }
    }
}
