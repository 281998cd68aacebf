/*
 * Sends byte messages to a server as numbered packs and reassembles the packed responses.
 * Messages, packs and the client's registration live in SQL tables, which both a background loop
 * and the Receive callback drive. A connection passes three stages: fetch the server's RSA key,
 * obtain a client ID, then exchange messages. Send only queues data; TrySend and
 * SendStoredMessages emit one pack at a time, and Receive turns replies into acks, retries and
 * delivered responses. Progress is kept in the PackCount and Timestamp columns, and Send, Receive
 * and the loop all hold lock(this) while touching them.
 */
using System;
using System.Linq;
using zaldarel;

namespace zaldarel {
	public partial class IO2 {
		public class Client : AClient {
			protected RSAAES Rsaaes;
			private Func<System.Collections.Generic.IEnumerable<byte>> AcceptClientData;
			protected Action<System.Collections.Generic.IEnumerable<byte>> OnSend;
			protected Action<System.Collections.Generic.IEnumerable<byte>> OnReceive;
			protected SQL.Table<Message> SQLMessage;
			protected SQL.Table<ClientInfo> SQLClientInfo;
			protected SQL.Table<SendPack> SQLSendPack;
			protected SQL.Table<ReceivePack> SQLReceivePack;
			protected Random Random;
			protected bool Disposed;

			/// <summary>
			/// Each read runs a query on the single ClientInfo row, yielding 0 when it is empty.
			/// ClientID is 0 before registration, negative while an ID request is pending and
			/// positive once the server has assigned one.
			/// </summary>
			protected ClientInfo clientInfo => SQLClientInfo.Select.Execute().First();
			protected long ClientID => SQLClientInfo.Select.ExecuteScalar<long>( "ID", 0 );
			protected long MessageMaxCount => SQLClientInfo.Select.ExecuteScalar<long>( "MessageMaxCount", 0 );
			protected long PackMaxCount => SQLClientInfo.Select.ExecuteScalar<long>( "PackMaxCount", 0 );
			protected long RSAAESPlainPackSize => SQLClientInfo.Select.ExecuteScalar<long>( "RSAAESPlainPackSize", 0 );

			protected long PackCount( long MessageID ) => SQLMessage.Select.Where( SQL.Param( "ID" ).Equal( MessageID ) ).ExecuteScalar<long>( "PackCount", 0 );
			protected void SetPackCount( long MessageID, long PackCount ) => SQLMessage.Update().Set( "PackCount", PackCount ).Where( SQL.Param( "ID" ).Equal( MessageID ) ).Execute();
			protected long MessageSendIntervalMileseconds;
			protected long MessageTimeoutMileseconds;

			protected static long NewTimestamp { get { return System.DateTime.UtcNow.ToTimestampMilliseconds(); } }

			/// <summary>
			/// Retries until no stored message matches the candidate. The +1 keeps a draw of 0 from
			/// giving ID 0, which the server reads as a request to drop the client.
			/// </summary>
			protected long NewMessageID {
				get {
					long newID;
					do {
						newID = Random.NextLong( 0, long.MaxValue ) + 1;
					} while ( SQLMessage.Select.Where( SQL.Equal( new Message( newID, 0, 0 ) ) ).ExecuteCount() != 0 );
					return newID;
				}
			}

			/// <summary>
			/// OnReceive gets null to signal failure. A throwing callback is only logged, so the
			/// message is still deleted.
			/// </summary>
			protected void FailOnReceive( long MessageID ) {
				try {
					OnReceive?.Invoke( null );
				} catch ( Exception e ) { System.Diagnostics.Debug.WriteLine( e.ToString() ); }
				DeleteMessage( MessageID );
			}

			/// <summary>
			/// Zero arguments keep the stored values. After the ClientInfo row is replaced,
			/// messages with PackCount 0 or above restart under new IDs and are re-split when the
			/// plain pack size changed. Messages already receiving a response (negative PackCount)
			/// are failed.
			/// </summary>
			protected void UpdateClientInfo( long clientID, long messageMaxCount = 0, long packMaxCount = 0, long rSAAESPlainPackSize = 0 ) {
				if ( messageMaxCount == 0 )
					messageMaxCount = MessageMaxCount;
				if ( packMaxCount == 0 )
					packMaxCount = PackMaxCount;
				var oldSize = RSAAESPlainPackSize;
				if ( rSAAESPlainPackSize == 0 )
					rSAAESPlainPackSize = oldSize;
				SQLClientInfo.Delete.Insert( new ClientInfo( clientID, messageMaxCount, packMaxCount, rSAAESPlainPackSize ) ).Execute();

				var messages = SQLMessage
						.Select
						.Where( SQL.Param( "PackCount" ).MoreThan( -1 ) )
						.Execute( "ID" );
				foreach ( var i in messages )
					RenewMessage( i.ID, oldSize != rSAAESPlainPackSize );
				var failed = SQLMessage
						.Select
						.Where( SQL.Param( "PackCount" ).LessThan( 0 ) )
						.Execute( "ID" );
				foreach ( var i in failed )
					FailOnReceive( i.ID );

			}

