/*
 * Holds four read-only components of any comparable type T and provides component-wise arithmetic,
 * dot product, lengths, ordering and equality. Arithmetic goes through generic extension methods
 * on T from zaldarel.Num, so every operator builds a new vector from four per-component results.
 * The indexer maps 0 to 3 onto the fields, which lets the shared IndexedEnumerator enumerate them
 * and lets CompareTo and Equals loop over Count. Implicit conversions narrow to the 2D and 3D
 * vector types by dropping trailing components.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections;
using System.Collections.Generic;
using zaldarel.Num;

namespace zaldarel.Geometry4D
{
    public readonly struct Vector<T> : IIndexedEnumerable<T>, IComparable<Vector<T>> where T : IComparable<T>
    {
        public readonly T x;
        public readonly T y;
        public readonly T z;
        public readonly T w;

        public Vector(T x = default, T y = default, T z = default, T w = default)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }
        /// <summary>
        /// Reads at most four items in order. Missing items leave their components at default, and
        /// extra items are never read, so {5, 6} gives (5, 6, default, default) and a six-item
        /// sequence keeps only its first four.
        /// </summary>
        public Vector(IEnumerable<T> enumable)
        {
            var e = enumable.GetEnumerator();
            x = e.MoveNext() ? e.Current : default;
            y = e.MoveNext() ? e.Current : default;
            z = e.MoveNext() ? e.Current : default;
            w = e.MoveNext() ? e.Current : default;
        }
        public override int GetHashCode()
        {
            // Folds the components in order, multiplying by 31 between steps, so equal values in
            // different slots usually hash differently; w is added without a final multiply.
            var h = 527;
            h = (h + x.GetHashCode()) * 31;
            h = (h + y.GetHashCode()) * 31;
            h = (h + z.GetHashCode()) * 31;
            h = h + w.GetHashCode();
            return h;
        }

        /// <summary>
        /// Every product and sum is computed in T itself, so the result has T's range and
        /// precision.
        /// </summary>
        public T LengthSquared => x.Multiply(x).Plus(y.Multiply(y)).Plus(z.Multiply(z)).Plus(w.Multiply(w));
        public T LengthManhattan => x.Abs().Plus(y.Abs()).Plus(z.Abs()).Plus(w.Abs());

        public T Dot(in Vector<T> b) => x.Multiply(b.x).Plus(y.Multiply(b.y)).Plus(z.Multiply(b.z)).Plus(w.Multiply(b.w));

        public override string ToString() => Json.ToJson(this, true, null);
        /// <summary>
        /// Converts each component separately with the To extension, keeping its position.
        /// </summary>
        public Vector<ToT> To<ToT>()
            where ToT : IComparable<ToT>
            => new Vector<ToT>(x.To<T, ToT>(), y.To<T, ToT>(), z.To<T, ToT>(), w.To<T, ToT>());

        /// <summary>
        /// Fixed at four; the indexer, enumerator, CompareTo and Equals all use indices 0 to Count
        /// - 1.
        /// </summary>
        public int Count => 4;

        public IEnumerator<T> GetEnumerator() => new IndexedEnumerator<Vector<T>, T>(this);
        IEnumerator IEnumerable.GetEnumerator() => new IndexedEnumerator<Vector<T>, T>(this);

        /// <summary>
        /// Maps 0 to x through 3 to w; any other index, including a negative one, throws.
        /// </summary>
        public T this[int index] => index switch
        {
            0 => x,
            1 => y,
            2 => z,
            3 => w,
            _ => throw new IndexOutOfRangeException()
        };

        public static Vector<T> operator +(in Vector<T> a, in Vector<T> b) => new Vector<T>(a.x.Plus(b.x), a.y.Plus(b.y), a.z.Plus(b.z), a.w.Plus(b.w));
        public static Vector<T> operator -(in Vector<T> a, in Vector<T> b) => new Vector<T>(a.x.Minus(b.x), a.y.Minus(b.y), a.z.Minus(b.z), a.w.Minus(b.w));
        public static Vector<T> operator *(in Vector<T> a, in Vector<T> b) => new Vector<T>(a.x.Multiply(b.x), a.y.Multiply(b.y), a.z.Multiply(b.z), a.w.Multiply(b.w));
        public static Vector<T> operator /(in Vector<T> a, in Vector<T> b) => new Vector<T>(a.x.Divide(b.x), a.y.Divide(b.y), a.z.Divide(b.z), a.w.Divide(b.w));
        public static Vector<T> operator %(in Vector<T> a, in Vector<T> b) => new Vector<T>(a.x.Mod(b.x), a.y.Mod(b.y), a.z.Mod(b.z), a.w.Mod(b.w));

        /// <summary>
        /// Each scalar operator applies the same b to all four components.
        /// </summary>
        public static Vector<T> operator +(in Vector<T> a, T b) => new Vector<T>(a.x.Plus(b), a.y.Plus(b), a.z.Plus(b), a.w.Plus(b));
        public static Vector<T> operator -(in Vector<T> a, T b) => new Vector<T>(a.x.Minus(b), a.y.Minus(b), a.z.Minus(b), a.w.Minus(b));
        public static Vector<T> operator *(in Vector<T> a, T b) => new Vector<T>(a.x.Multiply(b), a.y.Multiply(b), a.z.Multiply(b), a.w.Multiply(b));
        /// <summary>
        /// Lets a vector be scaled by a double whatever T is; how each product comes back into T is
        /// up to Multiply.
        /// </summary>
        public static Vector<T> operator *(in Vector<T> a, double b) => new Vector<T>(a.x.Multiply(b), a.y.Multiply(b), a.z.Multiply(b), a.w.Multiply(b));
        public static Vector<T> operator /(in Vector<T> a, T b) => new Vector<T>(a.x.Divide(b), a.y.Divide(b), a.z.Divide(b), a.w.Divide(b));
        public static Vector<T> operator %(in Vector<T> a, T b) => new Vector<T>(a.x.Mod(b), a.y.Mod(b), a.z.Mod(b), a.w.Mod(b));
        public static Vector<T> operator -(in Vector<T> a) => new Vector<T>(a.x.Negative(), a.y.Negative(), a.z.Negative(), a.w.Negative());
        /// <summary>
        /// Built once for each T, from Num&lt;T&gt;'s zero and one.
        /// </summary>
        public static Vector<T> Zero { get; } = new Vector<T>(Num<T>.Zero, Num<T>.Zero, Num<T>.Zero, Num<T>.Zero);
        public static Vector<T> One { get; } = new Vector<T>(Num<T>.One, Num<T>.One, Num<T>.One, Num<T>.One);

        public Vector<T> Abs => new Vector<T>(x.Abs(), y.Abs(), z.Abs(), w.Abs());
        public Vector<T> Sqrt => new Vector<T>(x.Sqrt(), y.Sqrt(), z.Sqrt(), w.Sqrt());

        /// <summary>
        /// Compares lexicographically: y is checked only when the x values are equal, and so on
        /// through w. With ints, (1, 5, 0, 0) against (1, 3, 9, 9) stops at y and returns a
        /// positive result even though its later components are smaller.
        /// </summary>
        public int CompareTo(in Vector<T> b)
        {
            int compared;
            foreach (var i in Count.Range())
                if ((compared = this[i].CompareTo(b[i])) != 0)
                    return compared;
            return 0;
        }
        /// <summary>
        /// The interface member forwards to the in-parameter overload, so sorting through
        /// IComparable uses the same ordering.
        /// </summary>
        int IComparable<Vector<T>>.CompareTo(Vector<T> b) => CompareTo(in b);

        public static bool operator >(in Vector<T> a, in Vector<T> b) => a.CompareTo(in b) == 1;
        public static bool operator <(in Vector<T> a, in Vector<T> b) => a.CompareTo(in b) == -1;
        public static bool operator >=(in Vector<T> a, in Vector<T> b) => a.CompareTo(in b) != -1;
        public static bool operator <=(in Vector<T> a, in Vector<T> b) => a.CompareTo(in b) != 1;

        public override bool Equals(object o)
        {
            // Requires an exact runtime type match, so a vector with a different element type is
            // never equal, even when its values match.
            if (o == null || GetType() != o.GetType())
                return false;
            var o2 = (Vector<T>)o;
            foreach (var i in Count.Range())
                if (!this[i].Equals(o2[i]))
                    return false;
            return true;
        }

        /// <summary>
        /// == and != call Equals(object), which boxes b on every comparison.
        /// </summary>
        public static bool operator ==(in Vector<T> a, in Vector<T> b) => a.Equals(b);
        public static bool operator !=(in Vector<T> a, in Vector<T> b) => !a.Equals(b);

        /// <summary>
        /// The 2D form keeps x and y, and the 3D form keeps x, y and z; the dropped components are
        /// discarded without any check.
        /// </summary>
        public static implicit operator Geometry2D.Vector<T>(in Vector<T> a) => new Geometry2D.Vector<T>(a.x, a.y);
        public static implicit operator Geometry.Vector<T>(in Vector<T> a) => new Geometry.Vector<T>(a.x, a.y, a.z);

        /// <summary>
        /// Takes the square root of LengthSquared in T.
        /// </summary>
        public T Length => LengthSquared.Sqrt();
    }
}
