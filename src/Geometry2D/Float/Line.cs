using System;
using System.Collections.Generic;

namespace zaldarel.Geometry2D.Float
{
    /// <summary>
    /// Segment whose endpoints are kept sorted, so (p,q) and (q,p) give the same Line and compare
    /// and hash equal.
    /// </summary>
    public class Line : Geometry<Line>
    {
        protected Vector _A, _B;

        /// <summary>
        /// Setting one endpoint may swap the two, so after A = v the value can end up in B.
        /// </summary>
        public Vector A { get => _A; set => Assign(value, _B); }
        public Vector B { get => _B; set => Assign(_A, value); }

        public override int Count => 2;
        public override Vector this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0:
                        return A;
                    case 1:
                        return B;
                }

                throw new IndexOutOfRangeException();
            }
            set
            {
                switch (index)
                {
                    case 0:
                        A = value;
                        break;
                    case 1:
                        B = value;
                        break;
                    default:
                        throw new IndexOutOfRangeException();
                }
            }
        }

        /// <summary>
        /// Puts the smaller vector in _A; with equal vectors the order is irrelevant.
        /// </summary>
        protected void Assign(Vector A, Vector B)
        {
            if (A.CompareTo(B) < 0)
            {
                this._A = A;
                this._B = B;
            }
            else
            {
                this._A = B;
                this._B = A;
            }
            HashCode = null;
        }

        public Line(Vector A = default, Vector B = default)
            => Assign(A, B);

        public Line(IEnumerable<Vector> enumable)
        {
            using System.Collections.Generic.IEnumerator<Vector>
                itr = enumable.GetEnumerator();
            // Missing items become the zero vector.
            var A = itr.MoveNext() ? itr.Current : default;
            var B = itr.MoveNext() ? itr.Current : default;
            Assign(A, B);
        }

        public Vector? Intersect(Line L, out float tA, out float tB, bool LineSegment = true)
        {
            tA = tB = 0;

            // Cross product of the two direction vectors; zero means parallel or collinear,
            // including a zero-length segment.
            float de = 
                (L.B.y - L.A.y) * (this.B.x - this.A.x) -
                (L.B.x - L.A.x) * (this.B.y - this.A.y);

            if (de == 0)
                return null;

            float nume_a = (L.B.x - L.A.x) * (A.y - L.A.y)
                         - (L.B.y - L.A.y) * (A.x - L.A.x),

                  nume_b = (this.B.x - this.A.x) * (A.y - L.A.y) -
                           (this.B.y - this.A.y) * (A.x - L.A.x);

            // tA is the fraction along this line and tB along L; 0 and 1 are the endpoints.
            // Because endpoints are sorted, t runs from the smaller endpoint.
            tA = nume_a / de;
            tB = nume_b / de;

            // Without LineSegment the infinite lines are intersected and t may be outside 0..1.
            if (LineSegment && 
                (tA < 0 || tA > 1 || tB < 0 || tB > 1))
                return null;
            
            // Example: (0,0)-(2,2) against (0,2)-(2,0) gives tA=tB=0.5 and the point (1,1).
            return new Vector(
                tA * (this.B.x - this.A.x) + this.A.x,
                tA * (this.B.y - this.A.y) + this.A.y
                );
        }

        public Vector? Intersect(Line L, bool LineSegment = true)
            => Intersect(L, out float t0, out float t1, LineSegment);

        public override string ToString() => Json.ToJson(this, true);


        /// <summary>
        /// Y = mX + d
        /// the straight line equation.
        /// this will get m.
        /// </summary>
        public float XToYRate => (B.y - A.y) / (B.x - A.x);

        /// <summary>
        /// let X=x; get Y; along the straight line equation, that passes A and B.
        /// </summary>
        public float XToY(float x) => (x - A.x) / (B.x - A.x) * (B.y - A.y) + A.y;
        /// <summary>
        /// let Y=y; get X; along the straight line equation, that passes A and B.
        /// </summary>
        public float YToX(float y) => (y - A.y) / (B.y - A.y) * (B.x - A.x) + A.x;

        /// <summary>
        /// let X=x; get Y; along the straight line whose gradient is 'XToYRate'.
        /// </summary>
        public float XToY(float x, float XToYRate) => (x - A.x) * XToYRate + A.y;
        /// <summary>
        /// let Y=y; get X; along the straight line whose gradient is 'XToYRate'.
        /// </summary>
        public float YToX(float y, float XToYRate) => (y - A.y) / XToYRate + A.x;
    }
}
