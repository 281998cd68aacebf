using System;
using System.Collections.Generic;
using zaldarel.Geometry;
using zaldarel;
using zaldarel.Geometry4D;
using SixLabors.ImageSharp.PixelFormats;
using zaldarel.Geometry2D;
using zaldarel.Num;
using SixLabors.ImageSharp;
using static SixLabors.ImageSharp.PixelFormats.RgbaVector;
using System.Threading.Tasks;
using System.Linq;
using SixLabors.ImageSharp.Processing;

namespace zaldarel.Geometry
{
    public static partial class Extension
    {
        /// <summary>
        /// Empty operands short-circuit before the BSP step: if A has no triangles, the result is a
        /// new Mesh built from B's triangles, and if B has none, from A's. Only two non-empty
        /// meshes reach CSG with this flag pattern.
        /// </summary>
        public static Mesh<T> Union<T>(this IMesh<T> A, IMesh<T> B) where T : IComparable<T>
        {
            if (A.TriangleVertex.Length == 0) { return new Mesh<T>(B.Triangle); }
            else if (B.TriangleVertex.Length == 0) { return new Mesh<T>(A.Triangle); }
            else { return Mesh<T>.BinarySpacePartitioning.CSG(A, B, true, false, true, false, false, true); }
        }
        /// <summary>
        /// Subtracting anything from an empty A gives A's (empty) triangles again. Subtracting an
        /// empty B leaves A's triangles unchanged. CSG runs only when both meshes have triangles.
        /// </summary>
        public static Mesh<T> Except<T>(this IMesh<T> A, IMesh<T> B) where T : IComparable<T>
        {
            if (A.TriangleVertex.Length == 0) { return new Mesh<T>(A.Triangle); }
            else if (B.TriangleVertex.Length == 0) { return new Mesh<T>(A.Triangle); }
            else { return Mesh<T>.BinarySpacePartitioning.CSG(A, B, true, false, false, true, true, false); }
        }
        /// <summary>
        /// If either side is empty, the result is a Mesh constructed from two nulls, with no call
        /// to CSG.
        /// </summary>
        public static Mesh<T> Intersect<T>(this IMesh<T> A, IMesh<T> B) where T : IComparable<T>
        {
            if (A.TriangleVertex.Length == 0) { return new Mesh<T>(null, null); }
            else if (B.TriangleVertex.Length == 0) { return new Mesh<T>(null, null); }
            else { return Mesh<T>.BinarySpacePartitioning.CSG(A, B, false, false, false, false, false, false); }
        }

        /// <summary>
        /// Computes Origin·Direction once and passes it to the overload below, so each vertex test
        /// reuses it instead of recomputing it.
        /// </summary>
        public static int? IsOn<T>(this IIndexedEnumerable<Vector<T>> self, RayPlane<T> RP)
            where T : IComparable<T>
        {
            return IsOn(self, RP, RP.Origin.Dot(RP.Direction));
        }
        /// <summary>
        /// Classifies a point set against a plane. The result is 1 if every point is on the
        /// positive side or on the plane, -1 if every point is on the negative side or on the
        /// plane, 0 if all points lie on the plane or the set is empty, and null if the set
        /// straddles the plane. Example: per-point results 1, 0, 1 give 1; results 1, -1 give null
        /// at the second point.
        /// </summary>
        public static int? IsOn<T>(this IIndexedEnumerable<Vector<T>> self, RayPlane<T> RP, T OriginDotDirection)
           where T : IComparable<T>
        {
            bool Positive = false;
            bool Negative = false;
            foreach (Vector<T> v in self)
            {
                // Only -1 and 1 change the flags; any other result, such as 0, leaves both flags
                // as they are.
                switch (v.IsOn(RP, OriginDotDirection))
                {
                    // Returns as soon as both sides have been seen, so the rest of the points are
                    // not visited.
                    case -1:
                        { Negative = true; if (Positive) { return null; } break; }
                    case 1:
                        { Positive = true; if (Negative) { return null; } break; }
                }
            }
            if (Positive)
            {
                if (Negative) { return null; }
                else { return 1; }
            }
            else
            {
                if (Negative) { return -1; }
                else { return 0; }
            }
        }

