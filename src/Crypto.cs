using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace zaldarel
{
    /// <summary>
    /// RSA key exchange and length-preserving AES (CFB8, no padding) used by the messaging protocols.
    /// </summary>
    public static class Crypto
    {
        public static IEnumerable<byte> Encode<T>(this AES aes, T value) => aes.Encode(Binary.ToByte(value, typeof(T)));

        public class RSAPublic
        {
            protected System.Security.Cryptography.RSA Key;
            protected RSAEncryptionPadding Padding;
            protected RSAPublic(RSAEncryptionPadding Padding) => this.Padding = Padding ?? RSAEncryptionPadding.OaepSHA1;
            public RSAPublic(IEnumerable<byte> PublicKeyBinary, RSAEncryptionPadding Padding = null) : this(Padding)
            {
                Key = System.Security.Cryptography.RSA.Create();
                Key.ImportRSAPublicKey(PublicKeyBinary.ToArray(), out _);
            }
            public int CiphertextByteSize => Key.KeySize / 8;
            /// <summary>
            /// The room for plaintext is the key's bytes less the padding overhead. PKCS#1 v1.5
            /// takes 11 bytes and OAEP takes twice the hash length plus 2. A 1024-bit key with
            /// OAEP-SHA1 allows 128 − 40 − 2 = 86 bytes.
            /// </summary>
            public int PlaintextByteSize => Padding == RSAEncryptionPadding.Pkcs1 ? CiphertextByteSize - 11
                : CiphertextByteSize - 2 * Padding.OaepHashAlgorithm.Name switch { "SHA256" => 32, "SHA384" => 48, "SHA512" => 64, _ => 20 } - 2;
            public IEnumerable<byte> Encode(IEnumerable<byte> plaintext) => Key.Encrypt(plaintext.ToArray(), Padding);
        }

        public class RSA : RSAPublic
        {
            /// <summary>
            /// The private side always uses the default OAEP-SHA1, so a peer's RSAPublic must also
            /// be built without a padding for the two to agree. An imported key replaces the
            /// generated one, and its size overrides KeySize.
            /// </summary>
            public RSA(int KeySize = 1024, IEnumerable<byte> PrivateKeyBinary = null) : base((RSAEncryptionPadding)null)
            {
                Key = System.Security.Cryptography.RSA.Create(KeySize);
                if (PrivateKeyBinary != null) Key.ImportPkcs8PrivateKey(PrivateKeyBinary.ToArray(), out _);
            }
            public byte[] PublicKeyBinary => Key.ExportRSAPublicKey();
            public IEnumerable<byte> Decode(IEnumerable<byte> ciphertext) => Key.Decrypt(ciphertext.ToArray(), Padding);
        }

        public class AES
        {
            public const int BlockSize = 16;
            protected readonly Aes Aes = System.Security.Cryptography.Aes.Create();
            protected byte[] IV;
            protected AES() { }
            /// <summary>
            /// CFB with 8-bit feedback and no padding keeps ciphertext the same length as
            /// plaintext. Every call starts again at the stored IV.
            /// </summary>
            public IEnumerable<byte> Encode(IEnumerable<byte> plaintext) => plaintext == null ? null : Aes.EncryptCfb(plaintext.ToArray(), IV, PaddingMode.None, 8);
            public IEnumerable<byte> Decode(IEnumerable<byte> ciphertext) => ciphertext == null ? null : Aes.DecryptCfb(ciphertext.ToArray(), IV, PaddingMode.None, 8);
        }

        /// <summary>
        /// AES whose key and IV are derived by hashing material of any length, so both ends agree.
        /// </summary>
        public class AESDynamic : AES
        {
            public AESDynamic(string Key, string IV = null) : this(Encoding.UTF8.GetBytes(Key), Encoding.UTF8.GetBytes(IV ?? Key)) { }
            public AESDynamic(IEnumerable<byte> Key, IEnumerable<byte> IV)
            {
                // SHA-256 gives a 32-byte AES key and MD5 a 16-byte IV matching BlockSize,
                // whatever the length of the input.
                Aes.Key = SHA256.HashData(Key.ToArray());
                this.IV = MD5.HashData(IV.ToArray());
            }
        }
    }
}
