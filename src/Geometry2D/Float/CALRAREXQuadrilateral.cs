/*
 * Holds four corner points in the order given and maps a point inside them back to bilinear
 * coordinates. A, B, C and D are public fields, so nothing runs when they are assigned.
 * InterpolationFactors treats A→B and C→D as the two opposite edges of a bilinear patch and solves
 * a quadratic for the parameter between them. Identity is the unit square laid out so that the
 * factors of a point equal the point itself.
 */
using System;
using System.Collections.Generic;

namespace zaldarel.Geometry2D.Float
{
    public class CALRAREXQuadrilateral : Geometry<CALRAREXQuadrilateral>
    {
        public Vector A, B, C, D;

        public override int Count => 4;

        public CALRAREXQuadrilateral(Vector a, Vector b, Vector c, Vector d)
        {
            A = a;
            B = b;
            C = c;
            D = d;
        }

        /// <summary>
        /// Missing items fall back to default, the zero vector, and items past the fourth are never
        /// read.
        /// </summary>
        public CALRAREXQuadrilateral(IEnumerable<Vector> enumable)
        {
            IEnumerator<Vector>
                itr = enumable.GetEnumerator();

            A = itr.MoveNext() ? itr.Current : default;
            B = itr.MoveNext() ? itr.Current : default;
            C = itr.MoveNext() ? itr.Current : default;
            D = itr.MoveNext() ? itr.Current : default;
        }

        public override Vector this[int index]
        {
            get
            {
                // The index wraps modulo 4, so 5 reads B; a negative index leaves a negative
                // remainder, matches no case and falls through to A.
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
                // Uses the same modulo-4 wrap as the getter; negative indexes reach the default
                // arm and write A.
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

        public override string ToString()
            => String.Format("[{0}, {1}, {2}, {3}]", A, B, C, D);

        /// <summary>
        /// Scans all four corners for the min and max on each axis; the first tuple item holds the
        /// smallest x and y, which the name Left_Top treats as top. Example: corners (2,3), (0,5),
        /// (4,1), (1,1) give ((0,1), (4,5)).
        /// </summary>
        public (Vector Left_Top, Vector Right_Bottom) AABBRect()
        {
            float left = this[0].x,
                  right = this[0].x,

                  top = this[0].y,
                  bottom = this[0].y;

            for(int i = 1; i < Count; i++)
            {
                left = Math.Min(left, this[i].x);
                right = Math.Max(right, this[i].x);

                top = Math.Min(top, this[i].y);
                bottom = Math.Max(bottom, this[i].y);
            }
            
            return (new Vector(left, top), new Vector(right, bottom));
        }

        /// <summary>
        /// Inverts p = C + t(A−C) + s(D−C) + st(C−D+B−A), so t = 1 runs along A→B and t = 0 along
        /// C→D, with s the position along those edges. Eliminating s leaves a·t² + b·t + c = 0 in
        /// the locals a, b and c, and the result is (s, 1 − t). Example with Identity and p =
        /// (0.25, 0.5): a = 0, b = −1, c = 0.5, so t = 0.5, s = 0.25 and the result is (0.25, 0.5).
        /// </summary>
        public Vector InterpolationFactors(Vector p)
        {
            float A, B;

            float a = (C.x - D.x + this.B.x - this.A.x) * (this.A.y - C.y)
                    - (C.y - D.y + this.B.y - this.A.y) * (this.A.x - C.x);

            float b = (D.x - C.x) * (this.A.y - C.y)
                    - (D.y - C.y) * (this.A.x - C.x)
                    + (p.x - C.x) * (C.y - D.y + this.B.y - this.A.y)
                    - (p.y - C.y) * (C.x - D.x + this.B.x - this.A.x);

            float c = (p.x - C.x) * (D.y - C.y)
                    - (p.y - C.y) * (D.x - C.x);

            // A very small a, of either sign, is treated as degenerate.
            if (Math.Abs(a) < float.Epsilon)
            {
                // With a at zero the quadratic reduces to the linear b·t + c = 0.
                B = -c / b;
            }
            else
            {
                // A negative discriminant means there is no real t, and the method returns the
                // zero vector.
                float delta = b * b - 4.0f * a * c;

                if (delta < 0.0f)
                {
                    // Error.
                    return new Vector();
                }

                float sqrtDelta = (float)Math.Sqrt(delta);

                B = (-b + sqrtDelta) / (2.0f * a);
                // The + root is kept if it lies in [0, 1]; otherwise the − root is taken without a
                // range check of its own.
                if ((B < 0.0f) || (B > 1.0f)) B = (-b - sqrtDelta) / (2.0f * a);
            }

            // Once t is known, s comes from the x row of the mapping; the y row is not used.
            A = (p.x - C.x - (this.A.x - C.x) * B) / (D.x - C.x + (C.x - D.x + this.B.x - this.A.x) * B);

            return new Vector(A, 1 - B);
        }

        /// <summary>
        /// With corners (0,0), (1,0), (0,1), (1,1) the mapping is the identity, so
        /// InterpolationFactors returns p unchanged for points in the unit square.
        /// </summary>
        public static CALRAREXQuadrilateral Identity { get; }
            = new CALRAREXQuadrilateral(
                new Vector(0.0f, 0.0f),
                new Vector(1.0f, 0.0f),
                new Vector(0.0f, 1.0f),
                new Vector(1.0f, 1.0f)
                );
    }
}
