/*
 * Implements an immutable three-component point or direction over any comparable number type, with
 * arithmetic routed through the Num extension methods such as Plus, Multiply and Divide.
 * Components are reachable as fields, by index 0 to 2, and by enumeration. Ordering is
 * lexicographic on x, then y, then z, which Line and MeshSub rely on to sort endpoints and merge
 * equal vertices. Besides products, lengths and angles, it offers point-in-triangle and plane-side
 * tests, rotation about an axis, and conversions to and from the six axis directions of
 * Direction90.
 */
using zaldarel.Geometry;
using zaldarel.Geometry2D;
using zaldarel.Num;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;


namespace zaldarel.Geometry
{
    public readonly partial struct Vector<T> : IIndexedEnumerable<T>, IEnumerable<T>, IComparable<Vector<T>>, IIntersection where T : IComparable<T>
    {
        public readonly T x, y, z;

        public Vector(T x = default, T y = default, T z = default)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
        /// <summary>
        /// Takes at most the first three items and leaves missing ones at their default, so the int
        /// array {1, 2} gives (1, 2, 0).
        /// </summary>
        public Vector(IEnumerable<T> enumable)
        {
            var e = enumable.GetEnumerator();
            x = e.MoveNext() ? e.Current : default;
            y = e.MoveNext() ? e.Current : default;
            z = e.MoveNext() ? e.Current : default;
        }

        /// <summary>
        /// 527 is 17*31, the same seed-and-multiply scheme that Geometry and Ray use.
        /// </summary>
        public override int GetHashCode() => ((527 + x.GetHashCode()) * 31 + y.GetHashCode()) * 31 + z.GetHashCode();

        #region Math

        public T LengthSquared => x.Multiply(x).Plus(y.Multiply(y)).Plus(z.Multiply(z));
        public T LengthManhattan => x.Abs().Plus(y.Abs()).Plus(z.Abs());

        public T Dot(in Vector<T> b) => x.Multiply(b.x).Plus(y.Multiply(b.y)).Plus(z.Multiply(b.z));
        /// <summary>
        /// Right-handed cross product through the indexer: Right x Up = (1,0,0) x (0,1,0) = (0,0,1)
        /// = Forward.
        /// </summary>
        public Vector<T> Cross(in Vector<T> b) => new Vector<T>(this[1].Multiply(b[2]).Minus(this[2].Multiply(b[1])), this[2].Multiply(b[0]).Minus(this[0].Multiply(b[2])), this[0].Multiply(b[1]).Minus(this[1].Multiply(b[0])));

        #endregion

        public override string ToString() => Json.ToJson(this);

        public Vector<ToT> To<ToT>() where ToT : IComparable<ToT> => new Vector<ToT>(x.To<T, ToT>(), y.To<T, ToT>(), z.To<T, ToT>());

        #region IVIIizable

        public int Count => 3;

        public IEnumerator<T> GetEnumerator() => new IndexedEnumerator<Vector<T>, T>(this);
        IEnumerator IEnumerable.GetEnumerator() => new IndexedEnumerator<Vector<T>, T>(this);

        public T this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0: return x;
                    case 1: return y;
                    case 2: return z;
                }
                throw new IndexOutOfRangeException();
            }
        }

        static public Vector<T> operator +(in Vector<T> a, in Vector<T> b) => new Vector<T>(a.x.Plus(b.x), a.y.Plus(b.y), a.z.Plus(b.z));
        static public Vector<T> operator -(in Vector<T> a, in Vector<T> b) => new Vector<T>(a.x.Minus(b.x), a.y.Minus(b.y), a.z.Minus(b.z));
        /// <summary>
        /// Component-wise, not a dot or cross product: (1,2,3) * (4,5,6) = (4,10,18).
        /// </summary>
        static public Vector<T> operator *(in Vector<T> a, in Vector<T> b) => new Vector<T>(a.x.Multiply(b.x), a.y.Multiply(b.y), a.z.Multiply(b.z));
        static public Vector<T> operator /(in Vector<T> a, in Vector<T> b) => new Vector<T>(a.x.Divide(b.x), a.y.Divide(b.y), a.z.Divide(b.z));
        static public Vector<T> operator %(in Vector<T> a, in Vector<T> b) => new Vector<T>(a.x.Mod(b.x), a.y.Mod(b.y), a.z.Mod(b.z));

        static public Vector<T> operator +(in Vector<T> a, T b) => new Vector<T>(a.x.Plus(b), a.y.Plus(b), a.z.Plus(b));
        static public Vector<T> operator -(in Vector<T> a, T b) => new Vector<T>(a.x.Minus(b), a.y.Minus(b), a.z.Minus(b));
        static public Vector<T> operator *(in Vector<T> a, T b) => new Vector<T>(a.x.Multiply(b), a.y.Multiply(b), a.z.Multiply(b));
        static public Vector<T> operator *(in Vector<T> a, double b) => new Vector<T>(a.x.Multiply(b), a.y.Multiply(b), a.z.Multiply(b));
        static public Vector<T> operator /(in Vector<T> a, T b) => new Vector<T>(a.x.Divide(b), a.y.Divide(b), a.z.Divide(b));
        static public Vector<T> operator %(in Vector<T> a, T b) => new Vector<T>(a.x.Mod(b), a.y.Mod(b), a.z.Mod(b));
        static public Vector<T> operator -(in Vector<T> a) => new Vector<T>(a.x.Negative(), a.y.Negative(), a.z.Negative());

        public Vector<T> Abs => new Vector<T>(x.Abs(), y.Abs(), z.Abs());
        public Vector<T> Sqrt => new Vector<T>(x.Sqrt(), y.Sqrt(), z.Sqrt());

        /// <summary>
        /// Lexicographic, so the first differing component decides and (1,9,9) sorts before
        /// (2,0,0). The result is that component's own CompareTo value.
        /// </summary>
        public int CompareTo(in Vector<T> b)
        {
            int v;
            foreach (int i in global::zaldarel.Extension.Range(Count))
                if ((v = this[i].CompareTo(b[i])) != 0) return v;
            return 0;
        }
        int IComparable<Vector<T>>.CompareTo(Vector<T> b) => CompareTo(b);

        static public bool operator >(in Vector<T> a, in Vector<T> b) => a.CompareTo(b) == 1;
        static public bool operator <(in Vector<T> a, in Vector<T> b) => a.CompareTo(b) == -1;
        static public bool operator >=(in Vector<T> a, in Vector<T> b) => a.CompareTo(b) != -1;
        static public bool operator <=(in Vector<T> a, in Vector<T> b) => a.CompareTo(b) != 1;

        /// <summary>
        /// Requires the exact same runtime type, then compares components with their own Equals.
        /// The == and != operators delegate here.
        /// </summary>
        public override bool Equals(object o)
        {
            if (o == null || GetType() != o.GetType())
                return false;

            var b = (Vector<T>)o;
            foreach (int i in global::zaldarel.Extension.Range(Count))
                if (!this[i].Equals(b[i])) return false;
            return true;
        }
        static public bool operator ==(in Vector<T> a, in Vector<T> b) => a.Equals(b);
        static public bool operator !=(in Vector<T> a, in Vector<T> b) => !a.Equals(b);

        static public implicit operator Vector<T>(in ValueTuple<T, T, T> a) => new Vector<T>(a.Item1, a.Item2, a.Item3);

        /// <summary>
        /// Drops z.
        /// </summary>
        static public implicit operator Geometry2D.Vector<T>(in Vector<T> a) => new Geometry2D.Vector<T>(a.x, a.y);
        static public implicit operator Vector<T>(T[] a) => new Vector<T>(a);
        static public implicit operator Vector<T>(System.Collections.Generic.List<T> a) => new Vector<T>(a);

        public int IsIn(Triangle<T> a) => IsInTriangle(a.A, a.B, a.C, a.NormalNonNormalized);

        /// <summary>
        /// Returns the sign of the point's dot product with the normal minus the plane's offset.
        /// Passing the offset precomputed avoids recomputing Origin dot Direction for each point.
        /// Example: Origin (0,0,5) and Direction (0,0,2) give 10, and the point (1,1,7) gives 14,
        /// so it is on the positive side.
        /// </summary>
        public int IsOn(RayPlane<T> RP, T OriginDotDirection) => Dot(RP.Direction).CompareTo(OriginDotDirection);
        public int IsOn(RayPlane<T> RP) => Dot(RP.Direction).CompareTo(RP.Origin.Dot(RP.Direction));

        public T Length => LengthSquared.Sqrt();
        /// <summary>
        /// A zero vector has no direction here; the division by zero follows T's own rules.
        /// </summary>
        public Vector<T> Normalized => this / Length;

        /// <summary>
        /// For a point in the triangle's plane: 1 strictly inside, 0 on an edge or corner, -1
        /// outside; either winding.
        /// </summary>
        public int IsInTriangle(in Vector<T> A, in Vector<T> B, in Vector<T> C, in Vector<T> normal)
        {
            // Each s is the side of this point relative to one edge, measured along the normal.
            // Example: A (0,0,0), B (1,0,0), C (0,1,0), normal (0,0,1) and point (0.2,0.2,0) make
            // all three positive, so the result is 1.
            int s1 = normal.Dot((B - A).Cross(this - A)).CompareTo(Num<T>.Zero);
            int s2 = normal.Dot((C - B).Cross(this - B)).CompareTo(Num<T>.Zero);
            int s3 = normal.Dot((A - C).Cross(this - C)).CompareTo(Num<T>.Zero);
            bool neg = s1 < 0 || s2 < 0 || s3 < 0, pos = s1 > 0 || s2 > 0 || s3 > 0;
            // Mixed signs mean the point is beyond an edge. A zero with the rest agreeing means it
            // lies on an edge line. All three zero, from a degenerate triangle or a zero normal,
            // also gives 0.
            if (neg && pos) return -1;
            return s1 != 0 && s2 != 0 && s3 != 0 ? 1 : 0;
        }

        public T Radian(in Vector<T> b)
        {
            // Computed in double. A NaN from acos, as from a cosine pushed just past 1 by rounding
            // or from 0/0 for a zero-length floating vector, becomes zero.
            double a =Math.Acos(Dot(b).Divide(Length).Divide(b.Length).To<T, double>());
            return double.IsNaN(a) ? Num<T>.Zero : a.To<double, T>();
        }
        /// <summary>
        /// Radian(b) in degrees.
        /// </summary>
        public T Angle(in Vector<T> b) => Radian(b).Multiply((180 / Math.PI).To<double, T>());

        /// <summary>
        /// angle is in degrees. Both this vector and the axis are normalized first, so the result
        /// has unit length whatever the input length was.
        /// </summary>
        public Vector<T> Rotated(Vector<T> shaft, T angle) {
            double radians = angle.To<T, double>() * Math.PI / 180.0;

            var v = Normalized;
            shaft = shaft.Normalized;

            T cos = Math.Cos(radians).To<double, T>();
            T sin = Math.Sin(radians).To<double, T>();
            // Applies v cos + (v x shaft) sin + shaft (shaft . v)(1 - cos). Example: Right about
            // Up by 90 gives cos about 0, sin 1, a about 0 and b = (0,0,1), so the result is about
            // Forward (0,0,1).
            T a = shaft.Dot(v).Multiply(Num<T>.One.Minus(cos));
            var b = v.Cross(shaft);

            return new Vector<T>(v[0].Multiply(cos).Plus(b[0].Multiply(sin)).Plus(shaft[0].Multiply(a)),
              v[1].Multiply(cos).Plus(b[1].Multiply(sin)).Plus(shaft[1].Multiply(a)),
              v[2].Multiply(cos).Plus(b[2].Multiply(sin)).Plus(shaft[2].Multiply(a)));
        }

        public T this[Direction90 dir]
        {
            get
            {
                // Values 0 to 5 are the negative and positive x, y and z directions in pairs,
                // matching the conversion below. This returns the signed component along dir, so
                // Left returns -x.
                switch (dir.Value)
                {
                    case 0: return Num<T>.Negative(x);
                    case 1: return x;

                    case 2: return Num<T>.Negative(y);
                    case 3: return y;

                    case 4: return Num<T>.Negative(z);
                    case 5: return z;
                    default: throw new ArgumentOutOfRangeException(nameof(dir));
                }
            }
        }
        static public implicit operator Vector<T>(in Direction90 dir)
        {
            switch (dir.Value)
            {
                case 0: return Left;
                case 1: return Right;

                case 2: return Down;
                case 3: return Up;

                case 4: return Back;
                case 5: return Forward;
                default: throw new ArgumentOutOfRangeException();
            }
        }
        static public explicit operator Direction90(in Vector<T> v)
        {
            // Picks the axis of the largest absolute component, then its sign, so (-3,2,1) becomes
            // Left. A zero vector throws because no axis has a sign.
            T[] a = new T[] { v.x.Abs(), v.y.Abs(), v.z.Abs() };
            int axis = zaldarel.MaxIndex(a);
            int sign = v[axis].CompareTo(Num<T>.Zero);
            if (sign == 0) throw new ArgumentOutOfRangeException("Zero Vector No Direction");
            switch (axis)
            {
                case 0: return sign > 0 ? Direction90.Right : Direction90.Left;
                case 1: return sign > 0 ? Direction90.Up : Direction90.Down;
                case 2: return sign > 0 ? Direction90.Forward : Direction90.Back;
                default: throw new ArgumentOutOfRangeException();
            }
        }

        static public Vector<T> Zero { get; } = new Vector<T>(Num<T>.Zero, Num<T>.Zero, Num<T>.Zero);
        static public Vector<T> One { get; } = new Vector<T>(Num<T>.One, Num<T>.One, Num<T>.One);

        /// <summary>
        /// Left and Right lie on -x and +x, Down and Up on -y and +y, Back and Forward on -z and
        /// +z.
        /// </summary>
        static public Vector<T> Left { get; } = new Vector<T>(Num<T>.One.Negative(), Num<T>.Zero, Num<T>.Zero);
        static public Vector<T> Right { get; } = new Vector<T>(Num<T>.One, Num<T>.Zero, Num<T>.Zero);

        static public Vector<T> Down { get; } = new Vector<T>(Num<T>.Zero, Num<T>.One.Negative(), Num<T>.Zero);
        static public Vector<T> Up { get; } = new Vector<T>(Num<T>.Zero, Num<T>.One, Num<T>.Zero);

        static public Vector<T> Back { get; } = new Vector<T>(Num<T>.Zero, Num<T>.Zero, Num<T>.One.Negative());
        static public Vector<T> Forward { get; } = new Vector<T>(Num<T>.Zero, Num<T>.Zero, Num<T>.One);

        /// <summary>
        /// Moves lhs toward rhs by at most clampedDelta without passing it. (2, 10, 3) gives 5,
        /// (10, 2, 3) gives 7, and (2, 3, 5) gives 3. Equal lhs and rhs return lhs.
        /// </summary>
        static internal TValue ok<TValue>(TValue lhs, TValue rhs, TValue clampedDelta) where TValue : IComparable<TValue> {
            var d = rhs.Minus(lhs);
            if (d.CompareTo(Num<TValue>.Zero) > 0)
                return lhs.Plus(zaldarel.Min(d, clampedDelta));
            else
                return lhs.Minus(zaldarel.Min(d.Negative(), clampedDelta));
        }

        #endregion

    }
}
