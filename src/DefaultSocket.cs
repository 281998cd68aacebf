/*
 * Inert ISocket that holds no connection: it reports offline, rejects every write, returns -1 for
 * message age and disposes nothing.
 */
using System.Net.Sockets;

namespace zaldarel
{
    public class DefaultSocket : ISocket
    {
        public void Dispose()
        {
        }

        public bool IsOnline()
        {
            return false;
        }

        public long NoMessageInMilliseconds()
        {
            return -1;
        }

        public bool Write(byte[] msg)
        {
            return false;
        }
    }
}
