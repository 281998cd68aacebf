/*
 * Accepts packed messages from clients, reassembles them and passes each complete request to
 * OnReceive. The reply is stored as packs that clients fetch one by one, all kept in SQL tables
 * keyed by client and message ID. Receive handles one ciphertext per call and returns the
 * encrypted answer, or null for no answer. A background task expires idle clients, stalled uploads
 * and replies that take too long. Table work runs under lock(this), but OnReceive runs outside the
 * lock so long requests don't block other clients.
 */
using System;
using System.Linq;
using zaldarel;

namespace zaldarel {
	public partial class IO2 {
		public partial class Server {
			public RSAAES Rsaaes;
			private Func<System.Collections.Generic.IEnumerable<byte>, bool> AcceptClient;
			protected Func<System.Collections.Generic.IEnumerable<byte>, System.Collections.Generic.IEnumerable<byte>> OnReceive;
			protected SQL.Table<Message> SQLMessage;
			protected SQL.Table<Client> SQLClient;
			protected SQL.Table<Pack> SQLPack;
			protected Random Random;
			protected bool Disposed;
			protected long MessageMaxCount;
			protected long PackMaxCount;
			protected long PackMaxSize;
			protected long AESPlainPackSize;

			/// <summary>
			/// Returns 0 both for an unknown message and when the query throws.
			/// </summary>
			public long PackCount( long ClientID, long MessageID ) {
				try {
					long count = SQLMessage
						.Select
						.Where( SQL.Param( "ClientID" ).Equal( ClientID ).And.Param( "ID" ).Equal( MessageID ) )
						.ExecuteScalar<long>( "PackCount", 0 );
					return count;
				} catch ( Exception ) { return 0; }
			}
			public void SetPackCount( long ClientID, long MessageID, long PackCount ) => SQLMessage.Update().Set( "PackCount", PackCount ).Where( SQL.Equal( new Message( ClientID, MessageID, 0, 0 ) ) ).Execute();

			public static long NewTimestamp { get { return System.DateTime.UtcNow.ToTimestampMilliseconds(); } }
			/// <summary>
			/// Refreshes the client's last-seen time and the message's time. Messages being
			/// processed (PackCount long.MaxValue) are skipped, so client retries don't push back
			/// their process timeout.
			/// </summary>
			protected void UpdateTimestamp( long ClientID, long MessageID ) {
				try {
					var ts = NewTimestamp;
					SQLClient
						.Update( new Client( ClientID, ts ) )
						.Execute();
					SQLMessage
						.Update()
						.Set( "Timestamp", ts )
						.Where( SQL.Equal( new Message( ClientID, MessageID, 0, 0 ) ).And.Param( "PackCount" ).NotEqual( long.MaxValue ) )
						.Execute();
				} catch ( Exception e ) { System.Diagnostics.Debug.WriteLine( e.ToString() ); }
			}
			private void DeleteMessage( long ClientID, long MessageID ) {
				SQLPack
					.Delete
					.Where( SQL.Equal( new Pack( ClientID, MessageID, 0, null ) ) )
					.Execute();
				SQLMessage
					.Delete
					.Where( SQL.Equal( new Message( ClientID, MessageID, 0, 0 ) ) )
					.Execute();
			}
			private void DeleteClient( long ClientID ) {
				SQLMessage
					.Delete
					.Where( SQL.Param( "ClientID" ).Equal( ClientID ) )
					.Execute();
				SQLPack
					.Delete
					.Where( SQL.Param( "ClientID" ).Equal( ClientID ) )
					.Execute();
				SQLClient
					.Delete
					.Where( SQL.Param( "ID" ).Equal( ClientID ) )
					.Execute();
			}
			/// <summary>
			/// Keeps only a client's MessageMaxCount newest messages by Timestamp and deletes the
			/// rest together with their packs.
			/// </summary>
			private void TryDeleteMessage( long ClientID ) { //can't delete current message
				var messages =
					SQLMessage
						.Select
						.Where( SQL.Param( "ClientID" ).Equal( ClientID ) )
						.OrderBy( "Timestamp" )
						.Desc
						.Limit( int.MaxValue )
						.Offset( MessageMaxCount )
						.Execute( "ID" );
				foreach ( var i in messages )
					DeleteMessage( ClientID, i.ID );
			}

