using System;
using zaldarel.Num;

namespace zaldarel.Geometry
{
    public class Ray<T> where T : IComparable<T>
    {

        public Vector<T> Origin;
        public Vector<T> Direction;

        public Ray() { }
        public Ray(in Vector<T> Origin = default, in Vector<T> Direction = default)
        {
            this.Origin = Origin;
            this.Direction = Direction;
        }

        /// <summary>
        /// Uses the same 527/31 hash pattern as Vector, combining origin and then direction.
        /// </summary>
        public override int GetHashCode() => (527 + Origin.GetHashCode()) * 31 + Direction.GetHashCode();
        public override bool Equals(object o) => o is Ray<T> r && GetType() == o.GetType() && Origin == r.Origin && Direction == r.Direction;
        public static bool operator ==(Ray<T> a, Ray<T> b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(Ray<T> a, Ray<T> b) => !(a == b);
    }

    /// <summary>
    /// A plane: Origin is a point of it and Direction its normal, of any length.
    /// </summary>
    public partial class RayPlane<T> : Ray<T> where T : IComparable<T>
    {
        public RayPlane(in Vector<T> Origin, in Vector<T> Direction) : base(Origin, Direction) { }

        /// <summary>
        /// The point A + (B-A)t where the segment meets the plane, with t = n.(Origin-A) / n.(B-A);
        /// null when the segment is parallel to the plane or t is outside [0, 1]. A is the smaller
        /// end, so the point is the same whichever way the segment is walked.
        /// </summary>
        public Vector<T>? IntersectPoint(in Vector<T> A, in Vector<T> B)
        {
            if (A.CompareTo(B) > 0) return IntersectPoint(B, A);
            var d = Direction.Dot(B - A);
            if (d.CompareTo(Num<T>.Zero) == 0) return null;
            var t = Direction.Dot(Origin - A).Divide(d);
            if (t.CompareTo(Num<T>.Zero) < 0 || t.CompareTo(Num<T>.One) > 0) return null;
            return A + (B - A) * t;
        }

        /// <summary>
        /// The normal divided by the absolute value of its largest component (sign kept) and the
        /// offset of the plane along it: equal for the same plane and facing, whatever point and
        /// normal length built it.
        /// </summary>
        (Vector<T> normal, T offset) Canonical
        {
            get
            {
                var a = Direction.Abs;
                var m = a.x.CompareTo(a.y) >= 0 ? (a.x.CompareTo(a.z) >= 0 ? a.x : a.z) : (a.y.CompareTo(a.z) >= 0 ? a.y : a.z);
                var n = Direction / m;
                return (n, n.Dot(Origin));
            }
        }
        public override bool Equals(object o) => o is RayPlane<T> p && Canonical.Equals(p.Canonical);
        public override int GetHashCode() => Canonical.GetHashCode();

        /// <summary>
        /// Copies both endpoints to locals so they can be passed by readonly reference.
        /// </summary>
        public Vector<T>? IntersectPoint(Line<T> L)
        {
            var A = L.A;
            var B = L.B;
            return IntersectPoint(in A, in B);
        }
    }

    /// <summary>
    /// Value-equal key of the infinite, undirected line through two points: Direction is divided
    /// by its first component of largest magnitude (which becomes +1), Origin is the point of the
    /// line nearest the origin.
    /// </summary>
    public class RayLine<T> : Ray<T> where T : IComparable<T>
    {
        public RayLine(in Vector<T> A, in Vector<T> B)
        {
            var d = B - A;
            var a = d.Abs;
            var m = a.x.CompareTo(a.y) >= 0 ? (a.x.CompareTo(a.z) >= 0 ? d.x : d.z) : (a.y.CompareTo(a.z) >= 0 ? d.y : d.z);
            Direction = d / m;
            Origin = A - Direction * A.Dot(Direction).Divide(Direction.Dot(Direction));
        }
    }
}
