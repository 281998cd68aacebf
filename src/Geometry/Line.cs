/*
 * Represents a segment or line through two points kept in sorted order, so a segment and its
 * reverse are equal and hash alike. Every write to the ends goes through Assign, which orders them
 * and clears the cached hash from Geometry. The intersection methods find where the segment meets
 * a triangle, using a determinant and barycentric weights. They also find where two lines cross or
 * overlap, returning a Vector, a Line or null through IIntersection. The short overloads at the
 * end discard the out values.
 */
using System;
using System.Collections.Generic;
using zaldarel.Num;

namespace zaldarel.Geometry
{
    public partial class Line<T> : Geometry<Line<T>, T>, IIntersection where T : IComparable<T>
    {
        /// <summary>
        /// Assign always leaves _A no greater than _B in Vector order.
        /// </summary>
        protected Vector<T> _A, _B;
        public Vector<T> A
        {
            get => _A;
            // Setting one end may swap it with the other. With ends (1,0,0) and (5,0,0), setting A
            // to (9,0,0) leaves A = (5,0,0) and B = (9,0,0).
            set => Assign(value, B);
        }
        public Vector<T> B
        {
            get => _B;
            set => Assign(A, value);
        }

        public override int Count => 2;
        public override Vector<T> this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0: return A;
                    case 1: return B;
                }
                throw new IndexOutOfRangeException();
            }
            set
            {
                switch (index)
                {
                    case 0: A = value; return;
                    case 1: B = value; return;
                }
                throw new IndexOutOfRangeException();
            }
        }

        protected void Assign (in Vector<T> A, in Vector<T> B) {
            if (A.CompareTo(B) < 0)
            {
                _A = A;
                _B = B;
            }
            else
            {
                _A = B;
                _B = A;
            }

            // The ends changed, so the cached hash must be dropped, or GetHashCode would keep
            // returning the old value.
            HashCode = null;
        }

        public Line(in Vector<T> A = default, in Vector<T> B = default)
        {
            Assign(A, B);
        }
        public Line(IEnumerable<Vector<T>> enumable)
        {
            using var e = enumable.GetEnumerator();
            // Only the first two items are read, and a missing one becomes the default vector.
            var A = e.MoveNext() ? e.Current : default;
            var B = e.MoveNext() ? e.Current : default;
            Assign(A, B);
        }

        /// <summary>
        /// Where the segment A to B meets the triangle: t in [0, 1] from A, u and v the weights of
        /// a.B and a.C; null when parallel or missed.
        /// </summary>
        public Vector<T>? IntersectPoint(Triangle<T> a, out T t, out T u, out T v)
        {
            // Out values are zeroed first so every early null return leaves them defined.
            t = u = v = Num<T>.Zero;
            var zero = Num<T>.Zero; var one = Num<T>.One;
            var D = B - A;
            var e1 = a.B - a.A;
            var e2 = a.C - a.A;
            var P = D.Cross(e2);
            var det = e1.Dot(P);
            // A zero determinant means the segment direction is parallel to the triangle's plane.
            // Its sign is not checked, since u, v and t are all divided by it, so both triangle
            // windings are hit.
            if (det.CompareTo(zero) == 0) return null;
            var S = A - a.A;
            u = S.Dot(P).Divide(det);
            if (u.CompareTo(zero) < 0 || u.CompareTo(one) > 0) return null;
            var Q = S.Cross(e1);
            v = D.Dot(Q).Divide(det);
            if (v.CompareTo(zero) < 0 || u.Plus(v).CompareTo(one) > 0) return null;
            // t is measured from A, the smaller end after Assign, so it runs from 0 at A to 1 at
            // B.
            t = e2.Dot(Q).Divide(det);
            if (t.CompareTo(zero) < 0 || t.CompareTo(one) > 0) return null;
            return A + D * t;
        }
        public bool IsIntersect(Triangle<T> a, out T u, out T v) => IntersectPoint(a, out T _, out u, out v) != null;
        /// <summary>
        /// The crossing point of two lines (a Vector), their overlap when collinear (a Line, or a
        /// Vector when they only touch), or null. t and s are the positions on this line and on L;
        /// LineSegment false means infinite lines.
        /// </summary>
        public IIntersection Intersect(Line<T> L, out T t, out T s, bool LineSegment)
        {
            var zero = Num<T>.Zero; var one = Num<T>.One;
            t = s = zero;
            var d1 = B - A;
            var d2 = L.B - L.A;
            var r = L.A - A;
            var n = d1.Cross(d2);
            var nn = n.LengthSquared;
            // A zero cross product means the directions are parallel. The collinear case is then
            // handled by projecting L's ends onto this line.
            if (nn.CompareTo(zero) == 0)
            {
                if (r.Cross(d1) != Vector<T>.Zero) return null;
                if (!LineSegment) return this;
                var dd = d1.Dot(d1);
                // t0 and t1 are L's ends as positions on this line. For example, this
                // (0,0,0)-(2,0,0) and L (1,0,0)-(3,0,0) give 0.5 and 1.5, clamped to 0.5 and 1,
                // returning the Line (1,0,0)-(2,0,0). Only t is set here; s stays zero.
                var t0 = r.Dot(d1).Divide(dd);
                var t1 = (L.B - A).Dot(d1).Divide(dd);
                if (t0.CompareTo(t1) > 0) (t0, t1) = (t1, t0);
                if (t0.CompareTo(zero) < 0) t0 = zero;
                if (t1.CompareTo(one) > 0) t1 = one;
                var order = t0.CompareTo(t1);
                if (order > 0) return null;
                t = t0;
                if (order == 0) return A + d1 * t0;
                return new Line<T>(A + d1 * t0, A + d1 * t1);
            }
            // Non-parallel lines that do not share a plane never meet.
            if (r.Dot(n).CompareTo(zero) != 0) return null;
            // Example: this (0,0,0)-(2,0,0) and L (1,-1,0)-(1,1,0) give n = (0,0,4), nn = 16, t =
            // 8/16 = 0.5 and s = 0.5, so the point is (1,0,0).
            t = r.Cross(d2).Dot(n).Divide(nn);
            s = r.Cross(d1).Dot(n).Divide(nn);
            if (LineSegment && (t.CompareTo(zero) < 0 || t.CompareTo(one) > 0 || s.CompareTo(zero) < 0 || s.CompareTo(one) > 0)) return null;
            return A + d1 * t;
        }

        public bool IsIntersect(Triangle<T> a) => IsIntersect(a, out T _, out T _);
        public Vector<T>? IntersectPoint(Triangle<T> a) => IntersectPoint(a, out T _, out T _, out T _);
        public IIntersection Intersect(Line<T> L, bool LineSegment = true) => Intersect(L, out T _, out T _, LineSegment);
    }

}