			/// <summary>
			/// Returns the message to the queued state (PackCount 0) under a fresh ID and drops any
			/// partial response. With Resize the send packs are joined in ID order and re-split at
			/// the current size; otherwise they are only relabelled. Both paths leave their
			/// Timestamp at long.MaxValue, so nothing is sent until SendSendPack starts the message
			/// again.
			/// </summary>
			protected void RenewMessage( long MessageID, bool Resize = false ) {
				var newID = NewMessageID;
				SQLMessage
					.Update()
					.Set( "ID", newID )
					.Set( "PackCount", 0 )
					.Where( SQL.Param( "ID" ).Equal( MessageID ) )
					.Execute();
				SQLReceivePack
					.Delete
					.Where( SQL.Param( "MessageID" ).Equal( MessageID ) )
					.Execute();
				if ( Resize ) {
					var packs = SQLSendPack
						.Select
						.Where( SQL.Param( "MessageID" ).Equal( MessageID ) )
						.OrderBy( "ID" )
						.Asc
						.Execute( "Data" );
					System.Collections.Generic.IEnumerable<byte> data = new byte[ 0 ];
					foreach ( var i in packs )
						data = data.Combine( i.Data );
					StoreSendPack( newID, data );
					SQLSendPack
						.Delete
						.Where( SQL.Param( "MessageID" ).Equal( MessageID ) )
						.Execute();
				} else
					SQLSendPack
						.Update()
						.Set( "MessageID", newID )
						.Set( "Timestamp", long.MaxValue )
						.Where( SQL.Param( "MessageID" ).Equal( MessageID ) )
						.Execute();
			}
			protected void DeleteMessage( long MessageID ) {
				SQLReceivePack
					.Delete
					.Where( SQL.Param( "MessageID" ).Equal( MessageID ) )
					.Execute();
				SQLSendPack
					.Delete
					.Where( SQL.Param( "MessageID" ).Equal( MessageID ) )
					.Execute();
				SQLMessage
					.Delete
					.Where( SQL.Param( "ID" ).Equal( MessageID ) )
					.Execute();
			}
			/// <summary>
			/// Makes ceil(length / PackSize) packs numbered from 0, all with Timestamp
			/// long.MaxValue so they wait to be released. Example: 2500 bytes at PackSize 1000
			/// gives cnt = 2 + 1 = 3, covering bytes 0-1000, 1000-2000 and 2000-3000. Pack 0 is
			/// inserted even for empty data.
			/// </summary>
			protected void StoreSendPack( long MessageID, System.Collections.Generic.IEnumerable<byte> Data, long PackSize = 0 ) {
				if ( PackSize == 0 )
					PackSize = RSAAESPlainPackSize;
				var cnt = Data.Count() / PackSize + ( Data.Count() % PackSize == 0 ? 0 : 1 );
				SQLSendPack.Insert( new SendPack( MessageID, 0, Data.Sub( 0, ( int ) PackSize ).ToArray(), long.MaxValue ) ).Execute();
				for ( var i = 1; i < cnt; i++ )
					SQLSendPack.Insert( new SendPack( MessageID, i, Data.Sub( ( int ) PackSize * i, ( int ) PackSize * ( i + 1 ) ).ToArray(), long.MaxValue ) ).Execute();
			}
			protected long LastTrySendTimestamp = 0;

			/// <summary>
			/// The stored negative ID marks registration as pending, and Receive builds the reply's
			/// AES key from it. AcceptClientData is what the server passes to its AcceptClient
			/// check.
			/// </summary>
			protected void SendRequestClientID() {
				var id = -IO.BreakPointClient.NewRandomID();
				OnSend( Rsaaes.Encode( id, AcceptClientData() ) );
				SQLClientInfo.Update().Set( "ID", id ).Execute();
				LastTrySendTimestamp = NewTimestamp;
			}