        /// <summary>
        /// Math.Round rounds midpoints to even by default, so 2.5 becomes 2 and 3.5 becomes 4.
        /// </summary>
        public static Vector<double> Round(this Vector<double> v) => new Vector<double>(Math.Round(v.x), Math.Round(v.y), Math.Round(v.z));
        /// <summary>
        /// The float components are widened to double for Math.Round and then cast back.
        /// </summary>
        public static Vector<float> Round(this Vector<float> v) => new Vector<float>((float)Math.Round(v.x), (float)Math.Round(v.y), (float)Math.Round(v.z));

        public static Vector<int> RoundToInt(this Vector<double> v) => new Vector<int>((int)Math.Round(v.x), (int)Math.Round(v.y), (int)Math.Round(v.z));
        public static Vector<int> RoundToInt(this Vector<float> v) => new Vector<int>((int)Math.Round(v.x), (int)Math.Round(v.y), (int)Math.Round(v.z));

        /// <summary>
        /// Walks the polygon's edges once, starting at vertex 0, into List, inserting a point
        /// wherever an edge crosses the plane. It then traces List from the first and from the last
        /// crossing to build the two halves. The first half returned is the positive side and the
        /// second is the negative side.
        /// </summary>
        public static (IPolygon<T>, IPolygon<T>) SplitByPlane_Lite<T>(this IPolygon<T> self, RayPlane<T> RP)
            where T : IComparable<T>
        {
            // Sub records the side of the first vertex found off the plane. It decides which slot
            // gets the whole polygon when fewer than two crossings are found.
            bool? Sub = null;
            List<(IList<Vector<T>> Parent, int IndexInParent)> Intersections = new List<(IList<Vector<T>>, int)>();
            // Each key pairs the one shared List with an index, so a lookup comes down to an index
            // lookup. The value is true when the crossing edge heads into the negative side.
            Dictionary<(IList<Vector<T>>, int), bool> IntersectionsFlag = new Dictionary<(IList<Vector<T>>, int), bool>();
            T OriginDotDirection = RP.Direction.Dot(RP.Origin);
            List<Vector<T>> List = new List<Vector<T>>() { self.Vertex[0] };
            int LastCompared = self.Vertex[0].Dot(RP.Direction).CompareTo(OriginDotDirection);
            for (int i = 0; i < self.Vertex.Length; i++)
            {
                int PathPointIndex = i == self.Vertex.Length - 1 ? 0 : i + 1;
                int PathPointCompared = self.Vertex[PathPointIndex].Dot(RP.Direction).CompareTo(OriginDotDirection);

                // An edge counts as a crossing when it moves from the plane or one side strictly
                // into the other side. Example: against the plane x = 1 with direction +x, the
                // edge (0,0)→(2,0) adds (1,0) flagged false, and the edge (2,2)→(0,2) adds (1,2)
                // flagged true.
                if ((LastCompared <= 0 && PathPointCompared > 0) || (LastCompared >= 0 && PathPointCompared < 0))
                {
                    // When the edge starts on the plane, no point is inserted. The on-plane vertex
                    // already at the end of List is recorded as the crossing instead.
                    if (LastCompared != 0) { List.Add(RP.IntersectPoint(self.Vertex[i], self.Vertex[PathPointIndex]).Value); }
                    Intersections.Add((List, List.Count - 1));
                    IntersectionsFlag.Add((List, List.Count - 1), PathPointCompared < 0);
                }

                if (!Sub.HasValue)
                {
                    if (LastCompared != 0)
                    {
                        Sub = LastCompared > 0;
                    }
                }

                // Index 0 means the closing edge back to vertex 0 has just been handled. Stopping
                // here keeps vertex 0 from being added to List a second time.
                if (PathPointIndex == 0) { break; }

                // Once the second crossing is found, List is completed with what Vertex.Sub
                // returns for PathPointIndex, and the walk ends. LastCompared is not updated after
                // this point.
                if (Intersections.Count == 2)
                {
                    List.AddRange(self.Vertex.Sub(PathPointIndex));
                    break;
                }
                else
                {
                    List.Add(self.Vertex[PathPointIndex]);
                    LastCompared = PathPointCompared;
                }
            }

            // With no full crossing, the polygon is returned whole. It goes in the first slot only
            // if the first off-plane vertex was positive. An all-on-plane polygon leaves Sub null
            // and therefore lands in the second slot.
            if (Intersections.Count < 2)
            {
                if (Sub == true) { return (self, null); }
                else { return (null, self); }
            }

            List<Vector<T>> SubProduct = new List<Vector<T>>();
            List<Vector<T>> Product = new List<Vector<T>>();

            // Each trace starts at a crossing and walks List cyclically. It adds vertices until it
            // reaches a crossing whose flag differs from the starting one, and that crossing is
            // added too. Both halves therefore contain both cut points.
            foreach ((IList<Vector<T>> Parent, int IndexInParent) Inter in new[] { Intersections.First(), Intersections.Last() })
            {
                List<Vector<T>> PolygonToAdd;
                bool Sub2 = IntersectionsFlag[Inter];
                // A crossing into the negative side starts the negative half (Product). The other
                // crossing starts the positive half (SubProduct).
                if (Sub2) { PolygonToAdd = Product; }
                else { PolygonToAdd = SubProduct; }

                (IList<Vector<T>> Parent, int IndexInParent) Temp = Inter;

                while (true)
                {
                    PolygonToAdd.Add(Temp.Parent[Temp.IndexInParent]);

                    if (IntersectionsFlag.TryGetValue(Temp, out bool State))
                    {
                        if (State != Sub2) { break; }
                    }

                    int NextIndexInParent = Temp.IndexInParent + 1;
                    // Wraps from the end of List back to index 0 so a trace can pass vertex 0.
                    if (NextIndexInParent == Temp.Parent.Count) { NextIndexInParent = 0; }
                    Temp = (Temp.Parent, NextIndexInParent);
                }
            }

            return (new SimpleConvexPolygon<T>(SubProduct), new SimpleConvexPolygon<T>(Product));
        }

