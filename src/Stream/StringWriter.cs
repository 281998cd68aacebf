/*
 * Collects text through a StreamWriter, by default one over a new MemoryStream that the finalizer
 * disposes; a writer passed in is left to its owner. Value flushes, rewinds the base stream and
 * reads all text back, leaving the position at the end.
 */
using System;

namespace zaldarel.Stream
{
    public class StringWriter
    {
        // Stream aren't required to dispose
        public class ToStream : IStringWriter
        {
            public System.IO.StreamWriter s;
            public bool RequireDispose;
            public string Value
            {
                get
                {
                    s.Flush();
                    s.BaseStream.Position = 0;
                    var reader = new System.IO.StreamReader(s.BaseStream);
                    return reader.ReadToEnd();
                }
            }
            public ToStream(System.IO.StreamWriter s = null)
            {
                this.s = s ?? new System.IO.StreamWriter(new System.IO.MemoryStream());
                RequireDispose = s == null;
            }
            ~ToStream() { if (RequireDispose) s.Dispose(); }
            public void Write(string value) { s.Write(value); }
            public void Write(Char value) { s.Write(value); }
        }
    }
}
