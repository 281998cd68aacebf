using System;
using System.Collections.Generic;

namespace zaldarel.Geometry
{
    public partial class Line<T> : Geometry<Line<T>, T>, IIntersection where T : IComparable<T>
    {
        /// <summary>
        /// The endpoints are kept sorted with _A not greater than _B, so a segment equals its
        /// reverse.
        /// </summary>
        protected Vector<T> _A, _B;
        public Vector<T> A
        {
            get => _A;
            // Setting either end re-sorts both ends, so after the assignment A may hold the other
            // value.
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

            // The vertex order may have changed, so the cached hash must be dropped.
            HashCode = null;
        }

        public Line(in Vector<T> A = default, in Vector<T> B = default)
        {
            Assign(A, B);
        }
        public Line(IEnumerable<Vector<T>> enumable)
        {
            var e = enumable.GetEnumerator();
            // Missing elements default, so a sequence of zero or one element still gives a line.
            var A = e.MoveNext() ? e.Current : default;
            var B = e.MoveNext() ? e.Current : default;
            Assign(A, B);
        }

        public bool IsIntersect(Triangle<T> a) => IsIntersect(a, out T _, out T _);
        public Vector<T>? IntersectPoint(Triangle<T> a) => IntersectPoint(a, out T _, out T _, out T _);
        public IIntersection Intersect(Line<T> L, bool LineSegment = true) => Intersect(L, out T _, out T _, LineSegment);
    }

}
