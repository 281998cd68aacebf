/*
 * Stores a four-vertex polygon in a canonical rotation. Every vertex write goes through Assign,
 * which cycles the vertices so that the one picked by zaldarel.MinIndex comes first, keeps their
 * winding order and clears the cached hash. Edges, the vertex array and Reversed are rebuilt from
 * the stored fields on each access, so they reflect later changes. IsConvex and Area read the
 * vertices in stored order, which matches the input order up to rotation.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace zaldarel.Geometry2D.Float
{
    public partial class Quadrilateral : Geometry<Quadrilateral>, IPolygon
    {
        protected Vector _A, _B, _C, _D;

        /// <summary>
        /// Each setter can trigger a new rotation, so after A = v the new vector may sit under
        /// another name.
        /// </summary>
        public Vector A { get => _A; set => Assign(value, _B, _C, _D); }
        public Vector B { get => _B; set => Assign(_A, value, _C, _D); }
        public Vector C { get => _C; set => Assign(_A, _B, value, _D); }
        public Vector D { get => _D; set => Assign(_A, _B, _C, value); }

        /// <summary>
        /// Each Line stores its two endpoints sorted, so an edge loses its direction.
        /// </summary>
        public Line AB => new Line(_A, _B);
        public Line BC => new Line(_B, _C);
        public Line CD => new Line(_C, _D);
        public Line DA => new Line(_D, _A);

        public Line[] Line => new Line[] { AB, BC, CD, DA };

        public override int Count => 4;

        public Vector[] Vertex => new Vector[] { A, B, C, D };

        public override Vector this[int index]
        {
            get
            {
                // Wraps modulo 4; a negative index gives a negative remainder and lands on A.
                switch (index % Count)
                {
                    case 0:
                        return A;
                    case 1:
                        return B;
                    case 2:
                        return C;
                    case 3:
                        return D;
                }

                return A;
            }
            set
            {
                // Writes go through the rotating property setters, so q[0] = v may leave v in
                // another slot.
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
                    case 3:
                        D = value;
                        break;
                    default:
                        A = value;
                        break;
                }
            }
        }

        protected void Assign(Vector A, Vector B, Vector C, Vector D)
        {
            // The default arm covers index 0 and any value outside 1 to 3.
            switch(zaldarel.MinIndex(A, B, C, D))
            {
                default:
                    this._A = A;
                    this._B = B;
                    this._C = C;
                    this._D = D;
                    break;
                case 1:
                    this._A = B;
                    this._B = C;
                    this._C = D;
                    this._D = A;
                    break;
                case 2:
                    this._A = C;
                    this._B = D;
                    this._C = A;
                    this._D = B;
                    break;
                case 3:
                    this._A = D;
                    this._B = A;
                    this._C = B;
                    this._D = C;
                    break;
            }
            HashCode = null;
        }

        public Quadrilateral(in Vector A, in Vector B, in Vector C, in Vector D)
            => Assign(A, B, C, D);

        public Quadrilateral(IEnumerable<Vector> enumable)
        {
            using IEnumerator<Vector>
                itr = enumable.GetEnumerator();

            var A = itr.MoveNext() ? itr.Current : default;
            var B = itr.MoveNext() ? itr.Current : default;
            var C = itr.MoveNext() ? itr.Current : default;
            var D = itr.MoveNext() ? itr.Current : default;

            Assign(A, B, C, D);
        }

        public bool IsConvex
        {
            get
            {
                // The z of (b−a)×(c−b), which measures the turn made at b.
                Func<Vector, Vector, Vector, float> cross = (a, b, c)
                    => (b.x - a.x) * (c.y - b.y) - (b.y - a.y) * (c.x - b.x);

                
                float crossAB = cross(A,B,C),
                      crossBC = cross(B,C,D),
                      crossCD = cross(C,D,A),
                      crossDA = cross(D,A,B);

                // The shape is convex when all four turns share a sign, zeros allowed, so
                // collinear or degenerate corners still pass. Example: the square (0,0), (1,0),
                // (1,1), (0,1) gives 1 at every corner, hence true.
                return (crossAB >= 0 && crossBC >= 0 && crossCD >= 0 && crossDA >= 0)
                    || (crossAB <= 0 && crossBC <= 0 && crossCD <= 0 && crossDA <= 0);
            }
        }

        /// <summary>
        /// Keeps A first and reverses the winding; the constructor may rotate the vertices again.
        /// </summary>
        public Quadrilateral Reversed => new Quadrilateral(in _A, in _D, in _C, in _B);
        IPolygon IPolygon.Reversed => Reversed;
        public static Quadrilateral operator -(Quadrilateral T) => T.Reversed;

        public float Area
        {
            get
            {
                // Shoelace sum with T trailing i, starting at the last vertex so the closing edge
                // D→A is included; the local A shadows the vertex property. Example: the unit
                // square (0,0), (1,0), (1,1), (0,1) sums 0 + 0 + 1 + 1 = 2, giving area 1.
                float A = 0;
                int T = Count - 1;
                
                for (int i = 0; i < Count; i++)
                {
                    A += this[T].x * this[i].y - this[i].x * this[T].y;
                    T = i;
                }

                // The absolute value removes the winding sign.
                return Math.Abs(A * 0.5f);
            }
        }
    }
}
