/*
 * Message record keyed by the pair of client ID and message ID, storing how many packs it has and
 * a timestamp.
 */
using zaldarel;

namespace zaldarel {
	public partial class IO2 {
		public partial class Server {
			public class Message {

				[SQL.PrimaryKey]
				public long ClientID { get; set; } = 0;
				[SQL.PrimaryKey]
				public long ID { get; set; } = 0;
				public long PackCount { get; set; } = 0;
				public long Timestamp { get; set; } = 0;

				public Message( long ClientID, long ID, long PackCount, long Timestamp ) {
					this.ClientID = ClientID;
					this.ID = ID;
					this.PackCount = PackCount;
					this.Timestamp = Timestamp;
				}
			}
		}
	}
}
