/*
 * Immutable 2D float vector with component-wise arithmetic, angle helpers and a lexicographic
 * order that the shape classes use to sort and compare vertices. Equality is defined through
 * CompareTo rather than raw float ==, and the hash combines both components. Indexing and
 * enumeration expose x as element 0 and y as element 1, and implicit conversions move values to
 * and from Geometry2D.Vector<float>.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using static zaldarel.zaldarel;

namespace zaldarel.Geometry2D.Float
{
    public readonly partial struct Vector : IIndexedEnumerable<float>, IComparable<Vector>
    {
        public readonly float x, y;

        public Vector(float x = 0, float y = 0)
        {
            this.x = x;
            this.y = y;
        }

        /// <summary>
        /// Missing items default to 0, and items past the second are ignored.
        /// </summary>
        public Vector(IEnumerable<float> enumable)
        {
            IEnumerator<float>
                itr = enumable.GetEnumerator();

            x = itr.MoveNext() ? itr.Current : default;
            y = itr.MoveNext() ? itr.Current : default;
        }

        public override int GetHashCode() => (527 + x.GetHashCode()) * 31 + y.GetHashCode();
        public float Length => (float)Math.Sqrt(LengthSquared);
        /// <summary>
        /// A zero vector gives NaN components, since 0/0 is NaN for floats.
        /// </summary>
        public Vector Normalized => this / Length;
        /// <summary>
        /// The z of (b-a)x(c-a) is zero.
        /// </summary>
        public bool IsCollinear(in Vector b, in Vector c) => (b.x - x) * (c.y - y) == (b.y - y) * (c.x - x);
        public float LengthSquared => x * x + y * y;

        public float Dot(in Vector b)
            => x * b.x
             + y * b.y;
        /// <summary>
        /// This is not a full cross product: the 2D cross value x·b.y − y·b.x equals the result's x
        /// minus its y.
        /// </summary>
        public Vector Cross(in Vector b)
            => new Vector(x * b.y, y * b.x);

        /// <summary>
        /// Rotates 90° clockwise with y pointing up: (1,0) becomes (0,−1).
        /// </summary>
        public Vector Vertical => new Vector(y, -x);
        
        /// <summary>
        /// An unsigned angle in [0, π] from the normalized dot product; a zero-length vector on
        /// either side yields NaN.
        /// </summary>
        public float Radian(in Vector b)
            => (float)Math.Acos(Dot(b) / Length / b.Length);
        public float Angle(in Vector b)
            => (float)(Radian(b) * 180f / Math.PI);

        public float DirectionRadian
        {
            get
            {
                // Measures counterclockwise from Right over [0, 2π): the upper half-plane uses the
                // angle to Right, the lower one adds π to the angle to Left. Example: (1,−1) is
                // 3π/4 from Left, giving 7π/4.
                if (y >= 0)
                    return this.Radian(Right);

                return (float)(this.Radian(Left) + Math.PI);
            }
        }
        public float DirectionAngle => (float)(DirectionRadian * 180f / Math.PI);

        /// <summary>
        /// The result is unit length whatever the input length.
        /// </summary>
        public Vector Rotated(float angle)
        {
            // Converts degrees to radians and combines the unit vector with its clockwise
            // perpendicular, so positive angles turn clockwise: (1,0) rotated by 90 gives (0,−1).
            double radAngle = (angle * Math.PI) / 180;

            Vector normalized = Normalized;
            float cos = (float)Math.Cos(radAngle),
                  sin = (float)Math.Sin(radAngle);

            Vector vertical = normalized.Vertical;

            return new Vector(
                normalized[0] * cos + vertical[0] * sin,
                normalized[1] * cos + vertical[1] * sin
                );
        }

        public override string ToString()=> Json.ToJson(this, true);

        public Geometry2D.Vector<ToT> To<ToT>()
            where ToT : IComparable<ToT>
            => new Geometry2D.Vector<ToT>(x.To<float, ToT>(), y.To<float, ToT>());

        public int Count => 2;
        public IEnumerator<float> GetEnumerator()
            => new IndexedEnumerator<Vector, float>(this);
        IEnumerator IEnumerable.GetEnumerator()
            => new IndexedEnumerator<Vector, float>(this);

        public static Vector Zero { get; } = new Vector(0, 0);
        public static Vector One { get; } = new Vector(1, 1);
        public static Vector Left { get; } = new Vector(-1, 0);
        public static Vector Right { get; } = new Vector(1, 0);
        public static Vector Down { get; } = new Vector(0, -1);
        public static Vector Up { get; } = new Vector(0, 1);
        /// <summary>
        /// Unlike the shape indexers, this one does not wrap; any index other than 0 or 1 throws.
        /// </summary>
        public float this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0:
                        return x;
                    case 1:
                        return y;
                }

                throw new IndexOutOfRangeException();
            }
        }

        public static Vector operator +(in Vector a, in Vector b) => new Vector(a.x + b.x, a.y + b.y);
        public static Vector operator -(in Vector a, in Vector b) => new Vector(a.x - b.x, a.y - b.y);
        /// <summary>
        /// This is a component-wise product, not a dot product: (2,3) * (4,5) is (8,15).
        /// </summary>
        public static Vector operator *(in Vector a, in Vector b) => new Vector(a.x * b.x, a.y * b.y);
        public static Vector operator /(in Vector a, in Vector b) => new Vector(a.x / b.x, a.y / b.y);
        public static Vector operator %(in Vector a, in Vector b) => new Vector(a.x % b.x, a.y % b.y);

        public static Vector operator +(in Vector a, float b) => new Vector(a.x + b, a.y + b);
        public static Vector operator -(in Vector a, float b) => new Vector(a.x - b, a.y - b);
        public static Vector operator *(in Vector a, float b) => new Vector(a.x * b, a.y * b);
        /// <summary>
        /// The multiply runs in double and each component is cast back to float.
        /// </summary>
        public static Vector operator *(in Vector a, double b) => new Vector((float)(a.x * b), (float)(a.y * b));
        public static Vector operator /(in Vector a, float b) => new Vector(a.x / b, a.y / b);
        public static Vector operator %(in Vector a, float b) => new Vector(a.x % b, a.y % b);
        public static Vector operator -(in Vector a) => new Vector(-a.x, -a.y);

        public Vector Abs => new Vector(Math.Abs(x), Math.Abs(y));
        public Vector Sqrt => new Vector((float)Math.Sqrt(x), (float)Math.Sqrt(y));
        /// <summary>
        /// Orders by x, then y, using float.CompareTo, so NaN sorts below every number and compares
        /// equal to another NaN.
        /// </summary>
        public int CompareTo(in Vector b)
        {
            int rtn;

            foreach (int i in global::zaldarel.Extension.Range(Count))
                if ((rtn = this[i].CompareTo(b[i])) != 0)
                    return rtn;
            
            return 0;
        }

        int IComparable<Vector>.CompareTo(Vector b) => CompareTo(in b);

        public override bool Equals(object o)
        {
            if (o == null || this.GetType() != o.GetType())
                return false;
            Vector o2 = (Vector)o;
            // Because equality rests on CompareTo, NaN components count as equal here, unlike with
            // float ==.
            return CompareTo(in o2) == 0;
        }
        public static bool operator ==(in Vector a, in Vector b) => a.Equals(b);
        public static bool operator !=(in Vector a, in Vector b) => !a.Equals(b);

        public static implicit operator Vector(Geometry2D.Vector<float> a) => new Vector(a.x, a.y);
        public static implicit operator Geometry2D.Vector<float>(Vector a) => new Geometry2D.Vector<float>(a.x, a.y);
        
        /// <summary>
        /// Moves lhs toward rhs by at most clampedDelta without overshooting. Example: MoveTowards(0,5,2)=2
        /// and MoveTowards(0,1,2)=1.
        /// </summary>
        internal static float MoveTowards(float lhs, float rhs, float clampedDelta)
        {
            float deltaRaw = rhs - lhs;

            // A negative clampedDelta moves the result away from rhs. Example: MoveTowards(5, 0,
            // 2) takes the second branch and gives 5 − Min(5, 2) = 3.
            if(deltaRaw > 0)
                return lhs + Min(deltaRaw, clampedDelta);
            
            return lhs - Min(-deltaRaw, clampedDelta);
        }
    }
}
