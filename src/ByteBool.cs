/*
 * Packs booleans into bits: ByteBool holds eight flags in one byte, bit 0 being the least
 * significant, and BytesBool spreads any number of flags over an array of ByteBool. It splits a
 * flat index into a byte position and a bit within that byte. Both types read and write single
 * bits through masks and enumerate their bits in index order.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace zaldarel
{
    public struct ByteBool : IEnumerable<bool>
    {
        [Serialize]
        public byte Value;
        /// <summary>
        /// 8
        /// </summary>

        public static int Count => 8;
        public ByteBool(byte Value =0b0)
        {
            this.Value = Value;
        }
        /// <summary>
        /// Each argument sets one bit, the first argument being bit 0; ByteBool(true, false, true)
        /// gives 0b101, which is 5.
        /// </summary>
        public ByteBool(bool b0) { Value = (byte)((b0 ? 0b1 : 0b0)); }
        public ByteBool(bool b0, bool b1) { Value = (byte)((b0?0b1:0b0) | (b1 ? 0b10 : 0b0)); }
        public ByteBool(bool b0, bool b1, bool b2) { Value = (byte)((b0 ? 0b1 : 0b0) | (b1 ? 0b10 : 0b0) | (b2 ? 0b100 : 0b0)); }
        public ByteBool(bool b0, bool b1, bool b2, bool b3) { Value = (byte)((b0 ? 0b1 : 0b0) | (b1 ? 0b10 : 0b0) | (b2 ? 0b100 : 0b0) | (b3 ? 0b1000 : 0b0)); }
        public ByteBool(bool b0, bool b1, bool b2, bool b3, bool b4) { Value = (byte)((b0 ? 0b1 : 0b0) | (b1 ? 0b10 : 0b0) | (b2 ? 0b100 : 0b0) | (b3 ? 0b1000 : 0b0) | (b4 ? 0b10000 : 0b0)); }
        public ByteBool(bool b0, bool b1, bool b2, bool b3, bool b4, bool b5) { Value = (byte)((b0 ? 0b1 : 0b0) | (b1 ? 0b10 : 0b0) | (b2 ? 0b100 : 0b0) | (b3 ? 0b1000 : 0b0) | (b4 ? 0b10000 : 0b0) | (b5 ? 0b100000 : 0b0)); }
        public ByteBool(bool b0, bool b1, bool b2, bool b3, bool b4, bool b5, bool b6) { Value = (byte)((b0 ? 0b1 : 0b0) | (b1 ? 0b10 : 0b0) | (b2 ? 0b100 : 0b0) | (b3 ? 0b1000 : 0b0) | (b4 ? 0b10000 : 0b0) | (b5 ? 0b100000 : 0b0) | (b6? 0b1000000 : 0b0)); }
        public ByteBool(bool b0, bool b1, bool b2, bool b3, bool b4, bool b5, bool b6, bool b7) { Value = (byte)((b0 ? 0b1 : 0b0) | (b1 ? 0b10 : 0b0) | (b2 ? 0b100 : 0b0) | (b3 ? 0b1000 : 0b0) | (b4 ? 0b10000 : 0b0) | (b5 ? 0b100000 : 0b0) | (b6 ? 0b1000000 : 0b0) | (b7 ? 0b10000000 : 0b0)); }

        public bool this[byte index]
        {
            // Reads through a single-bit mask; for an index from 8 to 31 the mask lies outside the
            // byte, so the read is false and a set leaves Value unchanged.
            get { return ((Value & (1 << index)) != 0); }
            set
            {
                if (value)
                    Value |= (byte)(1 << index);
                else
                    Value &= (byte)~(1 << index);
            }
        }
        public bool this[int index]
        {
            get { return ((Value & (1 << index)) != 0); }
            set
            {
                if (value)
                    Value |= (byte)(1 << index);
                else
                    Value &= (byte)~(1 << index);
            }
        }
        /// <summary>
        /// The two implicit conversions let a byte and a ByteBool stand in for each other with the
        /// bits unchanged.
        /// </summary>
        public static implicit operator byte(in ByteBool a) => a.Value;
        public static implicit operator ByteBool(in byte a) => new ByteBool(a);


        public IEnumerator<bool> GetEnumerator()
        {
            foreach (var i in Extension.Range(8))
                yield return this[i];
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public struct BytesBool: IEnumerable<bool>
    {
        [Serialize]
        public ByteBool[] Byte;
        /// <summary>
        /// Rounds up to whole bytes: 10 flags need 10 / 8 = 1 byte plus 1 for the remainder, so 2
        /// bytes; a count of 0 gives an empty array.
        /// </summary>
        public BytesBool(int BoolCount) { Byte = new ByteBool[BoolCount / ByteBool.Count + (BoolCount % ByteBool.Count == 0 ? 0 : 1)]; }
        /// <summary>
        /// Counts whole bytes, so in the 10-flag case this is 16, not 10.
        /// </summary>
        public int Count => Byte.Length * ByteBool.Count;
        public bool this[byte index]
        {
            get { return Byte[index/ByteBool.Count][index%ByteBool.Count]; }
            // Byte[i] is an array element, so the struct is changed in place and not through a
            // copy; flag 10 is bit 2 of Byte[1].
            set { Byte[index / ByteBool.Count][index % ByteBool.Count] = value; }
        }
        public bool this[int index]
        {
            get { return Byte[index / ByteBool.Count][index % ByteBool.Count]; }
            set { Byte[index / ByteBool.Count][index % ByteBool.Count] = value; }
        }
        public IEnumerator<bool> GetEnumerator()
        {
            // Also yields the padding bits of the last byte, so the sequence length equals Count.
            foreach (var i in Byte)
                foreach (var j in i)
                    yield return j;
        }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
