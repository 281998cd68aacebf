/*
 * Declares a character stream reader that adds a Record call and a Recorded string.
 */
using System.Runtime.CompilerServices;

namespace zaldarel.Stream
{
    public interface IStringReader : IStreamReader<char>
    {
        void Record();
        string Recorded
        {
            get;
        }
    }
}
