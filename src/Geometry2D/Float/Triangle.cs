/*
 * Three-vertex counterpart of the rotating quadrilateral. Every write passes through Assign, which
 * rotates the vertices so that the one at zaldarel.MinIndex comes first, keeps the winding and
 * clears the hash cache. Edge lines are built on demand and store their endpoints sorted, which
 * lets Intersect find a shared edge whatever its direction. IsConnected looks at directed edges
 * instead, and Reversed flips the winding.
 */
using System;
using System.Collections.Generic;

namespace zaldarel.Geometry2D.Float
{
    public partial class Triangle : Geometry<Triangle>
    {
        protected Vector _A, _B, _C;

        public Vector A { get => _A; set => Assign(value, _B, _C); }
        public Vector B { get => _B; set => Assign(_A, value, _C); }
        public Vector C { get => _C; set => Assign(_A, _B, value); }

        public Line AB => new Line(_A, _B);
        public Line BC => new Line(_B, _C);
        public Line CA => new Line(_C, _A);

        public Line[] Line => new Line[] { AB, BC, CA };

        public override int Count => 3;

        public override Vector this[int index]
        {
            get
            {
                // Wraps modulo 3; negative indexes leave a negative remainder and fall to A.
                switch (index % Count)
                {
                    case 0:
                        return A;
                    case 1:
                        return B;
                    case 2:
                        return C;
                }

                return A;
            }
            set
            {
                switch (index % Count)
                {
                    case 0:
                        A = value;
                        break;
                    case 1:
                        B = value;
                        break;
                    case 2:
                        C = value;
                        break;
                    default:
                        A = value;
                        break;
                }
            }
        }

        protected void Assign(Vector A, Vector B, Vector C)
        {
            // The default arm handles index 0 and anything outside 1 and 2.
            switch (zaldarel.MinIndex(A,B,C))
            {
                default:
                    this._A = A;
                    this._B = B;
                    this._C = C;
                    break;
                case 1:
                    this._A = B;
                    this._B = C;
                    this._C = A;
                    break;
                case 2:
                    this._A = C;
                    this._B = A;
                    this._C = B;
                    break;
            }
            HashCode = null;
        }

        public Triangle(in Vector A = default, in Vector B = default, in Vector C = default)
            => Assign(A, B, C);

        public Triangle(IEnumerable<Vector> enumable)
        {
            using IEnumerator<Vector>
                itr = enumable.GetEnumerator();

            var A = itr.MoveNext() ? itr.Current : default;
            var B = itr.MoveNext() ? itr.Current : default;
            var C = itr.MoveNext() ? itr.Current : default;

            Assign(A, B, C);
        }
        
        /// <summary>
        /// A stays first while B and C swap, which flips the winding.
        /// </summary>
        public Triangle Reversed => new Triangle(in _A, in _C, in _B);
        public bool IsCollinear => _A.IsCollinear(_B, _C);

        /// <summary>
        /// True when some directed edge of T runs opposite to a directed edge of this triangle,
        /// which is how two neighbours with the same winding meet. Example: (0,0), (1,0), (0,1) and
        /// (1,0), (0,0), (0,−1) share the edge (0,0)→(1,0) against (1,0)→(0,0). Rotation in Assign
        /// keeps the directed edges intact.
        /// </summary>
        public bool IsConnected(Triangle T)
        {
            return T.A.Equals(A) && T.B.Equals(C)
                || T.A.Equals(B) && T.B.Equals(A)
                || T.A.Equals(C) && T.B.Equals(B)
                
                || T.B.Equals(A) && T.C.Equals(C)
                || T.B.Equals(B) && T.C.Equals(A)
                || T.B.Equals(C) && T.C.Equals(B)
                
                || T.C.Equals(A) && T.A.Equals(C)
                || T.C.Equals(B) && T.A.Equals(A)
                || T.C.Equals(C) && T.A.Equals(B)
                ?
                   true
                :
                    false;
        }

        /// <summary>
        /// Compares this triangle's edges with those of B through Line ==, whose sorted endpoints
        /// make direction irrelevant. Returns the first shared edge in AB, BC, CA order, or null;
        /// the parameter B shadows the B vertex property.
        /// </summary>
        public Line Intersect(Triangle B)
        {
            foreach (Line A in Line)
                foreach (Line B2 in B.Line)
                    if (A == B2)
                        return A;
            
            return null;
        }

        public static Triangle operator -(Triangle T)
        {
            return T.Reversed;
        }
    }
}
