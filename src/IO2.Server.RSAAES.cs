/*
 * Decrypts incoming packets on the server into a Pack plus the AES instance used. The ciphertext
 * length picks the path. Anything shorter than one RSA block is decrypted with the default AES
 * alone, and exactly one block with RSA alone. Anything longer has its first block decrypted with
 * RSA and its tail with AES.
 */
using System;
using System.Linq;
using zaldarel;

namespace zaldarel {
	public partial class IO2 {
		public partial class Server {
			public class RSAAES {
				public Crypto.RSA RSA;
				protected Crypto.AES DefaultAES;
				public RSAAES( Crypto.RSA RSA = null, Crypto.AES DefaultAES = null ) {
					this.RSA = RSA ?? new Crypto.RSA();
					this.DefaultAES = DefaultAES ?? new Crypto.AESDynamic( "zaldarel" );
				}
				//ClientID, MessageID, ID, Data
				public (Pack, Crypto.AES) Decode( System.Collections.Generic.IEnumerable<byte> Ciphertext ) {
					try {
						var ciphertextByteSize = RSA.CiphertextByteSize;
						System.Collections.Generic.IEnumerable<byte> plaintext, ciphertext2 = null;
						if ( Ciphertext.Count() < ciphertextByteSize )
							plaintext = DefaultAES.Decode( Ciphertext );
						else if ( Ciphertext.Count() == ciphertextByteSize ) {
							plaintext = RSA.Decode( Ciphertext );
							ciphertext2 = null;
						} else {
							plaintext = RSA.Decode( Ciphertext.Sub( 0, ciphertextByteSize ) );
							ciphertext2 = Ciphertext.Sub( ciphertextByteSize );
						}
						// The first 8 plaintext bytes are the client ID, and for a nonzero ID they
						// also form the AES key and IV, matching the client side.
						var clientIDByte = plaintext.Sub( 0, 8 );

						var clientID = clientIDByte.FromByte<long>();
						Crypto.AES aes;
						if ( clientID == 0 )
							aes = DefaultAES;
						else
							aes = new Crypto.AESDynamic( clientIDByte, clientIDByte );

						if ( clientID > 0 ) { // recv pack (clientID + messageID + packID + data)
							return (
								new Pack( clientID, plaintext.Sub( 8, 16 ).FromByte<long>(), plaintext.Sub( 16, 24 ).FromByte<long>(), plaintext.Sub( 24 ).Combine( aes.Decode( ciphertext2 ) ).ToArray() ),
								aes
							);
						} else {//0, {clientID}=0, {size,count,data}
							// Zero or negative IDs give a Pack with message and pack IDs 0 and
							// data taken from offset 8.
							return (
								new Pack( clientID, 0, 0, plaintext.Sub( 8 ).Combine( aes.Decode( ciphertext2 ) ).ToArray() ),
								aes
							);
						}
					} catch ( Exception e ) { System.Diagnostics.Debug.WriteLine( e.ToString() ); }
					// Any exception is logged to Debug, and both values come back null.
					return ( null, null );
				}

			}
		}
	}
}
