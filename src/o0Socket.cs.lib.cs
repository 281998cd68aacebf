/*
 * Declares ISocket: a bool-returning Write of bytes, IsOnline, Dispose and
 * NoMessageInMilliseconds.
 */
using System.Reflection.Emit;
using System.Runtime.CompilerServices;

namespace zaldarel
{
    public interface ISocket
    {
        bool Write(byte[] msg);
        bool IsOnline();
        void Dispose();
        long NoMessageInMilliseconds();
    }
}
