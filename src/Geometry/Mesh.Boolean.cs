/*
 * Clips two triangle meshes against each other with binary space partitioning, then merges the
 * surviving coplanar pieces back into larger polygons and triangulates the result. CSG builds one
 * tree per mesh from the other mesh's triangles on two tasks; each tree's GetPolygons keeps its
 * own triangles on the requested side, splitting any that straddle a cut plane through
 * GetPolygonWithoutOptimization. Both trees append to one shared list under a lock. o0Combine then
 * inserts shared break points (AlignBreakPoint), groups polygons by plane and stitches
 * edge-sharing ones into outlines with holes (CombineOrderedPolygonInSamePlane). Finally each
 * result is turned back into triangles and each triangle is checked for a constructible plane.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using zaldarel.Num;


namespace zaldarel.Geometry
{
    public partial class Mesh<T>
    {
        public partial class BinarySpacePartitioning
        {
            /// <summary>
            /// Full is passed down unchanged, so every node looks up the same original polygon in
            /// BeCut, while Left is the piece still being routed. A piece that reaches an absent
            /// outside child is kept only when Outside is true; one that reaches an absent inside
            /// child is kept only when Outside is false.
            /// </summary>
            public IEnumerable<IPolygon<T>> GetPolygonWithoutOptimization(IPolygon<T> Full, IPolygon<T> Left, bool Outside)
            {
                switch (BeCut[Full])
                {
                    // Full lies wholly on the outside of Cut, so Left goes unsplit to the outside
                    // subtree, or becomes a leaf result when there is none.
                    case 1:
                        return OutsideBSP?.GetPolygon(Full, Left, Outside) ??
                               (Outside ? new[] { Left } : new IPolygon<T>[0]);
                    // Mirror of case 1 for the inside: with no inside subtree, Left survives only
                    // when Outside is false.
                    case -1:
                        return InsideBSP?.GetPolygon(Full, Left, Outside) ??
                               (Outside ? new IPolygon<T>[0] : new[] { Left });
                    // Coplanar with Cut, so the overlap subtree decides. It is dereferenced
                    // without a null check, so any polygon marked 0 requires OverlapBSP to be set.
                    case 0:
                        return OverlapBSP.GetPolygon(Full, Left, Outside);
                }
                // Any other BeCut value means Left straddles Cut. The first piece is routed as the
                // outside part and the second as the inside part; either may be null when nothing
                // falls on that side.
                var (a, b) = Left.SplitByPlane_Lite(Cut);

                var outsidePart = a != null
                    ? OutsideBSP?.GetPolygon(Full, a, Outside) ?? (Outside ? new[] { a } : new IPolygon<T>[0])
                    : new IPolygon<T>[0];
                var insidePart = b != null
                    ? InsideBSP?.GetPolygon(Full, b, Outside) ?? (Outside ? new IPolygon<T>[0] : new[] { b })
                    : new IPolygon<T>[0];

                // The outside results come before the inside results.
                return outsidePart.Combine(insidePart);
            }

            /// <summary>
            /// Appends to Polygon the parts of each polygon in a that lie on the requested side of
            /// this tree, reversing them when Reverse is set. Polygons that IsOn marks 0 are
            /// clipped on background tasks. Polygons whose mark equals the wanted side are added
            /// whole. Every other polygon is dropped.
            /// </summary>
            public void GetPolygons(List<IPolygon<T>> Polygon, IPolygon<T>[] a, bool Outside, bool Reverse)
            {
                var l = new List<Task>();
                // Example: Outside = true keeps whole polygons that IsOn marks 1; Outside = false
                // keeps those marked -1.
                var expected = Outside ? 1 : -1;
                int isOut;
                if (Reverse)
                {
                    foreach (var i in a)
                        if ((isOut = IsOn(i)) == 0)
                        {
                            // Each straddling polygon is clipped on its own task. The foreach
                            // variable is fresh per iteration, so each lambda captures its own i.
                            l.Add(Task.Run((() =>
                            {
                                var p = GetPolygonWithoutOptimization(i, i, Outside);
                                // The lock is needed because these tasks, and the other mesh's
                                // GetPolygons running concurrently in CSG, append to the same
                                // list.
                                lock (Polygon)
                                {
                                    foreach (var j in p)
                                    {
                                        // Reversed pieces come from clipping the unreversed
                                        // polygon, so the tree sees the original orientation.
                                        Polygon.Add(j.Reversed);
                                    }
                                }
                            })));
                        }
                        else if (isOut == expected)
                        {
                            // The lock is taken even on the calling thread, since clipping tasks
                            // started earlier may be appending at the same moment.
                            lock (Polygon)
                            {
                                Polygon.Add(i.Reversed);
                            }
                        }
                }
                else
                {
                    foreach (var i in a)
                    {
                        if ((isOut = IsOn(i)) == 0)
                        {
                            l.Add(Task.Run((() =>
                            {
                                var p = GetPolygonWithoutOptimization(i, i, Outside);
                                lock (Polygon)
                                {
                                    Polygon.AddRange(p);
                                }
                            })));
                        }
                        else if (isOut == expected)
                        {
                            lock (Polygon)
                            {
                                Polygon.Add(i);
                            }
                        }
                    }
                }

                // Blocks until every clipping task has finished, so Polygon is complete on return;
                // an exception thrown in a task surfaces here wrapped in an AggregateException.
                Task.WaitAll(l.ToArray());
            }

            /// <param name="OverlapNonSameDirectionOutside">重叠且法向不一致的默认行为:不在A上</param>
            /// <param name="OverlapSameDirectionFirstMeshOutside">重叠且法向一致的默认行为:在A上</param>
            public static Mesh<T> CSG(IMesh<T> MA, IMesh<T> MB,
                bool AOutside, bool AReverse,
                bool BOutside, bool BReverse,
                bool OverlapNonSameDirectionOutside, bool OverlapSameDirectionFirstMeshOutside)
            {
                {
                    // Each mesh is clipped by a tree built from the other mesh's triangles.
                    // AOutside/BOutside pick which side of the other mesh is kept, and
                    // AReverse/BReverse flip the kept faces. For example, keeping A outside B and
                    // B inside B's complement with B reversed gives a difference. The merged
                    // pieces are re-triangulated into a new mesh.
                    BinarySpacePartitioning aBSP = null, bBSP = null;
                    var TA = MA.Triangle;
                    var TB = MB.Triangle;
                    var l = new List<Task>();
                    var Polygon = new List<IPolygon<T>>();

                    l.Add(Task.Run(() =>
                        {
                            // Each tree receives its own copy of the other mesh's triangles as a
                            // new list, so the two trees never share one list instance.
                            aBSP = new BinarySpacePartitioning(TA, new List<IPolygon<T>>(TB),
                                OverlapNonSameDirectionOutside, OverlapSameDirectionFirstMeshOutside);
                            var a = TA;
                            // Both tasks write into the same Polygon list; GetPolygons locks it
                            // for every append.
                            aBSP.GetPolygons(Polygon, a, AOutside, AReverse);
                        }
                    ));

                    l.Add(Task.Run(() =>
                        {
                            bBSP = new BinarySpacePartitioning(TB, new List<IPolygon<T>>(TA),
                                OverlapNonSameDirectionOutside, !OverlapSameDirectionFirstMeshOutside);
                            var b = TB;
                            bBSP.GetPolygons(Polygon, b, BOutside, BReverse);
                        }
                    ));

                    // Both trees must finish before merging, because o0Combine reads the whole
                    // list.
                    Task.WaitAll(l.ToArray());
                    l.Clear();
                    // Merging across both meshes' pieces lets fragments from A and B that share
                    // edges in one plane fuse into a single polygon.
                    Polygon = Combine.o0Combine(Polygon);

                    {
                        var triangles = new List<Triangle<T>>();
                        // Triangles pass through as they are, and other polygons are triangulated;
                        // with Parallel.ForEach, the order of triangles in the list depends on
                        // scheduling.
                        Parallel.ForEach(Polygon, i =>
                        {
                            if (i is Triangle<T> t)
                            {
                                lock (triangles)
                                {
                                    triangles.Add(t);
                                }
                            }
                            else
                            {
                                var a = i.Triangle;
                                lock (triangles)
                                {
                                    triangles.AddRange(a);
                                }
                            }
                        });
                        {
                            // The mesh is built before validation, but it is returned only if
                            // every triangle passes the check below.
                            var m = new Mesh<T>(triangles);
                            foreach (var i in triangles)
                            {
                                try
                                {
                                    // Building a plane from the first vertex and the unnormalized
                                    // normal serves purely as a check; the plane itself is
                                    // discarded.
                                    var _ = new RayPlane<T>(i[0], i.NormalNonNormalized);
                                }
                                catch (Exception e)
                                {
                                    // Rethrows with the triangle as JSON, its squared area, and
                                    // the sign of that area against zero, to show whether the
                                    // triangle is degenerate.
                                    throw new Exception("jyghgg " + Json.ToJson(i) + " " + i.AreaSquared() + " " +
                                                        i.AreaSquared()
                                                            .CompareTo(Num<T>.Zero));
                                }
                            }

                            return m;
                        }
                    }
                }
            }
        }
        #region 多边形融合
        public partial class Combine
        {
            /// <summary>
            /// The input must already be ordered with the largest polygon first, as
            /// CombineInSamePlane and ZlmCombine do. Lists of 0 or 1 polygons are returned
            /// unchanged. Polygons sharing an edge run in opposite directions form one group, and
            /// each group comes back as one polygon: the border loop of largest area is its
            /// outline; the other border loops and every hole of its members are its holes. A
            /// polygon sharing no edge comes back unchanged.
            /// </summary>
            public static List<IPolygon<T>> CombineOrderedPolygonInSamePlane(List<IPolygon<T>> polygons)
            {
                if (polygons.Count <= 1)
                {
                    return polygons;
                }

                // Each vertex position maps to every polygon that uses it, with its index there.
                var hash = new Dictionary<Vector<T>, Dictionary<IPolygon<T>, int>>();
                // Precondition: no polygon may list the same vertex twice, because a polygon can
                // hold only one index per vertex here.
                foreach (var polygon in polygons)
                    for (int i = 0; i < polygon.Count; i++)
                    {
                        if (!hash.TryGetValue(polygon[i], out var at)) hash.Add(polygon[i], at = new Dictionary<IPolygon<T>, int>());
                        if (!at.TryAdd(polygon, i)) throw new Exception("zaldarel Polygon Not Simplified");
                    }

                // Edge P[i] -> P[i+1] is shared with Q when Q runs the same two vertices the other
                // way; the answer is Q and its index of P[i].
                (IPolygon<T> Q, int index)? Shared(IPolygon<T> P, int i)
                {
                    // Only polygons found in both vertex maps can share the edge, so the search is
                    // limited to polygons touching P[i].
                    var from = hash[P[i]];
                    var to = hash[P[(i + 1) % P.Count]];
                    // The second test handles wrap-around. For example, with Q.Count = 4, qj = 3
                    // and qi = 0 give 0 - 3 = -3 = 1 - 4, so Q runs Q[3] -> Q[0], the reverse of
                    // P's edge.
                    foreach (var (Q, qi) in from)
                        if (Q != P && to.TryGetValue(Q, out var qj) && (qi - qj == 1 || qi - qj == 1 - Q.Count))
                            return (Q, qi);
                    return null;
                }
                // Crosses shared edges around vertex P[i] until the edge leaving it is unshared.
                (IPolygon<T> P, int index) Chain(IPolygon<T> P, int i)
                {
                    // Callers pass index + 1, which can equal Count; the modulo wraps it back to
                    // 0.
                    i %= P.Count;
                    // Each step pivots to a neighbour around the same vertex, so more steps than
                    // there are polygons can only mean a vertex fully enclosed by shared edges.
                    for (int guard = 0; guard <= polygons.Count; guard++)
                    {
                        var s = Shared(P, i);
                        if (s == null) return (P, i);
                        (P, i) = s.Value;
                    }
                    throw new Exception("zaldarel Polygon Combine Chain Not Closed");
                }

                var result = new List<IPolygon<T>>();
                var taken = new HashSet<IPolygon<T>>();
                foreach (var first in polygons)
                {
                    // The taken set puts each polygon in exactly one group and keeps it from
                    // seeding a second one.
                    if (!taken.Add(first)) continue;
                    // Flood through shared edges.
                    var group = new List<IPolygon<T>> { first };
                    // This is a breadth-first flood in which group grows while it is scanned, so g
                    // reaches polygons added during the loop.
                    for (int g = 0; g < group.Count; g++)
                        for (int i = 0; i < group[g].Count; i++)
                        {
                            var s = Shared(group[g], i);
                            if (s != null && taken.Add(s.Value.Q)) group.Add(s.Value.Q);
                        }
                    if (group.Count == 1)
                    {
                        result.Add(first);
                        continue;
                    }
                    // Stitch the unshared edges into closed loops.
                    var border = new HashSet<(IPolygon<T>, int)>();
                    // A border edge is identified by its owning polygon and its start index, and
                    // it is an edge with no reversed partner.
                    foreach (var member in group)
                        for (int i = 0; i < member.Count; i++)
                            if (Shared(member, i) == null) border.Add((member, i));
                    var loops = new List<List<Vector<T>>>();
                    // Stitching example: a square ABCD split into triangles ABC and ACD shares
                    // C->A/A->C. From ABC's edge A->B, Chain at B gives B->C. Chain at C crosses
                    // to ACD, giving C->D. Then D->A, and at A it crosses back to A->B, which
                    // closes the loop as A, B, C, D.
                    while (border.Count > 0)
                    {
                        var start = border.First();
                        var loop = new List<Vector<T>>();
                        var cur = start;
                        do
                        {
                            // Meeting an edge already used by another loop means the border edges
                            // do not form closed cycles.
                            if (!border.Remove(cur)) throw new Exception("zaldarel Polygon Combine Border Not Closed");
                            loop.Add(cur.Item1[cur.Item2]);
                            // This moves to the end vertex of the current edge and pivots around
                            // it to the next unshared outgoing edge.
                            cur = Chain(cur.Item1, cur.Item2 + 1);
                        } while (cur != start);
                        loops.Add(loop);
                    }
                    // Picking the largest loop as the outline does not depend on the input
                    // ordering.
                    var outline = loops.OrderByDescending(i => i.AreaSquared()).First();
                    var holes = loops.Where(i => i != outline).Select(i => (IPolygon<T>)new Polygon<T>(i, null)).ToList();
                    // Holes already inside members carry over unchanged, after the loops left over
                    // from stitching.
                    foreach (var member in group) holes.AddRange(member.Hole);
                    result.Add(new Polygon<T>(outline, holes));
                }
                return result;
            }
            /// <summary>
            /// Orders polygons by squared outline area, largest first, so that they satisfy the
            /// precondition of CombineOrderedPolygonInSamePlane.
            /// </summary>
            public static List<IPolygon<T>> CombineInSamePlane(List<IPolygon<T>> polygons)
            {
                var sortByArea = new List<(IPolygon<T> Polygon, T Area)>();
                foreach (var i in polygons)
                {
                    sortByArea.Add((i, i.AreaSquaredWithoutHole));
                }

                // The sort is descending. List.Sort is not stable, so polygons of equal area may
                // come out in either order.
                sortByArea.Sort(((a, b) => b.Area.CompareTo(a.Area)));
                var order = new List<IPolygon<T>>();
                foreach (var i in sortByArea)
                {
                    order.Add(i.Polygon);
                }

                return CombineOrderedPolygonInSamePlane(order);
            }

            /// <summary>
            /// 实现融合多边形的预处理，将多边形本身的断点对齐
            /// A vertex of one polygon lying strictly inside an edge of another on the same line is
            /// inserted into that edge, so neighbours share edges vertex for vertex. A polygon that
            /// gains vertices is replaced at its list position, keeping its holes and normal.
            /// </summary>
            public static void AlignBreakPoint(List<IPolygon<T>> polygons)
            {
                // The ends of every outline edge, grouped by the infinite line through the edge.
                var pointsOnLine = new Dictionary<RayLine<T>, HashSet<Vector<T>>>();
                // Only outline vertices are gathered here, so hole edges neither gain points nor
                // contribute any.
                foreach (var polygon in polygons)
                    for (int i = 0; i < polygon.Count; i++)
                    {
                        var a = polygon[i];
                        var b = polygon[(i + 1) % polygon.Count];
                        // Each edge contributes both of its ends to the set for its line. After
                        // this loop, every set holds all edge ends on that line.
                        var key = new RayLine<T>(in a, in b);
                        if (!pointsOnLine.TryGetValue(key, out var set)) pointsOnLine.Add(key, set = new HashSet<Vector<T>>());
                        set.Add(a);
                        set.Add(b);
                    }
                // The input list is changed in place, so callers see the aligned polygons in the
                // list they passed.
                for (int p = 0; p < polygons.Count; p++)
                {
                    var polygon = polygons[p];
                    var vertex = new List<Vector<T>>();
                    bool changed = false;
                    for (int i = 0; i < polygon.Count; i++)
                    {
                        var a = polygon[i];
                        var b = polygon[(i + 1) % polygon.Count];
                        vertex.Add(a);
                        var d = b - a;
                        // Projecting onto d orders points along a->b. For example, a=(0,0),
                        // b=(2,0) gives d=(2,0), ta=0 and tb=4; the point (1,0) gives t=2 and is
                        // inserted between them. Since tb - ta = |d|^2 > 0, ta is always below tb.
                        T ta = a.Dot(d), tb = b.Dot(d);
                        // Points strictly between the ends, in order from a.
                        var between = pointsOnLine[new RayLine<T>(in a, in b)]
                            .Select(q => (q, t: q.Dot(d)))
                            .Where(q => q.t.CompareTo(ta) > 0 && q.t.CompareTo(tb) < 0)
                            .OrderBy(q => q.t)
                            .Select(q => q.q).ToList();
                        // A polygon is rebuilt only if some edge actually gained a point.
                        changed |= between.Count > 0;
                        vertex.AddRange(between);
                    }
                    // The new vertices follow each edge's start vertex, so the original order is
                    // kept.
                    if (changed) polygons[p] = new Polygon<T>(vertex, polygon.Hole, polygon.NormalNonNormalized);
                }
            }
            /// <summary>
            /// 假定若干多边形处于共面且连边
            /// 利用射线投影，融合相邻边
            /// </summary>
            public static List<IPolygon<T>> ZlmCombine(List<IPolygon<T>> Polygon)
            {
                // The caller's list is aligned in place before any grouping starts.
                AlignBreakPoint(Polygon);

                //将平行的面合并到一起
                {
                    var l = new List<Task>();
                    // Polygons are grouped by the plane through their first vertex along their
                    // normal, and each is stored with its squared outline area for the sort below.
                    var dic = new
                        Dictionary<RayPlane<T>, List<(IPolygon<T> Polygon, T)>>();
                    {
                        foreach (var i in Polygon)
                        {
                            l.Add(Task.Run(() =>
                            {
                                IPolygon<T> addPolygon;
                                // The exact type test means only plain triangles pass through;
                                // every other polygon is rebuilt with its holes merged.
                                if (i.GetType() == typeof(Triangle<T>))
                                {
                                    addPolygon = i;
                                }
                                else
                                {
                                    // Holes are merged in their existing order without an area
                                    // sort, and the rebuilt polygon is given no explicit normal.
                                    addPolygon = new Polygon<T>(i.Vertex,
                                        CombineOrderedPolygonInSamePlane(i.Hole).ToArray()
                                    );
                                }

                                var rp = new RayPlane<T>(in i.Vertex[0], i.NormalNonNormalized);
                                var area = i.AreaSquaredWithoutHole;
                                lock (dic)
                                {
                                    if (!dic.ContainsKey(rp))
                                    {
                                        dic.Add(rp, new List<(IPolygon<T> Polygon, T)> { (addPolygon, area) });
                                    }
                                    else
                                    {
                                        dic[rp].Add((addPolygon, area));
                                    }
                                }
                            }));
                        }
                        // All plane groups must be complete before they are merged.
                        Task.WaitAll(l.ToArray());
                        l.Clear();
                    }

                    var newPolygons = new List<IPolygon<T>>();

                    {
                        foreach (var i in dic)
                        {
                            l.Add(Task.Run(() =>
                            {
                                // This sorts largest first, in place on the group's list, as
                                // CombineOrderedPolygonInSamePlane requires.
                                i.Value.Sort(((a, b) => b.Item2.CompareTo(a.Item2)));
                                var list = new List<IPolygon<T>>();
                                foreach (var j in i.Value)
                                {
                                    list.Add(j.Polygon);
                                }

                                var polygons = CombineOrderedPolygonInSamePlane(list);
                                lock (newPolygons)
                                {
                                    newPolygons.AddRange(polygons);
                                }
                            }));
                        }

                        Task.WaitAll(l.ToArray());
                        l.Clear();
                    }

                    //缩键
                    {
                        // This maps each vertex that sits on a straight run of some polygon to
                        // every (polygon, index) where that happens.
                        var collinearVertexDic = new Dictionary<Vector<T>, List<(IPolygon<T>, int)>>();
                        // A vertex that is a true corner in any polygon is recorded here and must
                        // stay in every polygon.
                        var indispensableVertex = new HashSet<Vector<T>>();
                        // Triangles are skipped entirely, so they neither lose vertices nor mark
                        // any vertex as a corner.
                        foreach (var i in newPolygons)
                        {
                            if (i.GetType() == typeof(Triangle<T>))
                            {
                                continue;
                            }

                            foreach (var j in i.Vertex.Index())
                            {
                                l.Add(Task.Run((() =>
                                {
                                    // The neighbours wrap around: vertex 0 uses the last vertex as
                                    // its predecessor, and the last vertex uses 0 as its
                                    // successor.
                                    var k = j == 0 ? i.Vertex.Length - 1 : j - 1;
                                    var p = j == i.Vertex.Length - 1 ? 0 : j + 1;
                                    if (Geometry.IsCollinear(i.Vertex[j], i.Vertex[k], i.Vertex[p]))
                                    {
                                        lock (collinearVertexDic)
                                        {
                                            // On a new key, a list holding this pair is stored;
                                            // otherwise the pair is appended to the existing list.
                                            if (!collinearVertexDic.TryAdd(i.Vertex[j],
                                                () => new List<(IPolygon<T>, int)> { (i, j) }))
                                            {
                                                collinearVertexDic[i.Vertex[j]].Add((i, j));
                                            }
                                        }
                                    }
                                    else
                                    {
                                        lock (indispensableVertex)
                                        {
                                            indispensableVertex.Add(i.Vertex[j]);
                                        }
                                    }
                                })));
                            }

                            // Waiting per polygon means only one polygon's vertex tasks run at a
                            // time.
                            Task.WaitAll(l.ToArray());
                            l.Clear();
                        }

                        // This collects, per polygon, the indices of vertices that are collinear
                        // in every polygon using them.
                        var toRemoveDic = new Dictionary<IPolygon<T>, List<int>>();
                        foreach (var i in collinearVertexDic)
                        {
                            if (indispensableVertex.Contains(i.Key))
                            {
                                continue;
                            }

                            foreach (var j in i.Value)
                            {
                                if (!toRemoveDic.TryAdd(j.Item1, () => new List<int>() { j.Item2 }))
                                {
                                    toRemoveDic[j.Item1].Add(j.Item2);
                                }
                            }
                        }

                        {
                            // Each task replaces only its own slot, and toRemoveDic is only read
                            // here, so the tasks touch no shared mutable entry.
                            foreach (var i in newPolygons.Index())
                            {
                                l.Add(Task.Run((() =>
                                {
                                    if (toRemoveDic.ContainsKey(newPolygons[i]))
                                    {
                                        var it = toRemoveDic[newPolygons[i]];
                                        // Removing from the highest index down keeps the lower
                                        // indices valid. For example, with indices {1, 3},
                                        // removing 3 and then 1 is correct, while removing 1 first
                                        // would shift the old index 3 to 2.
                                        it.Sort(((x, y) => -x.CompareTo(y)));
                                        var v = new List<Vector<T>>(newPolygons[i].Vertex);
                                        foreach (var j in it)
                                        {
                                            v.RemoveAt(j);
                                        }

                                        // The hole set and normal are carried over; only the
                                        // outline loses vertices.
                                        newPolygons[i] = new Polygon<T>(v,
                                            newPolygons[i].Hole, newPolygons[i].NormalNonNormalized);
                                    }
                                })));
                            }

                            Task.WaitAll(l.ToArray());
                        }
                    }
                    return newPolygons;
                }
            }

            /// <summary>
            /// Groups polygons by plane and stitches edge-sharing ones within each plane, without
            /// inserting break points or removing collinear vertices. Every input, triangles
            /// included, is rebuilt as a Polygon with its holes merged.
            /// </summary>
            public static List<IPolygon<T>> CombineNonCompleteMeshWithoutAlignBreakPoint(List<IPolygon<T>> Polygon)
            {
                var l = new List<Task>();
                var dic = new
                    Dictionary<RayPlane<T>, List<(IPolygon<T> Polygon, T)>>();
                {
                    foreach (var i in Polygon)
                    {
                        l.Add(Task.Run(() =>
                        {
                            var addPolygon = new Polygon<T>(i.Vertex,
                                CombineOrderedPolygonInSamePlane(i.Hole).ToArray()
                            );
                            var rp = new RayPlane<T>(in i.Vertex[0], i.NormalNonNormalized);
                            var area = i.AreaSquaredWithoutHole;
                            lock (dic)
                            {
                                if (!dic.ContainsKey(rp))
                                {
                                    dic.Add(rp, new List<(IPolygon<T> Polygon, T)> { (addPolygon, area) });
                                }
                                else
                                {
                                    dic[rp].Add((addPolygon, area));
                                }
                            }
                        }));
                    }
                    Task.WaitAll(l.ToArray());
                    l.Clear();
                }

                var combineInSamePlanePolygons = new List<IPolygon<T>>();

                {
                    foreach (var i in dic)
                    {
                        l.Add(Task.Run(() =>
                        {
                            // This sorts largest first, as CombineOrderedPolygonInSamePlane
                            // requires.
                            i.Value.Sort(((a, b) => b.Item2.CompareTo(a.Item2)));
                            var list = new List<IPolygon<T>>();
                            foreach (var j in i.Value)
                            {
                                list.Add(j.Polygon);
                            }

                            var polygons = CombineOrderedPolygonInSamePlane(list);
                            lock (combineInSamePlanePolygons)
                            {
                                combineInSamePlanePolygons.AddRange(polygons);
                            }
                        }));
                    }

                    Task.WaitAll(l.ToArray());
                }

                // The order of results across planes depends on task completion.
                return combineInSamePlanePolygons;
            }

            ///连边的后处理
            public static List<IPolygon<T>> CombineWithoutAlignBreakPoint(List<IPolygon<T>> Polygon)
            {
                // Merges edge-sharing polygons per plane, then rebuilds each outline and hole,
                // keeping only the vertices that the connection data from GetConnectedPolygon
                // marks as breaks.
                var l = new List<Task>();
                var Combined = CombineNonCompleteMeshWithoutAlignBreakPoint(Polygon);
                var connectedPolygon = GetConnectedPolygon(Combined);
                // A vertex is dropped when its entry and the previous vertex's entry name the same
                // polygon and the index steps down by one cyclically. Examples: a previous entry
                // (Q,5) and a current entry (Q,4) drop the vertex, as do a previous entry (Q,0)
                // and a current entry (Q,Count-1). Any other pair keeps it.
                Func<IPolygon<T>, IPolygon<T>> GetNewPolygon = polygon =>
                {
                    var newPolygon = new List<Vector<T>>();
                    // Starting from the last vertex's entry lets vertex 0 be compared with its
                    // cyclic predecessor.
                    var lastPolygon = connectedPolygon[(polygon, polygon.Count - 1)];
                    foreach (var i in polygon.Index())
                    {
                        var nowPolygon = connectedPolygon[(polygon, i)];
                        if (nowPolygon.ThisPolygon != lastPolygon.ThisPolygon ||
                            (lastPolygon.ThisIndex - nowPolygon.ThisIndex != 1 &&
                             lastPolygon.ThisIndex - nowPolygon.ThisIndex !=
                             1 - nowPolygon.ThisPolygon.Count))
                        {
                            newPolygon.Add(polygon[i]);
                        }

                        lastPolygon = nowPolygon;
                    }

                    // The rebuilt polygon gets no holes and no explicit normal; holes are added by
                    // the caller.
                    return new Polygon<T>(newPolygon, null);
                };
                var newPolygons = new List<IPolygon<T>>();
                foreach (var i in Combined)
                {
                    l.Add(Task.Run((() =>
                    {
                        // Holes go through the same vertex filter as outlines.
                        var p = GetNewPolygon(i);
                        foreach (var j in i.Hole)
                        {
                            p.Hole.Add(GetNewPolygon(j));
                        }

                        lock (newPolygons)
                        {
                            newPolygons.Add(p);
                        }
                    })));
                }

                Task.WaitAll(l.ToArray());
                // The order of results depends on task completion.
                return newPolygons;
            }

            /// <summary>
            /// 多边形融合
            /// </summary>
            public static List<IPolygon<T>> o0Combine(List<IPolygon<T>> Polygon)
            {
                // The break points are aligned in the caller's list first, so that neighbours
                // share edges vertex for vertex before stitching.
                AlignBreakPoint(Polygon);
                return CombineWithoutAlignBreakPoint(Polygon);
            }
        }
        #endregion
    }
}