        public static float ToRadian(this float degree)
        {
            // π/180 is computed in double and cast to float before the multiplication, so 180
            // degrees gives (float)π.
            return (float)(Math.PI / 180) * degree;
        }
        public static float ToDegree(this float radian)
        {
            return (180 / (float)Math.PI) * radian;
        }

        public static double ToRadian(this double degree)
        {
            return (Math.PI / 180) * degree;
        }
        public static double ToDegree(this double radian)
        {
            return (180 / Math.PI) * radian;
        }

        private static Color ToColor(RgbaVector v) => new Color(v.R, v.G, v.B, v.A);
        /// <summary>
        /// The squared Euclidean distance between the RGBA channel differences. No square root is
        /// taken, so the result grows with the square of the distance.
        /// </summary>
        private static double ColorDifference(RgbaVector a, RgbaVector b) => new Geometry4D.Vector<float>(a.R - b.R, a.G - b.G, a.B - b.B, a.A - b.A).LengthSquared;
        private static double ColorDifference(Color a, RgbaVector b) => new Geometry4D.Vector<float>(a.r - b.R, a.g - b.G, a.b - b.B, a.a - b.A).LengthSquared;
        private static double ColorDifference(Color a, Color b) => new Geometry4D.Vector<float>(a.r - b.r, a.g - b.g, a.b - b.b, a.a - b.a).LengthSquared;

    }

