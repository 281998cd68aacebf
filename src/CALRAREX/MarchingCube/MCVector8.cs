/*
 * Holds exactly eight read-only values of one comparable type and exposes them by position 0 to 7
 * and through enumeration. The constructor fills the fields in sequence order, and both
 * enumerators are built over the struct itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace CALRAREX.MarchingCube {
    public readonly struct MCVector8<T>: zaldarel.IIndexedEnumerable<T> where T : System.IComparable<T> {
        public readonly T e0;
        public readonly T e1;
        public readonly T e2;
        public readonly T e3;
        public readonly T e4;
        public readonly T e5;
        public readonly T e6;
        public readonly T e7;
        public T this[int index] {
            get {
                switch (index) {
                // Any index outside 0 to 7, including negatives, throws instead of returning a
                // value.
                default: throw new IndexOutOfRangeException();
                case 0: return e0;
                case 1: return e1;
                case 2: return e2;
                case 3: return e3;
                case 4: return e4;
                case 5: return e5;
                case 6: return e6;
                case 7: return e7;
                }
            }
        }
        /// <summary>
        /// Always 8, even when the constructor's source sequence had fewer or more items.
        /// </summary>
        public int Count { get { return 8; } }
        /// <summary>
        /// Copies only the first eight items; a shorter source leaves the rest at default(T), so
        /// three items fill e0 to e2 and leave e3 to e7 default. A null source throws when
        /// GetEnumerator is called.
        /// </summary>
        public MCVector8(IEnumerable<T> enumable) {
            IEnumerator<T> e = enumable.GetEnumerator();
            e0 = e.MoveNext() ? e.Current : default(T);
            e1 = e.MoveNext() ? e.Current : default(T);
            e2 = e.MoveNext() ? e.Current : default(T);
            e3 = e.MoveNext() ? e.Current : default(T);
            e4 = e.MoveNext() ? e.Current : default(T);
            e5 = e.MoveNext() ? e.Current : default(T);
            e6 = e.MoveNext() ? e.Current : default(T);
            e7 = e.MoveNext() ? e.Current : default(T);
        }
        /// <summary>
        /// Passing this hands the enumerator a copy of the struct's values.
        /// </summary>
        public IEnumerator<T> GetEnumerator() { return new zaldarel.IndexedEnumerator<MCVector8<T>, T>(this); }
        IEnumerator IEnumerable.GetEnumerator() { return new zaldarel.IndexedEnumerator<MCVector8<T>, T>(this); }
    }
}