			/// <summary>
			/// Sends at most one pack per call. Overdue packs are resent first. A new message is
			/// started only when none is due and fewer than MessageMaxCount messages have a nonzero
			/// PackCount.
			/// </summary>
			protected void SendSendPack() {
				var timeout = NewTimestamp - MessageTimeoutMileseconds;
				var packs = SQLSendPack
					.Select
					.Where( SQL.Param( "Timestamp" ).LessOrEqualThan( timeout ) )
					.Limit( 1 )
					.Execute( "MessageID", "ID", "Data" );
				foreach ( var pack in packs ) {
					OnSend( Rsaaes.Encode(
						ClientID,
						pack.MessageID.ToByte().Combine( pack.ID.ToByte() ).Combine(
							pack.Data
						)
					) );
					SQLSendPack.Update().Set( "Timestamp", NewTimestamp ).Where( SQL.Param( "MessageID" ).Equal( pack.MessageID ).And.Param( "ID" ).Equal( pack.ID ) ).Execute();
					LastTrySendTimestamp = NewTimestamp;
					return;
				}
				if ( SQLMessage.Select.Where( SQL.Param( "PackCount" ).NotEqual( 0 ) ).ExecuteCount() >= MessageMaxCount )
					return;
				var messages = SQLMessage
					.Select
					.Where( SQL.Param( "PackCount" ).Equal( 0 ) )
					.OrderBy( "Timestamp" )
					.Asc
					.Limit( 1 )
					.Execute( "ID" );
				// Starts the oldest queued message. Pack 0 goes out with the negated pack total in
				// place of its ID, for example -3 for three packs, so the server knows how many
				// follow. PackCount 1 means the header is waiting for its ack.
				foreach ( var message in messages ) {
					SQLSendPack.Update().Set( "Timestamp", NewTimestamp ).Where( SQL.Param( "MessageID" ).Equal( message.ID ).And.Param( "ID" ).Equal( 0 ) ).Execute();
					var count = SQLSendPack.Select.Where( SQL.Param( "MessageID" ).Equal( message.ID ) ).ExecuteCount();
					SetPackCount( message.ID, 1 );
					var data = SQLSendPack.Select.Where( SQL.Param( "MessageID" ).Equal( message.ID ).And.Param( "ID" ).Equal( 0 ) ).ExecuteScalar<byte[]>( "Data", null );
					OnSend( Rsaaes.Encode(
						ClientID,
						message.ID.ToByte().Combine( ( -count ).ToByte() ).Combine(
							data
						)
					) );
					LastTrySendTimestamp = NewTimestamp;
					return;
				}
			}
			/// <summary>
			/// Throttled to one send per interval. Missing response packs are requested before any
			/// outgoing pack: a ReceivePack row with Timestamp 0 or an overdue time is asked for
			/// with the negated MessageID and its pack ID, and its time is then set to now.
			/// </summary>
			protected void SendStoredMessages() {
				if ( NewTimestamp - LastTrySendTimestamp < MessageSendIntervalMileseconds )
					return;
				var timeout = NewTimestamp - MessageTimeoutMileseconds;
				var packs = SQLReceivePack
					.Select
					.Where( SQL.Param( "Timestamp" ).LessOrEqualThan( timeout ) )
					.Limit( 1 )
					.Execute( "MessageID", "ID" );
				foreach ( var pack in packs ) {
					OnSend( Rsaaes.Encode(
						ClientID,
						( -pack.MessageID ).ToByte().Combine( pack.ID.ToByte() )
					) );
					SQLReceivePack
						.Update( new ReceivePack( pack.MessageID, pack.ID, null, NewTimestamp ) )
						.Execute();
					LastTrySendTimestamp = NewTimestamp;
					return;
				}
				SendSendPack();
			}

			/// <summary>
			/// Walks the stages in order, retrying the first two at most once per
			/// MessageTimeoutMileseconds. Encode() with no arguments fetches the server key, a
			/// ClientID of 0 or below requests an ID, and only a positive ClientID lets messages
			/// flow.
			/// </summary>
			protected void TrySend() {
				if ( Rsaaes.RSA == null ) {
					if ( NewTimestamp - LastTrySendTimestamp < MessageTimeoutMileseconds )
						return;
					OnSend( Rsaaes.Encode() );
					LastTrySendTimestamp = NewTimestamp;
				} else if ( ClientID <= 0 ) {
					if ( NewTimestamp - LastTrySendTimestamp < MessageTimeoutMileseconds )
						return;
					SendRequestClientID();
				} else
					SendStoredMessages();
			}
			protected void TrySendStoredMessages() {
				if ( Rsaaes.RSA == null || ClientID <= 0 )
					return;
				SendStoredMessages();
			}

