/*
 * Records where the triangles of two meshes cut each other and turns those cuts into ordered
 * chains of points for each triangle. LineTriangleIntersection intersects one triangle edge with a
 * cutter triangle and fills maps that the caller owns: each hit point, with the parameter along
 * the edge it lies on and an optional side flag, plus overlap segments and points. An Intersection
 * holds such maps for one triangle pair, and its SplitTChain links the segments that cross the cut
 * triangle into SplitChain objects, whose Begin and End record the edges their end points touch
 * and whose Port records the cutter edges they meet. ChainPart gathers and sorts these chains
 * across all cutters of one triangle before ConnectFullChain joins them, and CombineChainPort
 * merges end data in place. TriangleBreakPoint keeps one lazily created BreakPoint per triangle
 * for the side chosen by SplitFirstMesh, and EdgeChain reads a side flag from a chain's begin
 * breakpoint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zaldarel.Geometry.LowLevel;

namespace zaldarel.Geometry
{
    public partial class Mesh<T> : IndexedEnumerable<Triangle<T>>, IMesh<T> where T : IComparable<T>
    {
        public partial class ConstructingSolidGeometry
        {
            // Break Point
            // how to build "Polygon" with "Triangles part" and "Break Point Chain"
            // the Mesh built by "Triangles part" and "Break Point Chain"
            // if they are not intersect, then the Mesh is connected, and also setup a hint that this connected component is the part of entire gemetry mesh
            public partial class TriangleTriangleIntersection
            {
                public partial class Intersection
                {
                    /// <summary>
                    /// Holds one ordered run of intersection points in a triangle being cut, plus
                    /// what each end touches. Begin describes the first point of Chain and End the
                    /// last; in each, Belong gathers triangles and breakpoint maps an edge of the
                    /// cut triangle to the parameter along that edge and a side flag that stays
                    /// null when unknown.
                    /// </summary>
                    public class SplitChain
                    {
                        /// <summary>
                        /// Maps a triangle and one of its edges to the triangle joined to it across
                        /// that edge; every chain built by one SplitTChain call, and its Reversed
                        /// copy, holds this same dictionary instance.
                        /// </summary>
                        public Dictionary<(Triangle<T> t, Line<T> cut_line), Triangle<T>> ConnectedTriangle;

                        public List<Vector<T>> Chain = new List<Vector<T>>(); // start point at begin without contact with any other edge(or any other cutter triangle's edge), end point at end of edge
                        /// <summary>
                        /// Each entry pairs the cutter triangle with one of its edges that the
                        /// chain meets, and either the chain segment lying on that edge or null
                        /// when only an end point or a lone point lies on it.
                        /// </summary>
                        public HashSet<(Triangle<T> cutter, Line<T> WithCutLine, Line<T> CutLine)> Port; // Vertex and Position and Vector

                        /// <summary>
                        /// The tuple members are references, so CombineChainPort changes these sets
                        /// and dictionaries in place and any chain holding the same instances sees
                        /// the change.
                        /// </summary>
                        public (HashSet<Triangle<T>> Belong, Dictionary<Line<T>, (T t, bool? Direction)> breakpoint) Begin;
                        public (HashSet<Triangle<T>> Belong, Dictionary<Line<T>, (T t, bool? Direction)> breakpoint) End;
                        // Hint: when Port Count > 0, check that next SplitChain's Begin if contains Port.Item1(triangle), it's in the inner of next triangle;

                        public SplitChain() { }
                        /// <summary>
                        /// Starts a chain at a single point with a fresh empty Port; Begin and End
                        /// keep their default values, so their Belong and breakpoint members are
                        /// null until assigned.
                        /// </summary>
                        public SplitChain(Dictionary<(Triangle<T> t, Line<T> cut_line), Triangle<T>> ConnectedTriangle, in Vector<T> v)
                        {
                            this.ConnectedTriangle = ConnectedTriangle;
                            this.Port = new HashSet<(Triangle<T>, Line<T>, Line<T>)>();
                            Chain.Add(v);
                        }
                        /// <summary>
                        /// Keeps the given dictionaries, set and list as they are, so the caller
                        /// and this chain share them; the differing element names in the Begin and
                        /// End tuple types do not change the types, so one value fits either.
                        /// </summary>
                        public SplitChain(
                            Dictionary<(Triangle<T> t, Line<T> cut_line), Triangle<T>> ConnectedTriangle,
                            HashSet<(Triangle<T> cutter, Line<T> WithLine, Line<T> CutLine)> Port,
                            List<Vector<T>> Chain,
                            (HashSet<Triangle<T>> Belong, Dictionary<Line<T>, (T t, bool? Direction)> FirstOn) Begin,
                            (HashSet<Triangle<T>> Belong, Dictionary<Line<T>, (T t, bool? FirstOn)> Direction) End)
                        {
                            this.ConnectedTriangle = ConnectedTriangle;
                            this.Port = Port;
                            this.Chain = Chain;
                            this.Begin = Begin;
                            this.End = End;
                        }
                        // Note:"Direction" property should not be changed, because direction will go along with the start of Chain
                        public SplitChain Reversed =>
                            new SplitChain(ConnectedTriangle, Port, Chain.Reversed(), End, Begin);
                        /// <summary>
                        /// Merges B's end data into A's. The Belong sets are united, and for each
                        /// breakpoint edge of B a key missing from A is added, while an existing
                        /// key is overwritten with B's entry only when A's side flag is null. The
                        /// tuples arrive by value, but their members are references, so the change
                        /// lands in the chain that owns ABegin and AEnd.
                        /// </summary>
                        public void CombineChainPort(
                            (HashSet<Triangle<T>> Belong, Dictionary<Line<T>, (T t, bool? Direction)> breakpoint) ABegin,
                            (HashSet<Triangle<T>> Belong, Dictionary<Line<T>, (T t, bool? Direction)> breakpoint) BBegin,
                            (HashSet<Triangle<T>> Belong, Dictionary<Line<T>, (T t, bool? FirstOn)> breakpoint) AEnd,
                            (HashSet<Triangle<T>> Belong, Dictionary<Line<T>, (T t, bool? FirstOn)> breakpoint) BEnd)
                        {
                            ABegin.Belong.AddRange(BBegin.Belong);
                            foreach (var item in BBegin.breakpoint)
                                if (!ABegin.breakpoint.ContainsKey(item.Key))
                                    ABegin.breakpoint.Add(item.Key, item.Value);
                                else
                                {
                                    var t = ABegin.breakpoint[item.Key];
                                    // Example: A holds (0.3, null) and B holds (0.3, true) for the
                                    // same edge, so A becomes (0.3, true); had A held (0.3,
                                    // false), it would stay unchanged.
                                    if (!t.Direction.HasValue) // it is impossible both have value any way!
                                        ABegin.breakpoint[item.Key] = item.Value; // update radio value
                                }

                            // The end side follows the same merge rule as the begin side above.
                            AEnd.Belong.AddRange(BEnd.Belong);
                            foreach (var item in BEnd.breakpoint)
                                if (!AEnd.breakpoint.ContainsKey(item.Key))
                                    AEnd.breakpoint.Add(item.Key, item.Value);
                                else
                                {
                                    var t = AEnd.breakpoint[item.Key];
                                    if (!t.FirstOn.HasValue)
                                        AEnd.breakpoint[item.Key] = item.Value;
                                }
                        }
                        /// <summary>
                        /// Folds another chain's end data into this one without touching Chain or
                        /// Port. With reverse set, B is taken as running the other way, so B.End
                        /// joins this Begin and B.Begin joins this End, matching how Reversed swaps
                        /// End and Begin while reversing the point list.
                        /// </summary>
                        public void CombineChainPort(SplitChain B, bool reverse)
                        {
                            if (reverse)
                                CombineChainPort(Begin, B.End, End, B.Begin);
                            else
                                CombineChainPort(Begin, B.Begin, End, B.End);
                        }
                    }
                    /// <summary>
                    /// The two triangles of one intersecting pair; SplitTChain(bool) and ChainPart
                    /// treat A as the first mesh's triangle and B as the second's.
                    /// </summary>
                    public Triangle<T> A, B;
                    /// <summary>
                    /// Neighbour maps for the two meshes: a triangle and one of its edges give the
                    /// triangle across that edge.
                    /// </summary>
                    public Dictionary<(Triangle<T> A, Line<T> A_line), Triangle<T>> ConnectedTriangleA;
                    public Dictionary<(Triangle<T> B, Line<T> B_line), Triangle<T>> ConnectedTriangleB;

                    /// <summary>
                    /// Keyed by intersection point, each inner map gives an edge the point lies on,
                    /// with the parameter along it and an optional side flag, in the shape
                    /// LineTriangleIntersection fills; BPosition is the same for the other
                    /// triangle.
                    /// </summary>
                    public Dictionary<Vector<T>, Dictionary<Line<T>, (T t, bool? AOutside)>> APosition = new Dictionary<Vector<T>, Dictionary<Line<T>, (T t, bool? AOutside)>>();
                    public Dictionary<Vector<T>, Dictionary<Line<T>, (T t, bool? AOutside)>> BPosition = new Dictionary<Vector<T>, Dictionary<Line<T>, (T t, bool? AOutside)>>();
                    /// <summary>
                    /// Overlap segments that SplitTChain later links into chains; Point holds
                    /// single intersection points.
                    /// </summary>
                    public HashSet<Line<T>> Line;
                    public HashSet<Vector<T>> Point;

                    public Intersection() { }
                    public Intersection(
                        Triangle<T> A, Triangle<T> B,
                        Dictionary<(Triangle<T> t, Line<T> cut_line), Triangle<T>> ConnectedTriangleA,
                        Dictionary<(Triangle<T> t, Line<T> cut_line), Triangle<T>> ConnectedTriangleB,
                        Dictionary<Vector<T>, Dictionary<Line<T>, (T t, bool? AOutside)>> APosition,
                        Dictionary<Vector<T>, Dictionary<Line<T>, (T t, bool? AOutside)>> BPosition,
                        HashSet<Line<T>> Line,
                        HashSet<Vector<T>> Point)
                    {
                        this.A = A;
                        this.B = B;
                        this.ConnectedTriangleA = ConnectedTriangleA;
                        this.ConnectedTriangleB = ConnectedTriangleB;

                        this.APosition = APosition;
                        this.BPosition = BPosition;

                        this.Line = Line;
                        this.Point = Point;
                    }
                    /// <summary>
                    /// T will be cut
                    /// </summary>
                    /// <param name="CutT"></param>
                    /// <returns></returns>
                    public List<SplitChain> SplitTChain(Dictionary<(Triangle<T> t, Line<T> cut_line), Triangle<T>> ConnectedTriangle, Triangle<T> CutT, Dictionary<Vector<T>, Dictionary<Line<T>, (T t, bool? AOutside)>> BeCutPosition, Dictionary<Vector<T>, Dictionary<Line<T>, (T t, bool? AOutside)>> CutPosition)
                    {
                        // Keeps only segments that cross the cut triangle: a segment whose two
                        // ends share a key edge in BeCutPosition lies along that edge and is
                        // skipped, while a segment with either end missing there is kept.
                        HashSet<Line<T>> CutLine = new HashSet<Line<T>>();
                        foreach (var item in Line)
                        {
                            var l = BeCutPosition.TryGet(item.A);
                            var r = BeCutPosition.TryGet(item.B);
                            if (l != null && r != null && l.Keys.Intersect(r.Keys).Count() > 0)
                                continue;
                            else
                                CutLine.Add(item);
                        }

                        var n = new List<SplitChain>();
                        // GetCutChains orders the kept segments into point lists, and each list
                        // becomes one SplitChain.
                        foreach (var chain in GetCutChains(CutLine, BeCutPosition))
                        {
                            // Built fresh for each chain: port gathers the cutter edges the chain
                            // meets, and VisitedCutLine the edges already matched by a segment, so
                            // the end-point step below does not add them again with a null
                            // segment.
                            var port = new HashSet<(Triangle<T>, Line<T>, Line<T>)>();
                            var VisitedCutLine = new HashSet<Line<T>>();

                            // when visit LineParts, check exist in port(use hash-table or other best method)
                            foreach (var t in Extension.Range(chain.Count - 1))
                            {
                                // When two consecutive points share a key edge in CutPosition, the
                                // segment runs along that cutter edge, so it is stored as a port
                                // with the segment itself. Example: a chain of 3 points checks the
                                // pairs 0-1 and 1-2.
                                var p = chain[t];
                                var p1 = chain[t + 1];

                                // goal find a line contains both point
                                if (CutPosition.ContainsKey(p) && CutPosition.ContainsKey(p1))
                                    if (CutPosition[p].Keys.Intersect(CutPosition[p1].Keys).FirstOrDefault() is Line<T> cutting_line && cutting_line != null)
                                    {
                                        port.Add((CutT, cutting_line, new Line<T>(chain[t], chain[t + 1])));
                                        VisitedCutLine.TryAdd(cutting_line);
                                    }
                            }

                            // Two entries are built, index 0 for the chain's first point and 1 for
                            // its last, and they become Begin and End; for a one-point chain both
                            // describe the same point, and the port set absorbs the repeats.
                            var breakpoint = new List<(HashSet<Triangle<T>> Belong, Dictionary<Line<T>, (T t, bool? AOutside)> breakpoint)>();
                            var ChainStartEnd = new List<Vector<T>>();

                            ChainStartEnd.Add(chain.First());
                            ChainStartEnd.Add(chain.Last());

                            // An end not found in BeCutPosition lies on no edge of the cut
                            // triangle, so each unvisited cutter edge through it is added as a
                            // port with a null segment; such an end must be a key of CutPosition,
                            // otherwise the indexer throws. An end on a cut triangle edge instead
                            // adds CutT to Belong and copies that point's edge parameters and
                            // flags into breakpoint.
                            foreach (var item in ChainStartEnd)
                            {
                                var p = (new HashSet<Triangle<T>>(), new Dictionary<Line<T>, (T t, bool? AOutside)>());
                                if (BeCutPosition.TryGet(item) == null)
                                {
                                    // EdgeChain with will travel
                                    foreach (var LineUnion in CutPosition[item].Keys)
                                        if (!VisitedCutLine.Contains(LineUnion))
                                            port.Add((CutT, LineUnion, null));
                                }
                                else
                                {
                                    p.Item1.Add(CutT);
                                    p.Item2.TryAddRange(BeCutPosition[item]);
                                }
                                breakpoint.Add(p);
                            }

                            n.Add(new SplitChain(ConnectedTriangle, port, chain, breakpoint[0], breakpoint[1]));
                        }
                        // Lone points on no edge of the cut triangle become one-point chains, with
                        // a port for each cutter edge through them and empty Begin and End; points
                        // on its edges add nothing here.
                        foreach (var item in Point)
                            if (BeCutPosition.TryGet(item) == null) // point in the cutter edge          
                            {
                                var port = new HashSet<(Triangle<T> cutter, Line<T> WithCutLine, Line<T> CutLine)>();
                                foreach (var item2 in CutPosition[item].Keys)
                                    port.Add((CutT, item2, null));
                                n.Add(
                                    new SplitChain(
                                        ConnectedTriangle,
                                        port,
                                        new List<Vector<T>>() { item },
                                        (new HashSet<Triangle<T>>(), new Dictionary<Line<T>, (T, bool?)>()),
                                        (new HashSet<Triangle<T>>(), new Dictionary<Line<T>, (T, bool?)>())));
                            }
                        return n;
                    }


                    /// <summary>
                    /// With SplitFirstMesh true, A is cut by B: APosition gives the cut triangle's
                    /// positions, BPosition the cutter's, and ConnectedTriangleB goes to the
                    /// chains; false swaps every role.
                    /// </summary>
                    public List<SplitChain> SplitTChain(bool SplitFirstMesh)
                    {
                        if (SplitFirstMesh)
                            return SplitTChain(ConnectedTriangleB, B, APosition, BPosition);
                        else
                            return SplitTChain(ConnectedTriangleA, A, BPosition, APosition);
                    }
                }
                /// <summary>
                /// Gathers the chains from every triangle recorded as cutting a, indexing the pair
                /// with a first when a belongs to the first mesh and second otherwise; a triangle
                /// with no recorded cutters gives an empty list.
                /// </summary>
                public List<Intersection.SplitChain> ChainPart(Triangle<T> a, bool SplitFirstMesh)
                {
                    var n = new List<Intersection.SplitChain>();
                    if (SplitFirstMesh) // split first mesh
                    {
                        if (ABeCut.ContainsKey(a))
                            foreach (var item in ABeCut[a])
                                n.AddRange(this[a, item].SplitTChain(true));
                    }
                    else
                        if (BBeCut.ContainsKey(a))
                        foreach (var item in BBeCut[a])
                            n.AddRange(this[item, a].SplitTChain(false));
                    // Sorts the longest chains first, and among equal lengths puts first those
                    // whose ends belong to more triangles. Example: chains of 4, 2 and 4 points
                    // with Belong totals 1, 0 and 2 end up as the 4-point chain with total 2, then
                    // the 4-point chain with 1, then the 2-point chain.
                    n.Sort((d, b) =>
                    {
                        var a = b.Chain.Count.CompareTo(d.Chain.Count);
                        if (a != 0) return a;
                        return (b.Begin.Belong.Count + b.End.Belong.Count).CompareTo(d.Begin.Belong.Count + d.End.Belong.Count);
                    });

                    return n;
                }
                public List<Intersection.SplitChain> SplitChain(Triangle<T> a, bool SplitFirstMesh)
                {
                    // ConnectFullChain receives the parts already sorted, so it meets longer
                    // chains first.
                    var k = ChainPart(a, SplitFirstMesh);
                    var p = ConnectFullChain(k);

                    return p;
                }
                /// <summary>
                /// Intersects the edge beCut with the triangle cutter and stores the outcome: point
                /// hits go under their point in Position, keyed by beCut, and a cutting overlap
                /// adds a segment to Lines. Position, Lines and Point are owned by the caller and
                /// filled in place across calls.
                /// </summary>
                public void LineTriangleIntersection(
                    Dictionary<Vector<T>, Dictionary<Line<T>, (T t, bool? AOutside)>> Position,
                    HashSet<Line<T>> Lines, HashSet<Vector<T>> Point,
                        Triangle<T> cutter, Line<T> beCut)
                {
                    bool LineOverlap = false;
                    // Stores one point hit with its parameter and side flag and adds the point to
                    // Point; the inner map uses Add, so storing the same edge twice for one point
                    // throws ArgumentException.
                    void AddPoint(Dictionary<Vector<T>, Dictionary<Line<T>, (T t, bool? AOutside)>> Position, Line<T> beCut, ConstructingSolidGeometry.LineTriangleIntersection.PointIntersection Intersection)
                    {
                        if (!Position.ContainsKey(Intersection.P))
                            Position.Add(Intersection.P, new Dictionary<Line<T>, (T t, bool? AOutside)>());
                        Position[Intersection.P].Add(beCut, (Intersection.t, Intersection.AOutside));
                        Point.TryAdd(Intersection.P);
                    }

                    void AfterIntersect(
                        Dictionary<Vector<T>, Dictionary<Line<T>, (T t, bool? AOutside)>> Position,
                        Line<T> beCut, ConstructingSolidGeometry.LineTriangleIntersection.IIntersection Intersection)
                    {
                        // No intersection leaves every collection unchanged.
                        if (Intersection == null)
                            return;
                        // Exact type match: only a PointIntersection takes the point path, and
                        // every other non-null result is handled as a LineIntersection.
                        if (Intersection.GetType() == typeof(ConstructingSolidGeometry.LineTriangleIntersection.PointIntersection))
                            AddPoint(Position, beCut, Intersection as ConstructingSolidGeometry.LineTriangleIntersection.PointIntersection);
                        else
                        {
                            LineOverlap = true;
                            var k = Intersection as ConstructingSolidGeometry.LineTriangleIntersection.LineIntersection;
                            // When the overlap does not cut, each reported point is stored with a
                            // null side flag; points at the edge's ends, where t is exactly zero
                            // or one, go through AddPoint and so also join Point, while points in
                            // between are stored in Position only.
                            if (!k.IsCut)
                            {
                                foreach (var item in k.Intersection)
                                {
                                    var (p, t) = item;
                                    if (t.CompareTo(Num.Num<T>.Zero) == 0)
                                        AddPoint(Position, beCut, new ConstructingSolidGeometry.LineTriangleIntersection.PointIntersection(p, Num.Num<T>.Zero, null));
                                    else if (t.CompareTo(Num.Num<T>.One) == 0)
                                        AddPoint(Position, beCut, new ConstructingSolidGeometry.LineTriangleIntersection.PointIntersection(p, Num.Num<T>.One, null));
                                    else
                                    {
                                        if (!Position.ContainsKey(p))
                                            Position.Add(p, new Dictionary<Line<T>, (T t, bool? AOutside)>());
                                        Position[p].Add(beCut, (t, null));
                                    }
                                }
                            }
                            else
                            {
                                // For a cut, each reported point is stored with a null flag and
                                // the segment between the first two is added to Lines, so
                                // k.Intersection must hold at least two entries.
                                foreach (var item in k.Intersection)
                                {
                                    if (!Position.ContainsKey(item.P))
                                        Position.Add(item.P, new Dictionary<Line<T>, (T t, bool? AOutside)>());
                                    Position[item.P].Add(beCut, (item.t, null));
                                }
                                Lines.TryAdd(new Line<T>(k.Intersection[0].P, k.Intersection[1].P));
                            }
                        }

                    }

                    // The intersection itself comes from the static
                    // LineTriangleIntersection.Intersection; this method only stores its result.
                    AfterIntersect(Position, beCut, ConstructingSolidGeometry.LineTriangleIntersection.Intersection(cutter, beCut));

                }
            }
            /// <summary>
            /// A run of vertices, the triangle sets at its two ends, and a side flag where null
            /// means unknown.
            /// </summary>
            public class EdgeChain
            {
                public List<Vector<T>> Chain = new List<Vector<T>>();
                public HashSet<Triangle<T>> Begin;
                public HashSet<Triangle<T>> End;
                /// <summary>
                /// chain is on out side or inner
                /// </summary>
                public bool? OutSide;
                public EdgeChain()
                {
                    OutSide = null;
                }
                public EdgeChain(Triangle<T> a)
                {
                    // A whole triangle as its three vertices in A, B, C order; Begin and End stay
                    // null.
                    Chain = new List<Vector<T>>() { a.A, a.B, a.C };
                    OutSide = null;
                }
                /// <summary>
                /// Takes the split chain's Begin.Belong set itself as Begin and reads the side flag
                /// stored for CutLine, which must be a key there or the indexer throws
                /// KeyNotFoundException; Chain stays empty. A null flag throws, with the chain's
                /// points serialized as JSON. LineVertexOrder true inverts the flag, so a stored
                /// true becomes OutSide false.
                /// </summary>
                public EdgeChain(TriangleTriangleIntersection.Intersection.SplitChain Begin, Line<T> CutLine, bool LineVertexOrder)
                {
                    this.Begin = Begin.Begin.Belong; // at least build chain with triangle in split chain's Begin
                    this.OutSide = Begin.Begin.breakpoint[CutLine].Direction;

                    if (!this.OutSide.HasValue)
                        throw new Exception("zaldarel EdgeChain Unknow Cut Direction: " + Json.ToJson(Begin.Chain));

                    if (LineVertexOrder)
                        this.OutSide = !OutSide;
                }
            }
            public partial class TriangleBreakPoint
            {
                /// <summary>
                /// The triangles of this side and the triangles cutting them, as given to the
                /// constructor.
                /// </summary>
                public Triangle<T>[] T;
                public Triangle<T>[] cutTriangles;
                public TriangleTriangleIntersection TriangleTriangleIntersection;
                public bool SplitFirstMesh;
                
                /// <summary>
                /// Picks the first mesh's neighbour map when SplitFirstMesh is true and the second
                /// mesh's otherwise.
                /// </summary>
                public Dictionary<(Triangle<T>, Line<T>), Triangle<T>> ConnectedTriangle => 
                    SplitFirstMesh?
                    TriangleTriangleIntersection.ConnectedTriangleA :
                    TriangleTriangleIntersection.ConnectedTriangleB;
                /// <summary>
                /// Each cut edge maps to its recorded cuts as parameter and point pairs, taken from
                /// the same side as ConnectedTriangle.
                /// </summary>
                public Dictionary<Line<T>, List<(T t, Vector<T> p)>> LineBeCut => 
                    SplitFirstMesh ?
                    TriangleTriangleIntersection.ALineBeCut:
                    TriangleTriangleIntersection.BLineBeCut ;
                /// <summary>
                /// Cache filled by the indexer, holding one BreakPoint per triangle.
                /// </summary>
                public Dictionary<Triangle<T>, BreakPoint> BreakPoints = new Dictionary<Triangle<T>, BreakPoint>();
                public TriangleBreakPoint(
                    Triangle<T>[] Triangle,
                    Triangle<T>[] cutTriangles,
                    TriangleTriangleIntersection TriangleTriangleIntersection, 
                    bool SplitFirstMesh) 
                {
                    T = Triangle;
                    this.cutTriangles = cutTriangles;
                    this.TriangleTriangleIntersection = TriangleTriangleIntersection;
                    this.SplitFirstMesh = SplitFirstMesh;
                }
                /// <summary>
                /// Returns the cached BreakPoint for a, creating and storing it on first request,
                /// so later lookups, including those a BreakPoint makes for its neighbours, share
                /// one instance; no check limits a to the triangles in T.
                /// </summary>
                public BreakPoint this[Triangle<T> a]
                {
                    get
                    {
                        if (BreakPoints.ContainsKey(a))
                            return BreakPoints[a];
                        else
                        {
                            var b = new BreakPoint(TriangleTriangleIntersection, this, a, SplitFirstMesh);
                            BreakPoints.Add(a, b);
                            return b;
                        }
                    }
                }
                /// <summary>
                /// Grouping into polygons is left to a TriangleGrouper built over this instance,
                /// with Outside and Reverse passed through unchanged.
                /// </summary>
                public HashSet<Polygon<T>> Polygon(bool Outside, bool Reverse)
                {
                    return new TriangleGrouper(this).Polygon(Outside, Reverse);
                }
                // with start of chain has direction
                public partial class BreakPoint
                {
                    /// <summary>
                    /// Back reference to the owner, used to reach the BreakPoint of a neighbouring
                    /// triangle.
                    /// </summary>
                    public TriangleBreakPoint TriangleBreakPoint;
                    public Triangle<T> T;
                    /// <summary>
                    /// For each edge, the cut points on it, each as the parameter along the edge
                    /// and the chain found there; ConnectedOnEdgeBreakPoint reads this from
                    /// neighbouring triangles.
                    /// </summary>
                    public Dictionary<Line<T>, List<(T t, TriangleTriangleIntersection.Intersection.SplitChain chain)>> OnEdgeBreakPoint;
                    public Dictionary<Vector<T>, List<TriangleTriangleIntersection.Intersection.SplitChain>> OnVertexBreakPoint;
                    public HashSet<TriangleTriangleIntersection.Intersection.SplitChain> InTriangleChain;

                    public Dictionary<Line<T>, bool> LineVertexOrder;

                    /// <summary>
                    /// For each edge of T, finds the triangle joined across it, gets that
                    /// triangle's BreakPoint through the owner's indexer, which may create one, and
                    /// reads its OnEdgeBreakPoint list for the same edge. A missing neighbour or
                    /// edge key makes the lookup throw KeyNotFoundException.
                    /// </summary>
                    Dictionary<Line<T>, List<(T t, Vector<T> p)>> ConnectedOnEdgeBreakPoint()
                    {
                        var c = new Dictionary<Line<T>, List<(T t, Vector<T> p)>>();
                        foreach (var outer_line in T.Line)
                        {
                            var lineinfo = new List<(T t, Vector<T> p)>();
                            var breakpoint = TriangleBreakPoint[TriangleBreakPoint.ConnectedTriangle[(T, outer_line)]].OnEdgeBreakPoint[outer_line];

                            // Each entry becomes its parameter and its chain's first point,
                            // inserted at the front unless its parameter equals the current
                            // front's. Only the front is compared, so equal parameters that are
                            // not adjacent are both kept, and the result runs in reverse source
                            // order. Example: parameters 0.2, 0.2, 0.5 give 0.5 then 0.2.
                            foreach (var item in breakpoint)
                                if(lineinfo.Count == 0 || (lineinfo[0].t.CompareTo(item.t) != 0))
                                    lineinfo.Insert(0, (item.t, item.chain.Chain.First()));
                            c.Add(outer_line, lineinfo);
                        }
                        return c;
                    }
                }
            }
        }
    }
}