			public Server(
				Func<System.Collections.Generic.IEnumerable<byte>, System.Collections.Generic.IEnumerable<byte>> OnReceive = null,
				Func<System.Collections.Generic.IEnumerable<byte>, bool> AcceptClient = null,
				long MessageMaxCount = 1,
				long PackMaxCount = 128,
				long PackMaxSize = 1024 * 1024,
				Crypto.RSA RSA = null,
				Crypto.AES DefaultAES = null,
				SQLite Sql = null,
				Random Random = null,
				int ClientTimeoutMilesecond = 60_000,
				int ClientTimeoutKeepCount = 1,
				int MessageReceiveTimeoutMilesecond = 60_000,
				int MessageProcessTimeoutMilesecond = 300_000,
				int TimeoutCheckIntervalMilesecond = 30_000
			) {
				Rsaaes = new RSAAES( RSA, DefaultAES );
				this.MessageMaxCount = MessageMaxCount;
				this.PackMaxCount = PackMaxCount;
				if ( PackMaxSize < Rsaaes.RSA.CiphertextByteSize )
					PackMaxSize = Rsaaes.RSA.CiphertextByteSize;
				this.PackMaxSize =
					PackMaxSize > Rsaaes.RSA.CiphertextByteSize
					? PackMaxSize
					: Rsaaes.RSA.CiphertextByteSize;
				// The largest whole number of AES blocks in PackMaxSize, minus 16. With a block
				// size of 16, a PackMaxSize of 1000 gives 1000 - 8 - 16 = 976.
				AESPlainPackSize = PackMaxSize - PackMaxSize % Crypto.AES.BlockSize - 16;
				this.AcceptClient = AcceptClient ?? ( a => true );
				this.OnReceive = OnReceive;
				SQLMessage = ( Sql ?? new SQLiteInMemory() ).GetTable<Message>();
				SQLClient = SQLMessage.SQL.GetTable<Client>();
				SQLPack = SQLMessage.SQL.GetTable<Pack>();
				this.Random = Random ?? new Random();

				Disposed = false;
				// Each pass takes separate locks for three checks. Clients idle past
				// ClientTimeoutMilesecond are deleted, except the ClientTimeoutKeepCount most
				// recent. Uploads with packs still missing (PackCount 1 to long.MaxValue - 1) are
				// dropped after MessageReceiveTimeoutMilesecond. Requests still processing after
				// MessageProcessTimeoutMilesecond get an empty reply.
				System.Threading.Tasks.Task.Run( () => {
					while ( !Disposed ) {
						lock ( this ) {
							var ts = NewTimestamp - ClientTimeoutMilesecond;
							var clients =
							SQLClient
								.Select
								.OrderBy( "Timestamp" )
								.Desc
								.Limit( int.MaxValue )
								.Offset( ClientTimeoutKeepCount )
								.Execute();
							foreach ( var i in clients ) {
								if ( i.Timestamp < ts )
									DeleteClient( i.ID );
							}
						}
						lock ( this ) {
							var ts = NewTimestamp - MessageReceiveTimeoutMilesecond;
							var messages =
							SQLMessage
								.Select
								.Where( SQL.Param( "Timestamp" ).LessThan( ts ).And.Param( "PackCount" ).Between( 1, long.MaxValue - 1 ) )
								.Execute( "ClientID", "ID" );
							foreach ( var i in messages ) {
								DeleteMessage( i.ClientID, i.ID );
							}
						}
						lock ( this ) {
							var ts = NewTimestamp - MessageProcessTimeoutMilesecond;
							var messages =
							SQLMessage
								.Select
								.Where( SQL.Param( "Timestamp" ).LessThan( ts ).And.Param( "PackCount" ).Equal( long.MaxValue ) )
								.Execute( "ClientID", "ID" );
							foreach ( var i in messages ) {
								// The empty reply is a pack 0 holding only the header (-ID, -1),
								// and PackCount -1 makes it fetchable, so the client receives an
								// empty single-pack response. A late OnReceive result for that
								// message is then dropped.
								SQLPack.Insert( new Pack( i.ClientID, i.ID, 0, ( -i.ID ).ToByte().Combine( ( -1L ).ToByte() ).ToArray() ) ).Execute();
								SetPackCount( i.ClientID, i.ID, -1 );
							}
						}
						System.Threading.Thread.Sleep( TimeoutCheckIntervalMilesecond );
					}
				} );
			}
			public System.Collections.Generic.IEnumerable<byte> Receive( System.Collections.Generic.IEnumerable<byte> Ciphertext ) {
				try {
					if ( Ciphertext.Count() > PackMaxSize )
						return null;
					var ( pack, aes ) = Rsaaes.Decode( Ciphertext );
					if ( pack == null ) return null;
					// ClientID 0 is the key handshake and gets the public key. A negative ClientID
					// is a registration request; it gets a fresh ID followed by MessageMaxCount,
					// PackMaxCount and PackMaxSize as four 8-byte fields.
					if ( pack.ClientID == 0 )
						return aes.Encode( Rsaaes.RSA.PublicKeyBinary );
					if ( pack.ClientID < 0 ) {
						if ( !AcceptClient( pack.Data ) )
							return null;
						long clientID;
						lock ( this ) {
							do { clientID = IO.BreakPointClient.NewRandomID(); } while ( SQLClient.Select.ExecuteContain( new Client( clientID, 0 ) ) );
							SQLClient.Insert( new Client( clientID, NewTimestamp ) ).Execute();
						}
						return aes.Encode( clientID.ToByte().Combine( MessageMaxCount.ToByte() ).Combine( PackMaxCount.ToByte() ).Combine( PackMaxSize.ToByte() ) );
					}
					System.Collections.Generic.IEnumerable<byte> processData = null;
					lock ( this ) {
						// An unknown client gets the single field 0, which makes the client
						// register again. MessageID 0 deletes the client and gets the same answer.
						if ( !SQLClient.Select.ExecuteContain( new Client( pack.ClientID, 0 ) ) )
							return aes.Encode( ( 0L ).ToByte() );
						if ( pack.MessageID == 0 ) {
							DeleteClient( pack.ClientID );
							return aes.Encode( ( 0L ).ToByte() );
						}
						// A positive message ID with pack ID 0 drops that message and answers -1,
						// which the client handles as an unknown message.
						if ( pack.MessageID > 0 && pack.ID == 0 ) {
							DeleteMessage( pack.ClientID, pack.MessageID );
							return aes.Encode( pack.MessageID.ToByte().Combine( ( -1L ).ToByte() ) );
						}
						UpdateTimestamp( pack.ClientID, Math.Abs( pack.MessageID ) );

						long packCount = 0;
						// A negative MessageID, or a message whose reply is ready (negative
						// PackCount), is a fetch. The stored reply pack with the requested ID is
						// returned, falling back to pack 0.
						if ( pack.MessageID < 0 || ( packCount = PackCount( pack.ClientID, pack.MessageID ) ) < 0 ) {
							pack.MessageID = Math.Abs( pack.MessageID );
							return aes.Encode( SQLPack.Select.Where( SQL.Equal( new Pack( pack.ClientID, pack.MessageID, 0, null ) ).And.Param( "ID" ).Equal( pack.ID ) ).ExecuteScalar<byte[]>( "Data", null ) ?? SQLPack.Select.Where( SQL.Equal( new Pack( pack.ClientID, pack.MessageID, 0, null ) ).And.Param( "ID" ).Equal( 0 ) ).ExecuteScalar<byte[]>( "Data", null ) );
						}
						// long.MaxValue means the request is being processed, so retries get no
						// answer.
						if ( packCount == long.MaxValue ) return null;
						//receive pack
						if ( packCount == 0 ) {
							if ( pack.ID > 0 )
								return aes.Encode( pack.MessageID.ToByte().Combine( ( -1L ).ToByte() ) );
							else if ( pack.ID == -1 ) {
								SQLMessage.Insert( new Message( pack.ClientID, pack.MessageID, long.MaxValue, NewTimestamp ) ).Execute();
								TryDeleteMessage( pack.ClientID );
								processData = pack.Data;
							} else {
								SQLMessage.Insert( new Message( pack.ClientID, pack.MessageID, -pack.ID - 1, NewTimestamp ) ).Execute();
								TryDeleteMessage( pack.ClientID );
								pack.ID = 0;
								SQLPack.Insert( pack ).Execute();
								return aes.Encode( pack.MessageID.ToByte().Combine( ( 0L ).ToByte() ) );
							}
						} else {
							// A repeated header while packs are still expected is answered -2.
							if ( pack.ID < 0 )
								return aes.Encode( pack.MessageID.ToByte().Combine( ( -2L ).ToByte() ) );
							else {
								// A duplicate pack is acked again without being stored twice.
								if ( SQLPack.Select.ExecuteContain( new Pack( pack.ClientID, pack.MessageID, pack.ID, null ) ) )
									return aes.Encode( pack.MessageID.ToByte().Combine( pack.ID.ToByte() ) );
								// PackCount counts the packs still expected. The last pack sets
								// PackCount to long.MaxValue, joins all packs in ID order into the
								// request and deletes them.
								if ( packCount > 1 ) {
									SQLPack.Insert( pack ).Execute();
									SetPackCount( pack.ClientID, pack.MessageID, packCount - 1 );
									return aes.Encode( pack.MessageID.ToByte().Combine( pack.ID.ToByte() ) );
								}
								SQLPack.Insert( pack ).Execute();
								SetPackCount( pack.ClientID, pack.MessageID, long.MaxValue );
								var packs =
									SQLPack
										.Select
										.WhereEqual( new Pack( pack.ClientID, pack.MessageID, 0, null ) )
										.OrderBy( "ID" )
										.Asc
										.Execute( "Data" );
								foreach ( var j in packs )
									processData = processData.Combine( j.Data );
								SQLPack
									.Delete
									.Where( SQL.Equal( new Pack( pack.ClientID, pack.MessageID, 0, null ) ) )
									.Execute();
							}
						}
					}
					if ( processData != null ) {
						System.Collections.Generic.IEnumerable<byte> ret = null;
						try {
							ret = OnReceive?.Invoke( processData );
						} catch ( Exception e ) { System.Diagnostics.Debug.WriteLine( e.ToString() ); }
						if ( ret == null )
							ret = new byte[ 0 ];
						lock ( this ) {
							// Processing may outlast the process timeout. If cleanup has already
							// changed or removed the message, this reply is dropped.
							if ( PackCount( pack.ClientID, pack.MessageID ) != long.MaxValue )
								return null;
							// The reply is cut into ceil(length / AESPlainPackSize) packs, with at
							// least one. Packs 1 and up are stored with the header (-MessageID,
							// i). Pack 0 carries (-MessageID, -count) and is also returned at
							// once, and PackCount -count marks the reply as fetchable. Example:
							// 2500 bytes at size 1000 make 3 packs, and pack 0 carries -3.
							var packIDMax = ret.Count() / AESPlainPackSize + ( ret.Count() % AESPlainPackSize == 0 ? 0 : 1 );
							if ( packIDMax == 0 )
								packIDMax = 1;
							for ( long i = 1; i < packIDMax; i++ )
								SQLPack.Insert( new Pack( pack.ClientID, pack.MessageID, i, ( -pack.MessageID ).ToByte().Combine( i.ToByte() ).Combine( ret.Sub( ( int ) ( AESPlainPackSize * i ), ( int ) ( AESPlainPackSize * ( i + 1 ) ) ) ).ToArray() ) ).Execute();
							var r = ( -pack.MessageID ).ToByte().Combine( ( -packIDMax ).ToByte() ).Combine( ret.Sub( 0, ( int ) AESPlainPackSize ) );
							SQLPack.Insert( new Pack( pack.ClientID, pack.MessageID, 0, r.ToArray() ) ).Execute();
							SetPackCount( pack.ClientID, pack.MessageID, -packIDMax );
							return aes.Encode( r );
						}
					}
				} catch ( Exception e ) { System.Diagnostics.Debug.WriteLine( e.ToString() ); }
				return null;
			}
			public void Dispose() {
				Disposed = true;
			}

		}

	}
}
