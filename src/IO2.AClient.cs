/*
 * Encrypts and decrypts client traffic using the client ID as the key. For a nonzero ID, one RSA
 * block carries the 8 ID bytes plus as much plaintext as fits. The rest is AES-encrypted with a
 * key and IV made from those same ID bytes, while ID zero uses the default AES.
 */
using System;
using System.Linq;
using zaldarel;

namespace zaldarel {
	public partial class IO2 {
		public abstract class AClient {
			protected AClient() { }
			public class RSAAES {
				public Crypto.RSAPublic RSA;
				public Crypto.AES DefaultAES;
				public RSAAES( Crypto.RSAPublic RSA = null, Crypto.AES DefaultAES = null ) {
					this.RSA = RSA;
					this.DefaultAES = DefaultAES ?? new Crypto.AESDynamic( "zaldarel" );
				}
				//ClientID, Data
				public System.Collections.Generic.IEnumerable<byte> Encode( long ClientID = 0, System.Collections.Generic.IEnumerable<byte> Plaintext = null ) {
					// For ID zero only the value 0 is encoded and Plaintext is ignored.
					if ( ClientID == 0 )
						return DefaultAES.Encode( 0L );
					var clientIDByte = ClientID.ToByte();
					var aes = new Crypto.AESDynamic( clientIDByte, clientIDByte );
					var headerSize = 8;
					// With PlaintextByteSize 100, len is 92, so a 150-byte plaintext sends 92
					// bytes by RSA and the other 58 by AES.
					var len = RSA.PlaintextByteSize - headerSize;
					if ( Plaintext == null ) {
						return RSA.Encode( clientIDByte );
					} else if ( Plaintext.Count() <= len ) {
						return RSA.Encode( clientIDByte.Combine( Plaintext ) );
					} else {
						return RSA.Encode( clientIDByte.Combine( Plaintext.Sub( 0, len ) ) ).Combine( aes.Encode( Plaintext.Sub( len ) ) );
					}
				}
				//Data
				public System.Collections.Generic.IEnumerable<byte> Decode( long ClientID, System.Collections.Generic.IEnumerable<byte> Ciphertext ) {
					// Any failure is logged to Debug and yields null.
					try {
						if ( ClientID == 0 )
							return DefaultAES.Decode( Ciphertext );
						var clientIDByte = ClientID.ToByte();
						var aes = new Crypto.AESDynamic( clientIDByte, clientIDByte );
						return aes.Decode( Ciphertext );
					} catch ( Exception e ) { System.Diagnostics.Debug.WriteLine( e.ToString() ); return null; }
				}
			}
		}
	}
}
