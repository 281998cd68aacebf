/*
 * Triangulates planar polygons with holes by ear clipping, and sorts loose outline and hole loops
 * into nested polygons whose windings alternate by level. The vector helpers give collinearity,
 * the Newell normal and squared area. Polygon<T> stores its vertices behind a cyclically wrapping
 * indexer, together with an unnormalised normal that every convexity and containment test in the
 * ear code reads. GetTriangles splices a hole into the outline through a two-way bridge once one
 * of its vertices blocks an ear, then clips ears until three vertices remain. MultiHolePolygon
 * splits self-touching loops and reuses ear clipping in RemoveOuterHoles to keep only holes lying
 * inside an outline. It then walks the nesting tree level by level to emit the polygons on the
 * requested side.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zaldarel.Num;

namespace zaldarel.Geometry
{
    public static partial class Geometry
    {
        /// <summary>
        /// (B-A)x(C-A) is the zero vector.
        /// </summary>
        public static bool IsCollinear<T>(this in Vector<T> A, in Vector<T> B, in Vector<T> C) where T : IComparable<T>
            => (B - A).Cross(C - A) == Vector<T>.Zero;
        /// <summary>
        /// Newell normal: the sum of v[i] x v[i+1] round the loop, twice the area long.
        /// </summary>
        public static Vector<T> NewellNormal<T>(this IEnumerable<Vector<T>> vertex) where T : IComparable<T>
        {
            // Materialised once so the wrap-around index (i + 1) % Length can reach back to the
            // first vertex; an empty input skips the loop and yields Zero, and a single vertex
            // adds only v[0] x v[0], which is also Zero.
            var v = vertex.ToArray();
            var n = Vector<T>.Zero;
            // Unit square (0,0,0),(1,0,0),(1,1,0),(0,1,0): only the two middle terms are nonzero,
            // each (0,0,1), so n = (0,0,2), twice the area along +z with the sign set by the
            // winding; AreaSquared then gives 4 * 0.25 = 1.
            for (int i = 0; i < v.Length; i++) n += v[i].Cross(v[(i + 1) % v.Length]);
            return n;
        }
        /// <summary>
        /// Squared area of the loop: |Newell normal|^2 / 4.
        /// </summary>
        public static T AreaSquared<T>(this IEnumerable<Vector<T>> vertex) where T : IComparable<T>
            => vertex.NewellNormal().LengthSquared.Multiply(0.25);
        /// <summary>
        /// Six times the signed volume of tetrahedron ABCD: the 3x3 determinant whose rows are A-B,
        /// A-C and A-D, expanded by the rule of Sarrus; it is zero when the four points are
        /// coplanar and changes sign if two of B, C, D are swapped.
        /// </summary>
        public static T Determinant<T>(this in Vector<T> A, in Vector<T> B, in Vector<T> C, in Vector<T> D) where T : IComparable<T>
        {
            T dxA = A.x.Minus(B.x);
            T dyA = A.y.Minus(B.y);
            T dzA = A.z.Minus(B.z);

            T dxB = A.x.Minus(C.x);
            T dyB = A.y.Minus(C.y);
            T dzB = A.z.Minus(C.z);

            T dxC = A.x.Minus(D.x);
            T dyC = A.y.Minus(D.y);
            T dzC = A.z.Minus(D.z);

            // The three added products are the main diagonals and the subtracted sum the
            // anti-diagonals; e.g. A at the origin with B=(-1,0,0), C=(0,-1,0), D=(0,0,-1) gives
            // rows (1,0,0),(0,1,0),(0,0,1) and a result of 1.
            var Volumex6 = dxA.Multiply(dyB).Multiply(dzC).Plus(dyA.Multiply(dzB).Multiply(dxC)).
                Plus(dzA.Multiply(dxB).Multiply(dyC)).Minus(dzA.Multiply(dyB).Multiply(dxC).
                Plus(dyA.Multiply(dxB).Multiply(dzC)).Plus(dxA.Multiply(dzB).Multiply(dyC)));

            return Volumex6;
        }
    }

    public partial class Polygon<T> : IndexedEnumerable<Vector<T>>, IPolygon<T> where T : IComparable<T>
    {
        /// <summary>
        /// Kept unnormalised and read directly by the ear tests, so its direction decides which
        /// corners count as convex; Assign sets it to the Newell normal, and some constructors
        /// replace that value.
        /// </summary>
        protected Vector<T> _NormalNonNormalized = Vector<T>.Zero;

        private Vector<T>[] _Vertex;
        /// <summary>
        /// Typed as interfaces, but the MultiHolePolygon code casts every entry back and expects
        /// each to be a MultiHolePolygon.
        /// </summary>
        private List<IPolygon<T>> _Hole;

        public Vector<T>[] Vertex => _Vertex;
        public List<IPolygon<T>> Hole => _Hole;

        public override int Count => Vertex.Count();

        public override Vector<T> this[int index]
        {
            get
            {
                // Wraps any int into 0..Count-1: with Count 4, index -1 gives -1 % 4 = -1 and then
                // 3, and index 5 gives 1; on an empty polygon the modulo throws
                // DivideByZeroException.
                index %= Count;
                if (index < 0) index += Count;
                return Vertex[index];
            }
            set
            {
                // Same wrapping as the getter; the write goes into the vertex array itself, so any
                // polygon sharing that array sees it.
                index %= Count;
                if (index < 0) index += Count;
                Vertex[index] = value;
            }
        }

        public Vector<T> NormalNonNormalized { get => _NormalNonNormalized; set => _NormalNonNormalized = value; }
        /// <summary>
        /// Normalised on every read; the stored vector stays unnormalised.
        /// </summary>
        public Vector<T> Normal => NormalNonNormalized.Normalized;


        /// <summary>
        /// Stores the vertices and sets the normal to their Newell normal; null gives an empty
        /// polygon.
        /// </summary>
        protected void Assign(IEnumerable<Vector<T>> vertex)
        {
            _Vertex = vertex?.ToArray() ?? new Vector<T>[0];
            // Computed after _Vertex is set, so a null or empty input gets the Zero normal.
            _NormalNonNormalized = _Vertex.NewellNormal();
        }

        public Polygon(Vector<T>[] vertex, IPolygon<T>[] hole = null)
        {
            Assign(vertex);
            // The holes are copied into a new list; null gives an empty list.
            _Hole = hole?.ToList() ?? new List<IPolygon<T>>();
        }

        public Polygon(List<Vector<T>> vertex, List<IPolygon<T>> hole)
        {
            Assign(vertex);
            // The caller's list is stored as is, not copied, so later changes to it show up in
            // Hole.
            _Hole = hole ?? new List<IPolygon<T>>();
        }

        public Polygon(List<Vector<T>> vertex, List<IPolygon<T>> hole, in Vector<T> normal) : this(vertex, hole)
        {
            // Runs after the chained constructor, so the given normal replaces the Newell normal
            // that Assign computed.
            _NormalNonNormalized = normal;
        }

        public Polygon(IPolygon<T> polygon, List<IPolygon<T>> hole)
        {
            // Stores the array that polygon.Vertex returns without copying it and takes the stored
            // normal instead of recomputing it, so reversing or writing vertices through either
            // polygon affects both.
            _Vertex = polygon.Vertex;
            _Hole = hole ?? new List<IPolygon<T>>();
            _NormalNonNormalized = polygon.NormalNonNormalized;
        }

        #region Hole

        /// <summary>
        /// Tests consecutive triples without wrapping; fewer than three vertices counts as
        /// collinear.
        /// </summary>
        public bool IsCollinear { get { for (int i = 0; i < Vertex.Length - 2; i++) { if (!Vertex[i].IsCollinear(Vertex[i + 1], Vertex[i + 2])) return false; } return true; } }

        /// <summary>
        /// Covers only the outer loop; hole areas are not subtracted.
        /// </summary>
        public T AreaSquaredWithoutHole => Vertex.AreaSquared();

        #endregion Hole

        public IPolygon<T> Reversed
        {
            get
            {
                // Holes are reversed recursively and the new polygon recomputes its Newell normal
                // from the reversed order, so the normal points the other way; this polygon is
                // left unchanged.
                var hole = new List<IPolygon<T>>();
                foreach (var ele in Hole) hole.Add(ele.Reversed);
                return new Polygon<T>(Vertex.ToList().Reversed(), hole);
            }
        }

        #region Simplify
        public void ReverseVertexWithoutHole()
        {
            // Negated instead of recomputed, matching the new winding; holes keep their order.
            // Array.Reverse works in place, so a polygon sharing this array through the IPolygon
            // constructor changes too.
            _NormalNonNormalized = -_NormalNonNormalized;
            Array.Reverse(_Vertex);
        }

        public IPolygon<T> Simplified
        {
            get
            {
                // Each corner is tested against its original neighbours, read through the wrapping
                // indexer, not against the vertices kept so far; a vertex equal to a neighbour
                // also counts as collinear and is dropped. Holes are simplified recursively, and
                // the new polygon recomputes its normal.
                var vertex = new List<Vector<T>>();
                foreach (var index in this.Index())
                {
                    var prev = this[index - 1];
                    var cur = this[index];
                    var next = this[index + 1];
                    if (!prev.IsCollinear(cur, next)) vertex.Add(this[index]);
                }

                var hole = new List<IPolygon<T>>();
                foreach (var ele in Hole) hole.Add(ele.Simplified);
                return new Polygon<T>(vertex, hole);
            }
        }
        #endregion
        /// <summary>
        /// Anchored at the first vertex, so an empty polygon throws here.
        /// </summary>
        public RayPlane<T> Plane { get => new RayPlane<T>(Vertex[0], NormalNonNormalized); }

        #region Render

        public virtual Triangle<T>[] Triangle
        {
            get
            {
                Triangle<T>[] triangle = null;
                // A plain triangle is returned as is; anything with more vertices or with holes
                // goes through ear clipping.
                if (Vertex.Length == 3 && Hole.Count == 0)
                {
                    var tri = new Triangle<T>(Vertex[0], Vertex[1], Vertex[2]);
                    triangle = new[] { tri };
                }
                else triangle = GetTriangles();

                return triangle;
            }
        }

        /// <summary>
        /// Wraps a position so that the ear lists work by reference: VertexRef does not override
        /// Equals, so IndexOf and Remove find one exact entry even when two entries share a
        /// position, as bridge endpoints do after a hole is spliced.
        /// </summary>
        public class VertexRef
        {
            public Vector<T> vertex;
            /// <summary>
            /// Set by UpdateVertexStatus to whether the last convexity test found a positive turn.
            /// </summary>
            public bool isConvexity;

            /// <summary>
            /// Null for vertices taken from the polygons; GetTriangles passes true for the
            /// duplicated bridge endpoints it creates.
            /// </summary>
            public bool? Added;
            public VertexRef(in Vector<T> v, bool? added = null)
            {
                vertex = v;
                isConvexity = false;
                Added = added;
            }

            public override string ToString()
            {
                return vertex.ToString();
            }
        }
        public partial class MultiHolePolygon : Polygon<T>
        {
            /// <summary>
            /// The polygon whose Hole list currently holds this one; FilterHoles uses it to detach
            /// a hole before moving it.
            /// </summary>
            MultiHolePolygon father;
            /// <summary>
            /// Which side of the in/out alternation this loop is on; it may stay null until
            /// assigned, and only loops whose value equals the requested side are emitted.
            /// </summary>
            bool? outSide = null;
            /// <summary>
            /// Set once FilterHoles has run; NeedFilterChilds checks it to decide whether the
            /// children still need sorting.
            /// </summary>
            bool hasFilterHoles = false;
            /// <summary>
            /// Null holes make the base constructor start with an empty Hole list.
            /// </summary>
            public MultiHolePolygon(Vector<T>[] vertex, bool? outSide = null) : base(vertex, null) => this.outSide = outSide;
            public MultiHolePolygon(List<Vector<T>> vertex, bool? outSide = null) : base(vertex, null) => this.outSide = outSide;

            public MultiHolePolygon(List<Vector<T>> vertex, in Vector<T> normalNN, bool? outSide = null) : base(vertex, null)
            {
                this.outSide = outSide;
                NormalNonNormalized = normalNN;
            }

            /// <summary>
            /// Nested holes must first be turned into plain polygons through GetStandardPolygon.
            /// </summary>
            public override Triangle<T>[] Triangle => throw new Exception("MultiHolePolygon Can't Get Triangls");

            public static HashSet<Polygon<T>> GetPolygonsWithExtractedHoles(List<MultiHolePolygon> polygons, List<MultiHolePolygon> holes, bool outSide, in Vector<T> outSideNormalNN)
            {
                var polygonList = new List<Polygon<T>>();
                var holeList = new List<Polygon<T>>();

                // Null vertices give an empty outline; this root matters only through its reversed
                // normal, its opposite side flag and the holes hung under it.
                var topFather = new MultiHolePolygon(null, -outSideNormalNN, !outSide);

                // i < polygons?.Count is false when the list is null, so a null list acts as
                // empty; the same holds for holes below.
                for (int i = 0; i < polygons?.Count; i++)
                {
                    // SplitSelfInOne returns null when no loop of three or more vertices survives,
                    // and such outlines are skipped.
                    var polygon = polygons[i].SplitSelfInOne(out var unknowns);
                    if (polygon != null)
                    {
                        polygonList.Add(polygon);
                        // The extra loops are now both holes of this outline and entries in the
                        // root's pool.
                        topFather.Hole.AddRange(unknowns);
                    }
                }

                for (int i = 0; i < holes?.Count; i++)
                {
                    var unknowns = holes[i].SplitSelf();
                    holeList.AddRange(unknowns);
                }

                var set = new HashSet<Polygon<T>>();
                // Counts are never negative, so the bitwise OR is nonzero exactly when either pool
                // has entries.
                var needToRemoveHoles = (topFather.Hole.Count | holeList.Count) > 0;

                foreach (MultiHolePolygon polygon in polygonList)
                {
                    if (needToRemoveHoles)
                    {
                        // Every pooled hole is offered to this outline; FilterHoles keeps only
                        // those that RemoveOuterHoles finds inside it and reparents them.
                        polygon.Hole.AddRange(holeList);
                        polygon.FilterHoles();
                    }

                    var unknowns = polygon.GetPolygonsWithExtractedHoles(outSide);
                    set.AddRange(unknowns);


                    if (needToRemoveHoles)
                    {
                        // Holes adopted by this polygon, at any depth, are dropped from the shared
                        // pools so a later polygon or the root cannot claim them again.
                        var adopted = polygon.Hole.Cast<MultiHolePolygon>().ToList();
                        for (int k = 0; k < adopted.Count; k++)
                        {
                            var hole = adopted[k];
                            adopted.AddRange(hole.Hole.Cast<MultiHolePolygon>());
                            if (holeList.Contains(hole)) holeList.Remove(hole);
                            if (topFather.Hole.Contains(hole)) topFather.Hole.Remove(hole);
                        }

                        // Once both pools are empty, later outlines skip the offering step.
                        needToRemoveHoles = (topFather.Hole.Count | holeList.Count) > 0;
                    }
                }

                if (needToRemoveHoles)
                {
                    // Holes no outline claimed are hung under the root, which becomes their father
                    // so that a later FilterHoles can detach them from it.
                    topFather.Hole.AddRange(holeList);
                    foreach (MultiHolePolygon hole in topFather.Hole) hole.father = topFather;
                    var unknowns = topFather.GetPolygonsWithExtractedHoles(outSide);
                    set.AddRange(unknowns);
                }

                return set;
            }

            /// <summary>
            /// Splits the outline at every position it passes twice into simple loops; loops of
            /// fewer than three vertices are dropped.
            /// </summary>
            public HashSet<MultiHolePolygon> SplitSelf()
            {
                var set = new HashSet<MultiHolePolygon>();
                var stack = new List<Vector<T>>();
                foreach (var v in Vertex ?? new Vector<T>[0])
                {
                    // Equal positions are found with List.IndexOf. Example A,B,C,A,D,E: at the
                    // second A, i = 0, so loop A,B,C is emitted, the stack is cut back and A is
                    // pushed again, leaving A,D,E for the final loop.
                    var i = stack.IndexOf(v);
                    if (i >= 0)
                    {
                        if (stack.Count - i >= 3) set.Add(new MultiHolePolygon(stack.GetRange(i, stack.Count - i), outSide));
                        stack.RemoveRange(i, stack.Count - i);
                    }
                    // The repeated vertex stays as the start of the next loop, which is how the
                    // loops share the touching point.
                    stack.Add(v);
                }
                // A closing vertex equal to the first, as in A,B,C,A, cuts the stack down to A, so
                // no second loop is made.
                if (stack.Count >= 3) set.Add(new MultiHolePolygon(stack, outSide));
                return set;
            }

            /// <summary>
            /// Builds a plain Polygon&lt;T&gt; for triangulation: the outline shares this vertex
            /// array and normal, each direct hole becomes a new polygon with a recomputed normal,
            /// and deeper holes are not carried over.
            /// </summary>
            public Polygon<T> GetStandardPolygon()
            {
                var hole = new List<IPolygon<T>>();
                foreach (var ele in Hole) hole.Add(new Polygon<T>(ele.Vertex, null));
                return new Polygon<T>(this, hole);
            }

            public MultiHolePolygon SplitSelfInOne(out HashSet<MultiHolePolygon> unknowns)
            {
                unknowns = SplitSelf();
                // Null when no loop survived and the only loop when there is one; in that case
                // unknowns becomes empty, so the caller adds nothing to the root.
                var outter = unknowns.FirstOrDefault();
                if (unknowns.Count > 1)
                {
                    // The largest squared area wins; the strict > keeps the first loop found on
                    // ties, and if every area is zero the FirstOrDefault loop stays.
                    T maxArea = Num<T>.Zero;
                    foreach (var unknown in unknowns)
                    {
                        var area = unknown.AreaSquaredWithoutHole;
                        if (area.CompareTo(maxArea) > 0)
                        {
                            outter = unknown;
                            maxArea = area;
                        }
                    }
                    // The chosen loop leaves the set, and the rest become its holes while still
                    // being returned through unknowns.
                    unknowns.Remove(outter);
                    outter.Hole.AddRange(unknowns);
                }
                else unknowns = new HashSet<MultiHolePolygon>();
                return outter;
            }
            public HashSet<Polygon<T>> GetPolygonsWithExtractedHoles(bool outside)
            {
                var PosibbleList = new List<MultiHolePolygon>();

                // A polygon without holes is emitted alone only when its side matches.
                if (Hole.Count == 0)
                    return outSide == outside ? new HashSet<Polygon<T>>() { GetStandardPolygon() } : new HashSet<Polygon<T>>();


                // Phase one sorts siblings into each other: each hole is offered all its siblings,
                // FilterHoles keeps those inside it and detaches them from cur.Hole, and any hole
                // that gains several unsorted children is queued.
                if (NeedFilterChilds()) PosibbleList.Add(this);



                while (PosibbleList.Count > 0)
                {
                    var cur = PosibbleList[0];
                    for (int i = 0; i < cur.Hole.Count; i++)
                    {
                        var hole = cur.Hole[i] as MultiHolePolygon;
                        for (int j = 0; j < cur.Hole.Count; j++)
                            if (j != i) hole.Hole.Add(cur.Hole[j]);
                        hole.FilterHoles();
                        // FilterHoles removed the adopted siblings from cur.Hole, which shifts
                        // indices, so i is found again from the hole itself before the loop's i++.
                        i = cur.Hole.IndexOf(hole);
                        if (hole.NeedFilterChilds()) PosibbleList.Add(hole);
                    }
                    PosibbleList.RemoveAt(0);
                }
                var polygonList = new HashSet<Polygon<T>>();
                // Phase two walks the tree one level at a time, starting at this polygon.
                PosibbleList = new List<MultiHolePolygon>() { this };
                while (PosibbleList.Count > 0)
                {
                    var nextList = new List<MultiHolePolygon>();
                    foreach (var father in PosibbleList)
                    {
                        foreach (MultiHolePolygon hole in father.Hole)
                        {
                            var normalH = hole.NormalNonNormalized;
                            var normalF = father.NormalNonNormalized;
                            // A hole facing the same way as its father is reversed, so windings
                            // alternate level by level.
                            if (normalH.Dot(normalF).CompareTo(Num<T>.Zero) > 0) hole.ReverseVertexWithoutHole();
                            // A direct child of this keeps any side it already has; every deeper
                            // hole takes the opposite of its father's side.
                            if (!hole.outSide.HasValue || father != this) hole.outSide = !father.outSide;
                            nextList.Add(hole);
                        }

                        // Each node on the requested side is emitted with its direct children as
                        // holes.
                        if (father.outSide == outside) polygonList.Add(father.GetStandardPolygon());
                    }

                    PosibbleList = nextList;
                }

                return polygonList;

            }

            bool NeedFilterChilds()
            {
                // With fewer than two holes there are no siblings to sort; otherwise one hole not
                // yet filtered is enough to return true.
                if (Hole.Count > 1)
                {
                    foreach (IPolygon<T> hole in Hole)
                    {
                        if (!(hole as MultiHolePolygon).hasFilterHoles) return true;
                    }
                }
                return false;
            }
            void FilterHoles()
            {
                // Runs first, so only holes found inside the outline are reparented and flipped
                // below.
                RemoveOuterHoles();
                foreach (MultiHolePolygon hole in Hole)
                {
                    // Takes the hole out of its previous father's list before this polygon becomes
                    // its father.
                    if (hole.father != null) hole.father.Hole.Remove(hole);
                    hole.father = this;
                    // The side alternates with depth.
                    hole.outSide = !outSide;
                    var normalH = hole.NormalNonNormalized;
                    var normalF = NormalNonNormalized;
                    // Reversed when it faces the same way as this outline, giving holes the
                    // opposite winding.
                    if (normalH.Dot(normalF).CompareTo(Num<T>.Zero) > 0) hole.ReverseVertexWithoutHole();
                }
                hasFilterHoles = true;
            }

            void RemoveOuterHoles()
            {
                if (Hole.Count == 0) return;
                var vertexList = new List<VertexRef>();
                var vertexStatusList = new List<VertexRef>();
                // Each hole keeps a list of vertices not yet covered by a clipped ear;
                // innerHoleList records holes found inside an ear.
                var holeVertexList = new Dictionary<MultiHolePolygon, List<VertexRef>>();
                var innerHoleList = new List<MultiHolePolygon>();
                for (int i = 0; i < Vertex.Length; i++) vertexList.Add(new VertexRef(Vertex[i]));
                foreach (IPolygon<T> hole in Hole)
                {
                    var list = new List<VertexRef>();
                    if (!(hole is MultiHolePolygon multi)) throw new Exception("[o0MultiHolePolygon]Hole Must Be MultiHolePolygon...");
                    for (int i = 0; i < multi.Vertex.Length; i++) list.Add(new VertexRef(multi.Vertex[i]));
                    holeVertexList.Add(multi, list);
                }
                // Initial pass: ears (1) go to the back of the worklist and degenerate corners (2)
                // to the front, so those are clipped first; once every hole has been found inside
                // an ear, all holes are kept and the method returns.
                foreach (var vertexRef in vertexList)
                {
                    var result = UpdateVertexStatusRecordHole(vertexRef, vertexList, holeVertexList, innerHoleList);
                    if (innerHoleList.Count == Hole.Count) return;
                    if (result == 1) vertexStatusList.Add(vertexRef);
                    else if (result == 2) vertexStatusList.Insert(0, vertexRef);
                }
                // Clips one corner at a time; a clip can only change the status of its two
                // neighbours, so only they are taken out of the worklist and tested again.
                while (vertexList.Count >= 3)
                {
                    if (vertexStatusList.Count == 0)
                    {
                        break;
                    }
                    var curr = vertexStatusList[0];

                    // Found by reference; a queued vertex missing from the outline throws.
                    var index = vertexList.IndexOf(curr);
                    if (index < 0) throw new Exception("[o0MultiHolePolygon]Separable Vertex Be Removed Incorrectly...");
                    var prev = index == 0 ? vertexList.Last() : vertexList[index - 1];
                    var next = index == vertexList.Count - 1 ? vertexList.First() : vertexList[index + 1];


                    vertexStatusList.RemoveAt(0);
                    vertexList.Remove(curr);

                    var neighbors = new List<VertexRef>() { prev, next };
                    foreach (var neighbor in neighbors)
                    {
                        if (vertexStatusList.Contains(neighbor)) vertexStatusList.Remove(neighbor);
                        var result = UpdateVertexStatusRecordHole(neighbor, vertexList, holeVertexList, innerHoleList);
                        if (innerHoleList.Count == Hole.Count) return;
                        if (result == 1) vertexStatusList.Add(neighbor);
                        else if (result == 2) vertexStatusList.Insert(0, neighbor);
                    }
                }

                // A hole with any vertex never covered by a clipped ear is removed; a hole whose
                // vertices all fell on ear boundaries ends with an empty list and stays.
                foreach (var hole in holeVertexList)
                {
                    if (hole.Value.Count != 0) Hole.Remove(hole.Key);
                }
            }


            protected int UpdateVertexStatusRecordHole(VertexRef cur, List<VertexRef> vertexList, Dictionary<MultiHolePolygon, List<VertexRef>> holeList, List<MultiHolePolygon> innerHoleList)
            {
                // Non-ears (0) and degenerate corners (2) return unchanged without touching any
                // hole; an ear always returns 1 below, so here holes never block clipping.
                var result = UpdateVertexStatus(cur, vertexList, out var prev, out var next);
                if (result >= 0) return result;

                foreach (var kv in holeList)
                {

                    // i advances only when nothing was removed, because RemoveAt shifts the list
                    // and Clear empties it.
                    for (int i = 0; i < kv.Value.Count;)
                    {
                        var test = kv.Value[i];
                        // A positive result marks the whole hole as inner and empties its list,
                        // zero drops just that vertex as covered, and any other vertex waits for a
                        // later ear.
                        var relation = test.vertex.IsInTriangle(in prev.vertex, in cur.vertex, in next.vertex, in _NormalNonNormalized);
                        if (relation > 0)
                        {
                            innerHoleList.Add(kv.Key);
                            kv.Value.Clear();
                        }
                        else if (relation == 0) kv.Value.RemoveAt(i); else i++;
                    }
                }
                return 1;
            }

            /// <summary>
            /// Returns A·B divided by the product of the Manhattan lengths, plus one, negated when
            /// A x B faces along normal, a zero cross included. Example with normal (0,0,1):
            /// A=(1,0,0), B=(0,1,0) gives -(0+1) = -1, and B=(0,-1,0) gives +1.
            /// </summary>
            public static T rotationValue(in Vector<T> A, in Vector<T> B, in Vector<T> normal)
            {
                bool counterClockwise = normal.Dot(A.Cross(B)).CompareTo(Num<T>.Zero) >= 0;
                T val = A.Dot(B).Divide(A.LengthManhattan.Multiply(B.LengthManhattan)).Plus(Num<T>.One);

                return counterClockwise ? val.Negative() : val;
            }
        }
        #endregion

        #region Triangulate
        /// <summary>
        /// cur's cyclic neighbours in list; a negative result for a convex corner with no other
        /// outline vertex inside or on (prev, cur, next), 2 for a degenerate corner, else 0.
        /// </summary>
        protected int UpdateVertexStatus(VertexRef cur, List<VertexRef> list, out VertexRef prev, out VertexRef next)
        {
            var index = list.IndexOf(cur);
            prev = list[(index - 1 + list.Count) % list.Count];
            next = list[(index + 1) % list.Count];
            // Positive when prev, cur, next turn the same way as the normal; e.g.
            // (0,0,0),(1,0,0),(1,1,0) with normal (0,0,2) gives (1,0,0)x(0,1,0)=(0,0,1) and a dot
            // product of 2, a convex corner.
            var turn = _NormalNonNormalized.Dot((cur.vertex - prev.vertex).Cross(next.vertex - cur.vertex)).CompareTo(Num<T>.Zero);
            // Collinear corners, repeated positions included, return 2 before isConvexity is
            // updated.
            if (prev.vertex.IsCollinear(cur.vertex, next.vertex)) return 2;
            cur.isConvexity = turn > 0;
            if (turn <= 0) return 0;
            foreach (var v in list)
            {
                // Other entries are skipped by position, not by reference, so the duplicate bridge
                // endpoints made by splicing never block their own corner.
                if (v.vertex == prev.vertex || v.vertex == cur.vertex || v.vertex == next.vertex) continue;
                if (v.vertex.IsInTriangle(prev.vertex, cur.vertex, next.vertex, _NormalNonNormalized) >= 0) return 0;
            }
            return -1;
        }
        /// <summary>
        /// The ear test of GetTriangles: 2 for a degenerate corner, 1 for an ear, else 0. When a
        /// vertex of a hole not yet spliced lies in the candidate ear, the hole nearest to cur is
        /// paired with cur for splicing and 0 is returned.
        /// </summary>
        protected int UpdateVertexStatus(VertexRef cur, List<VertexRef> list, Dictionary<IPolygon<T>, List<VertexRef>> holes, Dictionary<IPolygon<T>, (VertexRef, VertexRef)> pair)
        {
            var result = UpdateVertexStatus(cur, list, out var prev, out var next);
            if (result >= 0) return result;
            (IPolygon<T> hole, VertexRef v, T d)? best = null;
            bool blocked = false;
            foreach (var kv in holes)
                foreach (var h in kv.Value)
                    if (h.vertex.IsInTriangle(prev.vertex, cur.vertex, next.vertex, _NormalNonNormalized) >= 0)
                    {
                        // A hole already paired, but not yet spliced, still blocks the ear.
                        blocked = true;
                        if (pair.ContainsKey(kv.Key)) continue;
                        // The nearest blocking vertex of an unpaired hole wins; e.g. with blocking
                        // vertices at squared distances 4 and 1, the second is paired, and ties
                        // keep the first found.
                        var d = (h.vertex - cur.vertex).LengthSquared;
                        if (best == null || d.CompareTo(best.Value.d) < 0) best = (kv.Key, h, d);
                    }
            // Any blocking vertex stops the ear, even one whose hole is already paired.
            if (!blocked) return 1;
            if (best == null) return 0;
            // Holes already in pair were skipped above, so each hole is paired at most once until
            // it is spliced.
            pair[best.Value.hole] = (cur, best.Value.v);
            return 0;
        }

        protected Triangle<T>[] GetTriangles()
        {
            var list = new List<VertexRef>();
            var candidates = new List<VertexRef>();
            var pair = new Dictionary<IPolygon<T>, (VertexRef, VertexRef)>();
            // holes keeps only holes not yet spliced; pair maps a hole to the outline vertex and
            // hole vertex waiting to be joined.
            var holes = new Dictionary<IPolygon<T>, List<VertexRef>>();


            var triangle = new List<Triangle<T>>();

            // Fresh references, so clipping removes entries from this list and never touches
            // Vertex.
            for (int i = 0; i < Vertex.Length; i++) list.Add(new VertexRef(Vertex[i]));

            foreach (var hole in Hole)
            {
                var holeVerts = new List<VertexRef>();
                for (int i = 0; i < hole.Vertex.Length; i++) holeVerts.Add(new VertexRef(hole.Vertex[i]));
                holes.Add(hole, holeVerts);
            }

            // Initial classification; a blocked ear may already pair a hole here.
            foreach (var curr in list)
            {
                int res = UpdateVertexStatus(curr, list, holes, pair);

                if (res == 1) candidates.Add(curr);
                else if (res == 2) candidates.Insert(0, curr);
            }

            while (true)
            {
                // Pending holes are spliced before any ear is clipped, repeatedly, because testing
                // the new vertices can pair further holes.
                while (pair.Count > 0)
                {
                    List<VertexRef> debug = new List<VertexRef>();
                    foreach (var tup in pair)
                    {
                        var hole1 = holes[tup.Key];
                        var holePrev = tup.Value.Item1;
                        var holeNext = tup.Value.Item2;
                        var hole2 = new List<VertexRef>();
                        // For outline vertex P and hole vertex H, hole2 is a copy of P, then the
                        // hole from H round to the vertex before H in stored order, then a copy of
                        // H; inserted before P, the loop runs P', H, ..., H', P, so the bridge
                        // between P and H is walked both ways.
                        var holeIndex = hole1.IndexOf(holeNext);
                        hole2.Add(new VertexRef(holePrev.vertex, true));
                        for (int j = holeIndex; j < hole1.Count; j++) hole2.Add(hole1[j]);
                        for (int j = 0; j < holeIndex; j++) hole2.Add(hole1[j]);
                        hole2.Add(new VertexRef(holeNext.vertex, true));
                        list.InsertRange(list.IndexOf(holePrev), hole2);
                        debug.AddRange(hole2);
                        debug.Add(holePrev);
                        // P's neighbours changed, so its old status no longer holds; it is tested
                        // again along with the new vertices.
                        if (candidates.Contains(holePrev)) candidates.Remove(holePrev);
                    }
                    // Spliced holes leave the dictionary, so their vertices no longer block ears.
                    foreach (var tup in pair)
                        holes.Remove(tup.Key);
                    pair.Clear();
                    foreach (var vertexRef in debug)
                    {
                        int res = UpdateVertexStatus(vertexRef, list, holes, pair);
                        if (res == 1) candidates.Add(vertexRef);
                        else if (res == 2) candidates.Insert(0, vertexRef);
                    }
                }

                // With no ear left the loop stops and returns the triangles made so far.
                if (candidates.Count == 0)
                    break;
                // candidates[0] is the ear itself despite the name; curr and next are its
                // neighbours in the current list.
                var prev = candidates[0];

                var index = list.IndexOf(prev); if (index < 0) throw new Exception("[o0Polygon]Separable Vertex Be Removed Incorrectly...");
                var curr = index == 0 ? list.Last() : list[index - 1];
                var next = index == list.Count - 1 ? list[0] : list[index + 1];
                Triangle<T> tri = new Triangle<T>(curr.vertex, prev.vertex, next.vertex);
                // Zero-area triangles from degenerate corners are dropped, but the vertex is still
                // removed.
                if (!tri.IsCollinear) triangle.Add(tri);
                candidates.RemoveAt(0);
                list.Remove(prev);


                // With three vertices left the rest is one triangle, and the loop ends.
                if (list.Count == 3)
                {
                    tri = new Triangle<T>(list[0].vertex, list[1].vertex, list[2].vertex);
                    if (!tri.IsCollinear) triangle.Add(tri);
                    break;
                }


                var neighbors = new List<VertexRef>() { curr, next };
                foreach (var neighbor in neighbors)
                {
                    // Only the ear's two neighbours change; their old entries are removed before
                    // they are tested again.
                    if (candidates.Contains(neighbor)) candidates.Remove(neighbor);
                    int result = UpdateVertexStatus(neighbor, list, holes, pair);
                    if (result == 1) candidates.Add(neighbor);
                    else if (result == 2) candidates.Insert(0, neighbor);
                }
            }
            return triangle.ToArray();
        }

        #endregion
    }
}