			/// <summary>
			/// All tables share one SQL instance, which is in memory by default. The first
			/// ClientInfo row has ID 0 and a plain pack size computed from a locally created
			/// Crypto.RSA, using the same formula Receive applies after registration; registration
			/// later replaces this row.
			/// </summary>
			public Client( Action<System.Collections.Generic.IEnumerable<byte>> OnSend = null, Action<System.Collections.Generic.IEnumerable<byte>> OnReceive = null, Crypto.RSAPublic RSA = null, Crypto.AES DefaultAES = null, long DefaultPackMaxSize = 1024 * 1024, long MessageSendIntervalMileseconds = 100, long MessageTimeoutMileseconds = 60000, SQL SQL = null, Random Random = null, Func<System.Collections.Generic.IEnumerable<byte>> AcceptClientData = null ) {

				Rsaaes = new RSAAES( RSA, DefaultAES );
				// Each send runs on its own Task, so calls made under the lock don't wait for the
				// transport.
				this.OnSend = ( data ) => {
					System.Threading.Tasks.Task.Run( () => {
						OnSend?.Invoke( data );
					} );
				};
				this.OnReceive = OnReceive;
				SQLMessage = ( SQL ?? new SQLiteInMemory() ).GetTable<Message>();
				SQLClientInfo = SQLMessage.SQL.GetTable<ClientInfo>();
				SQLSendPack = SQLMessage.SQL.GetTable<SendPack>();
				SQLReceivePack = SQLMessage.SQL.GetTable<ReceivePack>();
				this.Random = Random ?? new Random();
				this.AcceptClientData = AcceptClientData ?? ( () => new byte[ 0 ] );

				Disposed = false;
				this.MessageSendIntervalMileseconds = MessageSendIntervalMileseconds;
				this.MessageTimeoutMileseconds = MessageTimeoutMileseconds;
				var rsa = new Crypto.RSA();
				if ( DefaultPackMaxSize < rsa.CiphertextByteSize )
					DefaultPackMaxSize = rsa.CiphertextByteSize;
				SQLClientInfo
					.Insert( new ClientInfo( 0, 0, 0, ( rsa.PlaintextByteSize + DefaultPackMaxSize - rsa.CiphertextByteSize - ( DefaultPackMaxSize - rsa.CiphertextByteSize ) % Crypto.AES.BlockSize - 24 ) ) )
					.Execute();
				// Calls TrySend under the lock once an interval has passed since the last send,
				// and otherwise sleeps for the rest of that interval. The loop stops once Dispose
				// sets Disposed.
				System.Threading.Tasks.Task.Run( () => {
				while ( !Disposed ) {
					var elapsed = ( NewTimestamp - LastTrySendTimestamp );
						if ( elapsed >= MessageSendIntervalMileseconds ) {
							lock ( this ) {
								TrySend();
							}
							System.Threading.Thread.Sleep( ( int ) MessageSendIntervalMileseconds );
						} else
							System.Threading.Thread.Sleep( (int)(MessageSendIntervalMileseconds - elapsed) );
					}
				} );
			}


