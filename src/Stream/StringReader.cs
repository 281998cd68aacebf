/*
 * Reads characters one at a time from a string, from a byte stream decoded as UTF-8, or from a
 * char enumerator, each through the same enumerator-style interface where MoveNext comes before
 * Current. Record marks the current character, and Recorded returns the text from that mark up to,
 * but not including, the character Current now returns.
 */
namespace zaldarel.Stream
{
    public class StringReader
    {
        // Stream aren't required to dispose
        public class FromString : IStringReader
        {
            public string s;
            int RecordPosition;
            public int Position { get; set; }
            public FromString(string s)
            {
                this.s = s;
                Reset();
            }
            public char Current => s[Position];
            object System.Collections.IEnumerator.Current => Current;
            public void Dispose() { }
            public bool MoveNext() => ++Position < s.Length;
            /// <summary>
            /// Both start at -1 so the first MoveNext lands on index 0.
            /// </summary>
            public void Reset() => RecordPosition = Position = -1;
            public void Record() => RecordPosition = Position;
            /// <summary>
            /// e.g. for "abcd", Record at Position 1, then two MoveNext calls reach 3, and
            /// Substring(1, 2) gives "bc".
            /// </summary>
            public string Recorded => s.Substring(RecordPosition, Position - RecordPosition);
        }
        public class FromStream : IStringReader
        {
            public System.IO.Stream s;
            public System.Text.Decoder d;
            int RecordPosition;
            public int Position { get; set; }
            public FromStream(System.IO.Stream s)
            {
                this.s = s;
                Reset();
            }
            public char Current { get; set; }
            object System.Collections.IEnumerator.Current => Current;
            public void Dispose() { }
            public bool MoveNext()
            {
                // Position is taken before reading, so it is the byte offset where the returned
                // character starts. Bytes go to the stateful decoder one by one until it emits a
                // character, e.g. "é" stored as C3 A9 yields nothing after C3 and 'é' after A9.
                Position = (int)s.Position;
                var c = new char[1];
                int b;
                while ((b = s.ReadByte()) != -1)
                    if (d.GetChars(new byte[] { (byte)b }, 0, 1, c, 0) == 1)
                    {
                        Current = c[0];
                        return true;
                    }
                return false;
            }
            public void Reset()
            {
                // Needs a seekable stream; a new decoder drops any half-read byte sequence.
                s.Position = 0;
                d = System.Text.Encoding.UTF8.GetDecoder();
                RecordPosition = -1;
            }
            public void Record() => RecordPosition = Position;
            public string Recorded
            {
                get
                {
                    // Re-reads the bytes between the mark and Current's start offset, then
                    // restores the stream position so reading continues where it was.
                    var cur = s.Position;
                    var r = new byte[Position - RecordPosition];
                    s.Position = RecordPosition;
                    s.Read(r, 0, r.Length);
                    s.Position = cur;
                    return System.Text.Encoding.UTF8.GetString(r);
                }
            }
        }
        public class FromEnumerator : IStringReader
        {
            public System.Collections.Generic.IEnumerator<char> s;
            public System.Collections.Generic.List<char> _Record;

            public FromEnumerator(System.Collections.Generic.IEnumerator<char> s)
            {
                this.s = s;
                _Record = null;
            }
            public FromEnumerator(System.Collections.Generic.IEnumerable<char> s)
            {
                this.s = s.GetEnumerator();
                _Record = null;
            }
            public char Current => s.Current;
            object System.Collections.IEnumerator.Current => Current;
            public void Dispose() { }
            public bool MoveNext()
            {
                // The character being left is added before advancing, so the recording starts with
                // the character Current returned at Record time and ends before the new Current.
                _Record?.Add(s.Current);
                return s.MoveNext();
            }
            public void Reset()
            {
                s.Reset();
                _Record = null;
            }
            /// <summary>
            /// Starts a new recording and drops any earlier one.
            /// </summary>
            public void Record() => _Record = new System.Collections.Generic.List<char>();
            public string Recorded
            {
                get
                {
                    string v = new string(_Record.ToArray());
                    // Clears the recording, so each Record is paired with one read.
                    _Record = null;
                    return v;
                }
            }
        }
    }
}
