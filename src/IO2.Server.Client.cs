/*
 * Client record with an ID marked as SQL primary key and a timestamp.
 */
using zaldarel;

namespace zaldarel {
	public partial class IO2 {
		public partial class Server {
			public class Client {
				[SQL.PrimaryKey]
				public long ID { get; set; } = 0;
				public long Timestamp { get; set; } = 0;
				public Client( long ID, long Timestamp ) {
					this.ID = ID;
					this.Timestamp = Timestamp;
				}
			}
		}
	}
}