			public void Send( System.Collections.Generic.IEnumerable<byte> Data ) {
				lock ( this ) {
					var message = NewMessageID;
					//MessageID, PackCount, Timestamp
					SQLMessage.Insert( new Message( message, 0, NewTimestamp ) ).Execute();
					StoreSendPack( message, Data );
					TrySendStoredMessages();
				}
			}
			/// <summary>
			/// Branches on the registration stage. ClientID 0 expects the server's public key, a
			/// negative ClientID expects the assigned ID and limits, and a positive one expects a
			/// message reply whose first two 8-byte fields are an ID and a count. Exceptions,
			/// including failed decodes, are only logged.
			/// </summary>
			public void Receive( System.Collections.Generic.IEnumerable<byte> Ciphertext ) {
				try {
					lock ( this ) {
						if ( ClientID == 0 ) {
							Rsaaes.RSA = new Crypto.RSAPublic( Rsaaes.DefaultAES.Decode( Ciphertext ) );
							SendRequestClientID();
							return;
						}
						var clientIdByte = ClientID.ToByte();
						var aes = new Crypto.AESDynamic( clientIdByte, clientIdByte );
						var p = aes.Decode( Ciphertext );
						long id, packCount;

						if ( ClientID < 0 ) {
							var messageMaxCount = p.Sub( 8, 16 ).FromByte<long>();
							var packMaxCount = p.Sub( 16, 24 ).FromByte<long>();
							var packMaxSize = p.Sub( 24, 32 ).FromByte<long>();
							// Example with plaintext 190, ciphertext 256, AES block 16 and
							// packMaxSize 1048576: 1048320 is already a whole number of blocks, so
							// the result is 190 + 1048320 - 24 = 1048486.
							var RSAAESPlainPackSize = Rsaaes.RSA.PlaintextByteSize + packMaxSize - Rsaaes.RSA.CiphertextByteSize - ( packMaxSize - Rsaaes.RSA.CiphertextByteSize ) % Crypto.AES.BlockSize - 24;
							UpdateClientInfo( p.Sub( 0, 8 ).FromByte<long>(), messageMaxCount, packMaxCount, RSAAESPlainPackSize );
							SendStoredMessages();
							return;
						}
						id = p.Sub( 0, 8 ).FromByte<long>();
						// ID 0 means the server no longer knows this client. Resetting ClientID to
						// 0 while keeping the limits makes TrySend request a new ID.
						if ( id == 0 ) {
							//change client info.
							var c = clientInfo;
							c.ID = 0;
							SQLClientInfo
								.Delete
								.Insert( c )
								.Execute();
							return;
						}
						packCount = p.Sub( 8, 16 ).FromByte<long>();
						// A positive ID answers for an outgoing message. Count -1 means the server
						// has no such message: a message waiting for its response fails, one being
						// sent restarts under a new ID, and a queued one is left untouched.
						if ( id > 0 ) {//{clientID}&{MessageID,count}&{}
							if ( packCount == -1 ) {
								//NewMessage or Del
								if ( SQLMessage.Select.Where( SQL.Param( "ID" ).Equal( id ) ).ExecuteCount() == 0 )
									return;
								var r = PackCount( id );
								if ( r < 0 ) FailOnReceive( id );
								else if ( r > 0 ) RenewMessage( id );
								SendStoredMessages();
								return;
							}
							// -2 answers a repeated header and counts as the ack for pack 0.
							if ( packCount == -2 )
								packCount = 0;
							// Acked packs get Timestamp long.MaxValue, so the resend query skips
							// them. The pack 0 ack also sets the other packs' Timestamp to 0,
							// which makes them due at once.
							if ( packCount >= 0 ) {
								SQLSendPack
									.Update()
									.Set( "Timestamp", long.MaxValue )
									.Where( SQL.Param( "MessageID" ).Equal( id ).And.Param( "ID" ).Equal( packCount ) )
									.Execute();
								if ( packCount == 0 ) {
									SQLSendPack.Update().Set( "Timestamp", 0 ).Where( SQL.Param( "MessageID" ).Equal( id ).And.Param( "ID" ).NotEqual( 0 ) ).Execute();
									//see pack 1
									SetPackCount( id, 2 );
								}
								SendStoredMessages();
							}
							return;
						}
						var data = p.Sub( 16 );
						if ( id < 0 ) {
							id = -id;
							if ( packCount == 0 )
								return;
							// A count below -1 opens a response of -packCount packs, accepted only
							// for a message still known locally. Pack 0 is stored, the other packs
							// become Timestamp 0 placeholders for SendStoredMessages to request,
							// and outgoing packs stop. PackCount becomes 1 minus the count, so a
							// 3-pack response leaves -2, one for each missing pack.
							if ( packCount < -1L ) {//start
								if ( PackCount( id ) != 0 ) {
									packCount = -packCount;
									SQLReceivePack.Delete.Where( SQL.Param( "MessageID" ).Equal( id ) ).Execute();
									SQLReceivePack
										.Insert( new ReceivePack( id, 0, data.ToArray(), long.MaxValue ) )
										.Execute();
									for ( var i = 1; i < packCount; i++ )
										SQLReceivePack
											.Insert( new ReceivePack( id, i, new byte[ 0 ], 0 ) )
											.Execute();
									SQLSendPack
										.Update()
										.Set( "Timestamp", long.MaxValue )
										.Where( SQL.Param( "MessageID" ).Equal( id ) )
										.Execute();
									SetPackCount( id, -packCount + 1 );
								}
								return;
							}
							System.Collections.Generic.IEnumerable<byte> resp = null;
							if ( packCount == -1 ) {
								if ( PackCount( id ) != 0 )
									resp = data;
							} else {
								// Only an unfilled placeholder is accepted, so duplicate packs are
								// ignored. Each new pack raises PackCount by one until it reads -1
								// on the last missing pack, which then joins all packs in ID
								// order. Starting from -2, the first arrival leaves -1 and the
								// second completes the response.
								if ( SQLReceivePack.Select.Where( SQL.Equal( new SendPack( id, packCount, null, 0 ) ).And.Param( "Timestamp" ).NotEqual( long.MaxValue ) ).ExecuteCount() > 0 ) {
									SQLReceivePack
										.Update( new ReceivePack( id, packCount, data.ToArray(), long.MaxValue ) )
										.Execute();
									var p2 = PackCount( id );
									if ( p2 != -1 ) {
										SetPackCount( id, p2 + 1 );
										return;
									}
									var sends = SQLReceivePack
										.Select
										.Where( SQL.Param( "MessageID" ).Equal( id ) )
										.OrderBy( "ID" )
										.Asc
										.Execute( "Data" );
									resp = new byte[ 0 ];
									foreach ( var send in sends )
										resp = resp.Combine( send.Data );
								}
							}
							// The response is delivered before the message is deleted, and a
							// throwing callback is only logged.
							if ( resp != null ) {
								try {
									OnReceive?.Invoke( resp );
								} catch ( Exception e ) { System.Diagnostics.Debug.WriteLine( e.ToString() ); }
								DeleteMessage( id );
								SendStoredMessages();
							}
						}
					}
				} catch ( Exception e ) { System.Diagnostics.Debug.WriteLine( e.ToString() ); }
			}
			public void Dispose() {
				Disposed = true;
			}
			public class ClientInfo {
				[SQL.PrimaryKey]
				public long ID { get; set; } = 0;
				public long MessageMaxCount { get; protected set; } = 0;
				public long PackMaxCount { get; protected set; } = 0;
				public long RSAAESPlainPackSize { get; protected set; } = 0;