    public class Tetrahedron<T> : Geometry<Tetrahedron<T>, T>, IMesh<T>
         where T : IComparable<T>
    {
        /// <summary>
        /// These four fields are written only through Assign, which may reorder them. A value given
        /// for one corner can therefore end up in another field.
        /// </summary>
        protected Vector<T> _A;
        protected Vector<T> _B;
        protected Vector<T> _C;
        protected Vector<T> _D;

        /// <summary>
        /// Both operators delegate to the mesh extensions above, so an empty operand follows the
        /// same short-circuit rules.
        /// </summary>
        public static Mesh<T> operator +(Tetrahedron<T> A, IMesh<T> B) => A.Union(B);
        public static Mesh<T> operator -(Tetrahedron<T> A, IMesh<T> B) => A.Except(B);

        /// <summary>
        /// Each setter rebuilds all four corners through Assign. After setting A, reading A can
        /// return a different vertex if the new value changes which corner Assign puts first.
        /// </summary>
        public Vector<T> A { get { return _A; } set { Assign(value, _B, _C, _D); } }
        public Vector<T> B { get { return _B; } set { Assign(_A, value, _C, _D); } }
        public Vector<T> C { get { return _C; } set { Assign(_A, _B, value, _D); } }
        public Vector<T> D { get { return _D; } set { Assign(_A, _B, _C, value); } }

        /// <summary>
        /// The four faces match TriangleVertex and Triangle below, in the same order. Every face
        /// lists its corners with the same winding relative to the solid.
        /// </summary>
        public Triangle<T> ABC { get { return new Triangle<T>(_A, _B, _C); } }
        public Triangle<T> ACD { get { return new Triangle<T>(_A, _C, _D); } }
        public Triangle<T> ADB { get { return new Triangle<T>(_A, _D, _B); } }
        public Triangle<T> DCB { get { return new Triangle<T>(_D, _C, _B); } }

        public override int Count { get { return 4; } }
        public override Vector<T> this[int index]
        {
            get
            {
                // Indices wrap modulo 4, so 5 reads B. A negative index leaves a negative
                // remainder, which falls to the default case, so -1 reads A.
                switch (index % Count)
                {
                    default: return A;
                    case 1: return B;
                    case 2: return C;
                    case 3: return D;
                }
            }
            set
            {
                switch (index % Count)
                {
                    default: { A = value; break; }
                    case 1: { B = value; break; }
                    case 2: { C = value; break; }
                    case 3: { D = value; break; }
                }
            }
        }

        /// <summary>
        /// Stores the four vertices rotated so the one zaldarel.MinIndex picks becomes _A, which
        /// gives a canonical order for equal tetrahedra; the cyclic shifts for cases 1 and 2 keep
        /// the A-B-C winding, and case 3 swaps two pairs, so orientation and the sign of
        /// Determinant are preserved. Every setter goes through here, so setting one corner can
        /// move the others.
        /// </summary>
        protected void Assign(in Vector<T> A, in Vector<T> B, in Vector<T> C, in Vector<T> D)
        {
            switch (zaldarel.MinIndex(A, B, C, D))
            {
                // The default case covers index 0 and any other value MinIndex returns, keeping
                // the input order.
                default:
                    {
                        _A = A;
                        _B = B;
                        _C = C;
                        _D = D;
                        break;
                    }
                case 1:
                    {
                        _A = B;
                        _B = C;
                        _C = A;
                        _D = D;
                        break;
                    }
                case 2:
                    {
                        _A = C;
                        _B = A;
                        _C = B;
                        _D = D;
                        break;
                    }
                case 3:
                    {
                        _A = D;
                        _B = C;
                        _C = B;
                        _D = A;
                        break;
                    }
            }
            // Runs after every reordering, so HashCode is reset each time the vertices change.
            HashCode = null;
        }
        public Tetrahedron(in Vector<T> A = default, in Vector<T> B = default, in Vector<T> C = default, in Vector<T> D = default)
            : base()
        {
            Assign(in A, in B, in C, in D);
        }
        /// <summary>
        /// Takes the first four items and ignores any further ones. Missing items become default
        /// vectors before Assign reorders them.
        /// </summary>
        public Tetrahedron(IEnumerable<Vector<T>> enumable)
        {
            IEnumerator<Vector<T>> enumerator = enumable.GetEnumerator();
            Vector<T> A0 = enumerator.MoveNext() ? enumerator.Current : default;
            Vector<T> B0 = enumerator.MoveNext() ? enumerator.Current : default;
            Vector<T> C0 = enumerator.MoveNext() ? enumerator.Current : default;
            Vector<T> D0 = enumerator.MoveNext() ? enumerator.Current : default;
            Assign(in A0, in B0, in C0, in D0);
        }

        /// <summary>
        /// Divides Determinant by 6, with 6 converted from int to T through To&lt;int, T&gt;.
        /// </summary>
        public T Volume { get { return Determinant.Divide(6.To<int, T>()); } }
        public T Determinant { get { return Geometry.Determinant(A, B, C, D); } }

        /// <summary>
        /// The indices in TriangleVertex refer to this A, B, C, D order. For example, (3, 2, 1) is
        /// DCB.
        /// </summary>
        Vector<T>[] IMesh<T>.Vertex => new Vector<T>[] { A, B, C, D };
        (int, int, int)[] IMesh<T>.TriangleVertex => new (int, int, int)[] { (0, 1, 2), (0, 2, 3), (0, 3, 1), (3, 2, 1) };
        public Triangle<T>[] Triangle => new Triangle<T>[] { ABC, ACD, ADB, DCB };
        IMesh<T> IMesh<T>.Reversed => Reversed;
        /// <summary>
        /// Swapping B and C reverses the winding of every face. The constructor runs Assign again,
        /// so the stored order may differ from the arguments.
        /// </summary>
        public Tetrahedron<T> Reversed => new Tetrahedron<T>(A, C, B, D);
        bool IMesh<T>.IsComplete => true;
    }
}
