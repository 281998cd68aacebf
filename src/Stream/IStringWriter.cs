/*
 * Declares a character stream writer that also takes whole strings and exposes a Value string.
 */
using System.Runtime.CompilerServices;

namespace zaldarel.Stream
{
    public interface IStringWriter : IStreamWriter<char>
    {
        void Write(string value);
        string Value
        {
            get;
        }
    }
}