				public ClientInfo( long ID, long MessageMaxCount, long PackMaxCount, long RSAAESPlainPackSize ) {
					this.ID = ID;
					this.MessageMaxCount = MessageMaxCount;
					this.PackMaxCount = PackMaxCount;
					this.RSAAESPlainPackSize = RSAAESPlainPackSize;
				}
			}
			/// <summary>
			/// PackCount is 0 while queued, 1 after the header is sent, and 2 while the body packs
			/// go out. While a response arrives it is negative, equal to minus the number of packs
			/// still missing.
			/// </summary>
			public class Message {
				[SQL.PrimaryKey]
				public long ID { get; set; } = 0;
				public long PackCount { get; set; } = 0;
				public long Timestamp { get; set; } = 0;
				public Message() { }
				public Message( long ID, long PackCount, long Timestamp ) {
					this.ID = ID;
					this.PackCount = PackCount;
					this.Timestamp = Timestamp;
				}
			}
			/// <summary>
			/// Timestamp long.MaxValue means not due and 0 means due now. Any other value is the
			/// time of the last send, and the pack is resent once MessageTimeoutMileseconds has
			/// passed since then.
			/// </summary>
			public class SendPack {
				[SQL.PrimaryKey]
				public long MessageID { get; protected set; } = 0;
				[SQL.PrimaryKey]
				public long ID { get; protected set; } = 0;
				public byte[] Data { get; protected set; } = null;
				public long Timestamp { get; protected set; } = 0;
				public SendPack() { }
				public SendPack( long MessageID, long ID, byte[] Data, long Timestamp ) {
					this.MessageID = MessageID;
					this.ID = ID;
					this.Data = Data;
					this.Timestamp = Timestamp;
				}
			}
			/// <summary>
			/// Timestamp long.MaxValue marks a pack whose data has arrived. Other values are the
			/// time it was last requested, with 0 meaning never requested.
			/// </summary>
			public class ReceivePack {
				[SQL.PrimaryKey]
				public long MessageID { get; protected set; } = 0;
				[SQL.PrimaryKey]
				public long ID { get; protected set; } = 0;
				public byte[] Data { get; protected set; } = null;
				public long Timestamp { get; protected set; } = 0;
				public ReceivePack() { }
				public ReceivePack( long MessageID, long ID, byte[] Data, long Timestamp ) {
					this.MessageID = MessageID;
					this.ID = ID;
					this.Data = Data;
					this.Timestamp = Timestamp;
				}
			}
		}
	}
}
