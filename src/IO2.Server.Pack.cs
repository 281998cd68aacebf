/*
 * One pack of a message's data, keyed by client ID, message ID and pack ID together, as built by
 * the server's Decode.
 */
using zaldarel;

namespace zaldarel {
	public partial class IO2 {
		public partial class Server {
			public class Pack {
				[SQL.PrimaryKey]
				public long ClientID { get; set; } = 0;
				[SQL.PrimaryKey]
				public long MessageID { get; set; } = 0;
				[SQL.PrimaryKey]
				public long ID { get; set; } = 0;
				public byte[] Data { get; set; } = null;
				public Pack( long ClientID, long MessageID, long ID, byte[] Data ) {
					this.ClientID = ClientID;
					this.MessageID = MessageID;
					this.ID = ID;
					this.Data = Data;
				}
			}
		}
	}
}
